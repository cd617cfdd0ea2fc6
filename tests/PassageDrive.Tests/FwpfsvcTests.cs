using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using DriverwareSDK.Api;
using SELNELIXFramework.fwpfsvc;
using SELNELIXFramework.Interface;
using SELNELIXFramework.InterProcess;
using Xunit;

namespace PassageDrive.Tests
{
    /// <summary>
    /// 004 fwpfsvc: settings transactions for the filter driver, blocking a process by name, and the
    /// ephemeral drive through IVDriveCtrl, called in-process on WcfSettingIF wired as OnStart wires
    /// it (Mono's named-pipe client channel does not work). The driver and the mount module are the
    /// stand-ins in stubs/, which keep what the service sent.
    /// </summary>
    [Collection("fwpfsvc")]
    public class FwpfsvcTests : IDisposable
    {
        private static readonly int OwnPid = Process.GetCurrentProcess().Id;

        private FWPFSettingManager manager;

        /// <summary>
        /// As FWPFService.OnStart: the settings manager, which sets WcfSettingIF.manager; the host
        /// would serve this WcfSettingIF.
        /// </summary>
        private WcfSettingIF StartSettings()
        {
            manager = new FWPFSettingManager();
            manager.Initialize();
            return new WcfSettingIF();
        }

        /// <summary>
        /// As FWPFService.OnStart: the drive control with the service's EventLog, set on
        /// WcfSettingIF. Initialize is left to the test.
        /// </summary>
        private static WcfSettingIF StartDrive(out VDriveControl vdrive)
        {
            vdrive = new VDriveControl();
            vdrive.EventLog = new FWPFService().EventLog;
            WcfSettingIF.VdriveControl = vdrive;
            return new WcfSettingIF();
        }

        /// <summary>
        /// The manager watches every running process for its exit. Mono waits for each on a
        /// thread-pool thread, so the watched processes are released after each test, or the pool
        /// would starve for the rest of the run.
        /// </summary>
        public void Dispose()
        {
            if (manager == null)
            {
                return;
            }
            var running = (System.Collections.IDictionary)typeof(FWPFSettingManager)
                .GetField("runningProcList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            foreach (FWPFProcessInfo process in running.Values)
            {
                process.ProcessInfo.Dispose();
            }
        }

        private static List<DWFileAccessSetting> DriverAccess()
        {
            return ((DWFileAccess)DWControl.Current.GetFileAccess()).Settings;
        }

        private static List<DWReparseControlSettingData> DriverReparse()
        {
            return ((DWReparseControl)DWControl.Current.GetReparseControl()).Settings;
        }

        [Fact]
        public void DatalessTransaction_Commit_ReachesDriverAsAccessAndReparseLists()
        {
            IDatalessCtrl dataless = StartSettings();

            int transId = dataless.TransactionBegin(10);
            dataless.SetPermitPath(@"C:\Users\user1\Desktop", 20);
            dataless.SetReadOnlyPath(@"C:\", 30);
            dataless.SetUserProfileRedirect(new List<RedirectSettingData>
            {
                new RedirectSettingData(@"C:\Users\user1\Documents", @"Z:\Workspace\Documents", 0, 0),
            }, 5);
            dataless.SetExcludeRedirectPath(new List<FWPFSettingData> { new FWPFSettingData { Path = @"C:\Users\user1\AppData", Priority = 5 } });
            Assert.Empty(DriverAccess());
            dataless.TransactionCommit(transId);

            // No target user is set and Mono gives no process a SID, so every running process of
            // "that" user, this one included, gets the per-user rules with its own pid.
            var own = DriverAccess().Where(x => x.ProcessId == OwnPid).OrderBy(x => x.Path).ToList();
            Assert.Equal(2, own.Count);
            Assert.Equal(@"C:\", own[0].Path);
            Assert.Equal(DWFileAccessFlag.FlagDeny, own[0].Access);
            Assert.Equal(@"C:\Users\user1\Desktop", own[1].Path);
            Assert.Equal(DWFileAccessFlag.FlagAllow, own[1].Access);

            var reparse = DriverReparse().OrderBy(x => x.OriginalPath).ToList();
            Assert.Equal(2, reparse.Count);
            Assert.Equal(@"C:\Users\user1\AppData", reparse[0].OriginalPath);
            Assert.Null(reparse[0].AlterPath);
            Assert.Equal(@"C:\Users\user1\Documents", reparse[1].OriginalPath);
            Assert.Equal(@"Z:\Workspace\Documents", reparse[1].AlterPath);
            Assert.All(reparse, x => Assert.Equal(0, x.ProcessId));

            // A later transaction of the same application deletes one path.
            transId = dataless.TransactionBegin(10);
            dataless.DeleteFileAccess(@"c:\users\user1\desktop");
            dataless.TransactionCommit(transId);
            Assert.Equal(new[] { @"C:\" }, DriverAccess().Where(x => x.ProcessId == OwnPid).Select(x => x.Path));
        }

        [Fact]
        public void DatalessTransaction_Abort_LeavesNothing()
        {
            IDatalessCtrl dataless = StartSettings();

            int transId = dataless.TransactionBegin(10);
            dataless.SetPermitPath(@"C:\Aborted", 1);
            dataless.SetUserProfileRedirect(new List<RedirectSettingData> { new RedirectSettingData(@"C:\From", @"Z:\To", 0, 0) }, 1);
            dataless.TransactionAbort(transId);

            // The next transaction of the same application starts without the aborted data.
            transId = dataless.TransactionBegin(10);
            dataless.TransactionCommit(transId);

            Assert.Empty(DriverAccess());
            Assert.Empty(DriverReparse());
            // The aborted id is gone.
            var error = Assert.Throws<FWPFException>(() => dataless.TransactionAbort(transId));
            Assert.Equal(SELNELIXErrorCode.EInvalidParameterException, error.ErrorCode);
        }

        [Fact]
        public void Transaction_Rules_SecondBeginAndCallsWithoutOne()
        {
            var service = StartSettings();
            IAccessCtrl access = service;

            var error = Assert.Throws<FWPFException>(() => access.SetAccessDenyPath(@"C:\Secret", 1, OwnPid));
            Assert.Equal(SELNELIXErrorCode.WCF_NOT_INITIALIZED, error.ErrorCode);

            int first = access.TransactionBegin(20);
            // While one is open the same id comes back, whichever application asks.
            Assert.Equal(first, ((IDatalessCtrl)service).TransactionBegin(21));

            access.SetAccessDenyPath(@"C:\Secret", 1, OwnPid);
            List<AccessSettingData> settings;
            access.GetAccessSetting(OwnPid, out settings);
            Assert.Equal(AccessControlFlag.AccessDeny, settings.Single().ControlFlag);
            access.TransactionCommit(first);

            var own = DriverAccess().Single(x => x.ProcessId == OwnPid);
            Assert.Equal(@"C:\Secret", own.Path);
            Assert.Equal(DWFileAccessFlag.FlagForceDeny, own.Access);

            // Application id 0 is refused.
            error = Assert.Throws<FWPFException>(() => access.TransactionBegin(0));
            Assert.Equal(SELNELIXErrorCode.EInvalidParameterException, error.ErrorCode);
        }

        [Fact]
        public void NoStartProcess_ByName_AppliedWhenDriverReportsThatProcess()
        {
            using (var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                try
                {
                    IProcessCtrl processCtrl = StartSettings();

                    int transId = processCtrl.TransactionBegin(30);
                    processCtrl.SetNoStartProcess("sleep");
                    processCtrl.TransactionCommit(transId);
                    Assert.Empty(DriverAccess());

                    var driver = (DWProcessControl)DWControl.Current.GetProcessControl();
                    // Another process name gets nothing.
                    Assert.True(driver.ReportProcessStart(OwnPid, "/usr/bin/mono"));
                    Assert.Empty(DriverAccess());

                    Assert.True(driver.ReportProcessStart(child.Id, "/bin/sleep"));
                    var setting = DriverAccess().Single();
                    Assert.Equal(child.Id, setting.ProcessId);
                    Assert.Equal("<*>", setting.Path);
                    Assert.Equal(DWFileAccessFlag.FlagDeny, setting.Access);
                }
                finally
                {
                    child.Kill();
                }
            }
        }

        /// <summary>
        /// OnStart's drive start; waits until the format it starts has ended.
        /// </summary>
        private static FormatResult InitializeDrive(VDriveControl vdrive, IVDriveCtrl ctrl, out bool timeoutSeen)
        {
            vdrive.Initialize();
            timeoutSeen = false;
            FormatResult state = ctrl.GetFormatState();
            for (int i = 0; i < 100 && (state == FormatResult.NORMAL || state == FormatResult.RUNNING); i++)
            {
                Thread.Sleep(50);
                state = ctrl.GetFormatState();
                timeoutSeen |= state == FormatResult.TIMEOUT;
            }
            return state;
        }

        [Fact]
        public void VDrive_MountSettingsAndFormatState_ThroughIVDriveCtrl()
        {
            VDriveControl vdrive;
            IVDriveCtrl ctrl = StartDrive(out vdrive);
            bool timeoutSeen;
            try
            {
                // No stored setting: the module mounts a default 1 GB RAM disk at Z.
                Assert.Equal(FormatResult.NONFORMATTED, InitializeDrive(vdrive, ctrl, out timeoutSeen));
                // A format running while the mount task runs reads as RUNNING, never TIMEOUT.
                Assert.False(timeoutSeen);
                Assert.Equal("Z", Environment.GetEnvironmentVariable("EphemeralDrive"));
                Assert.Equal(0, ctrl.GetMountSettings().DiskType);

                ctrl.UpdateDefaultMountSettings(new MountSettingData
                {
                    DiskType = 1, DiskSize = 512, DriveLetter = "R:", DiskFilePath = "",
                    UnmountType = 0, VolatileType = 1, MountStartType = MountStartType.Service,
                });
                var stored = ctrl.GetMountSettings();
                Assert.Equal(1, stored.DiskType);
                Assert.Equal("R", stored.DriveLetter);
                Assert.Equal(512, stored.DiskSize);
                Assert.Equal(MountStartType.Service, stored.MountStartType);
                // The stored setting does not touch the mounted drive.
                Assert.Equal(FormatResult.NONFORMATTED, ctrl.GetFormatState());

                ctrl.DeleteDefaultMountSettings();
                Assert.Equal(0, ctrl.GetMountSettings().DiskType);
            }
            finally
            {
                vdrive.Terminate();
            }
            // The stop unmounts (UnmountType 0).
            Assert.Equal(FormatResult.NORMAL, ctrl.GetFormatState());
            Assert.Null(Environment.GetEnvironmentVariable("EphemeralDrive"));
        }

        [Fact]
        public void VDrive_FormatCompletedCallback_FiresOnClientCallbackChannel()
        {
            VDriveControl vdrive;
            IVDriveCtrl ctrl = StartDrive(out vdrive);
            try
            {
                vdrive.Initialize();
                var client = new CallbackClient();
                using (new OperationContextScope(new OperationContext(client)))
                {
                    ctrl.SetFormatCompletedCallback(null);
                }
                Assert.True(client.Notified.Wait(TimeSpan.FromSeconds(15)));
                Assert.Equal(FormatResult.NONFORMATTED, client.State);
            }
            finally
            {
                vdrive.Terminate();
            }
        }

        /// <summary>
        /// The client end of the duplex VDriveCtrl session, as the service sees it through
        /// OperationContext.
        /// </summary>
        private sealed class CallbackClient : IVDriveCtrlCallback, IDuplexContextChannel
        {
            public readonly ManualResetEventSlim Notified = new ManualResetEventSlim();
            public FormatResult State;

            public void OnNotifyFormatState(FormatResult state)
            {
                State = state;
                Notified.Set();
            }

            public bool AutomaticInputSessionShutdown { get; set; }
            public InstanceContext CallbackInstance { get; set; }
            public IAsyncResult BeginCloseOutputSession(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public void EndCloseOutputSession(IAsyncResult result) { }
            public void CloseOutputSession(TimeSpan timeout) { }
            public bool AllowOutputBatching { get; set; }
            public IInputSession InputSession { get { return null; } }
            public EndpointAddress LocalAddress { get { return null; } }
            public TimeSpan OperationTimeout { get; set; }
            public IOutputSession OutputSession { get { return null; } }
            public EndpointAddress RemoteAddress { get { return null; } }
            public string SessionId { get { return "client"; } }
            CommunicationState ICommunicationObject.State { get { return CommunicationState.Opened; } }
            public event EventHandler Closed { add { } remove { } }
            public event EventHandler Closing { add { } remove { } }
            public event EventHandler Faulted { add { } remove { } }
            public event EventHandler Opened { add { } remove { } }
            public event EventHandler Opening { add { } remove { } }
            public void Abort() { }
            public void Close() { }
            public void Close(TimeSpan timeout) { }
            public IAsyncResult BeginClose(AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public void EndClose(IAsyncResult result) { }
            public void Open() { }
            public void Open(TimeSpan timeout) { }
            public IAsyncResult BeginOpen(AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public void EndOpen(IAsyncResult result) { }
            public T GetProperty<T>() where T : class { return null; }
            public IExtensionCollection<IContextChannel> Extensions { get { return null; } }
        }
    }
}
