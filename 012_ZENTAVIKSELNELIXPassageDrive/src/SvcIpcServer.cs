/*
 * Hosts the service side of the IPC link. SvcIpcServer registers an IPC server channel and
 * publishes one PsgdSvcIpcObject at a fixed URI. The host program attaches handlers to that
 * object's events through the public IpcObj field. Most remote methods package their arguments
 * into an event-arg object, raise the matching event synchronously on the calling thread, and
 * return the Result the handler wrote back, or a default when no handler is attached. Handler
 * exceptions are logged and become sentinel results instead of crossing the channel. The two
 * workfolderssvc operations run here directly, without events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.ServiceProcess;
using System.Threading;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Deriving from MarshalByRefObject means clients hold a proxy and every call executes in the
    /// service process on this one published instance, so its event subscriptions are shared by all
    /// callers.
    /// </summary>
    public class PsgdSvcIpcObject : MarshalByRefObject
    {
        /// <summary>
        /// Returning null gives the object an unlimited remoting lease, so the published instance
        /// is not disconnected after the default idle lease time while the service keeps running.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /*
         * [OnAreYouAlive]
         * 
         * returns true even if the cause of the service hasn't finished yet，it's normal. 
         * since service object already started.
         */
        public class AreYouAliveEventArg : EventArgs
        {
            /// <summary>
            /// Defaults to false, so a handler that does not set it reports not alive.
            /// </summary>
            public bool Result { get; set; }
            public AreYouAliveEventArg()
            {
            }
        }
        public delegate void AreYouAliveEventHandler(AreYouAliveEventArg e);
        //If it's in tardy situation, 
        //here won't be called util the tardy work is finished 
        //because the activity of Service started here is in the same thread with 
        //Service module initialization.
        public event AreYouAliveEventHandler OnAreYouAlive = null;
        /// <summary>
        /// A new arg object is created per call, and the answer is false when no handler is
        /// subscribed or the handler throws.
        /// </summary>
        public bool AreYouAlive()
        {
            bool result = false;
            try
            {
                if (this.OnAreYouAlive != null)
                {
                    AreYouAliveEventArg e = new AreYouAliveEventArg();
                    // With several subscribers, each one receives the same arg in turn, so the
                    // last one to assign Result decides the reply.
                    this.OnAreYouAlive(e);
                    result = e.Result;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = false;
            }
            return result;
        }

        /*
         * [OnAreYouReady]
         * 
         * generally it waits until the previous login user's PSGD exits.
         */
        public class AreYouReadyEventArg : EventArgs
        {
            public bool Result { get; set; }
            public AreYouReadyEventArg()
            {
            }
        }
        public delegate void AreYouReadyEventHandler(AreYouReadyEventArg e);
        public event AreYouReadyEventHandler OnAreYouReady = null;
        /// <summary>
        /// Same pattern as AreYouAlive: a fresh arg per call, false with no handler or on an
        /// exception, otherwise whatever the last handler left in Result.
        /// </summary>
        public bool AreYouReady()
        {
            bool result = false;
            try
            {
                if (this.OnAreYouReady != null)
                {
                    AreYouReadyEventArg e = new AreYouReadyEventArg();
                    this.OnAreYouReady(e) ;
                    result = e.Result;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = false;
            }
            return result;
        }

        /*
         * [OnUnprotect]
         */
        public class UnprotectEventArg : EventArgs
        {
            public int Result { get; set; }
            public int SessionId { get; private set; }
            /// <summary>
            /// Result is not set here, so it starts at 0. ProtectEventArg and
            /// ReloadWorkspacesEventArg start at -1 instead, so a handler that never assigns Result
            /// reports 0 here but -1 there.
            /// </summary>
            public UnprotectEventArg(int sessionId)
            {
                this.SessionId = sessionId;
            }
        }
        public delegate void UnprotectEventHandler(UnprotectEventArg e);
        public event UnprotectEventHandler OnUnprotect = null;
        /// <summary>
        /// -1 is returned only when no handler is attached; the handler's Result is returned
        /// otherwise.
        /// </summary>
        public int Unprotect(int sessionId)
        {
            int result = -1;
            try
            {
                if (this.OnUnprotect != null)
                {
                    UnprotectEventArg e = new UnprotectEventArg(sessionId);
                    this.OnUnprotect(e);
                    result = e.Result;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                // 99 is the shared code for a handler exception across the int-returning methods,
                // and the client uses the same value for its own connection or call failures.
                result = 99;
            }
            return result;
        }

        /*
         * [OnRegistryXValue]
         */
        public class RegistryXValueEventArg : EventArgs
        {
            public int Result { get; set; }
            /// <summary>
            /// The client's RegistrySetValue sends SetValue, and its RegistryDeleteValue sends
            /// DeleteValue with a null value and RegistryValueKind.None.
            /// </summary>
            public enum RegOperation
            {
                SetValue = 0,
                DeleteValue = 1,
            }
            public RegOperation Operation { get; set; }
            public string Key { get; private set; }
            public string SubKey { get; private set; }
            public string Name { get; private set; }
            public object Value { get; private set; }
            public Microsoft.Win32.RegistryValueKind ValueKind { get; private set; }

            public RegistryXValueEventArg(
             RegOperation Operation,
             string key,
             string subkey,
             string name,
             object value,
             Microsoft.Win32.RegistryValueKind valueKind)
            {
                this.Operation = Operation;
                this.Key = key;
                this.SubKey = subkey;
                this.Name = name;
                this.Value = value;
                this.ValueKind = valueKind;
            }
        }
        public delegate void RegistryXValueEventHandler(RegistryXValueEventArg e);

        public int RegistryXValue(RegistryXValueEventArg.RegOperation operation, string key, string subkey, string name, object value, Microsoft.Win32.RegistryValueKind valueKind)
        {
            return -1;
        }
        public int RegistryDeleteValue(string key, string subkey, string name)
        {
            return -1;
        }

        /*
         * [OnProtect]
         */
        public class ProtectEventArg : EventArgs
        {
            public int Result { get; set; }
            public int SessionId { get; private set; }
            public IUserInfo User { get; private set; }
            public List<DriveDevice> DriveDevices { get; private set; }
            public DriveBits ProtectDrives { get; private set; }
            public bool PolicyEnabled { get; private set; }
            public List<IRemoteStorageAccount> RemoteStorageAccounts { get; private set; }//new in v4.4

            public ProtectEventArg(
                int sessionId,
                IUserInfo user,
                List<DriveDevice> driveDevices,
                DriveBits protectDrives,
                bool policyEnabled,
                List<IRemoteStorageAccount> remoteStorageAccounts//new in v4.4
            )
            {
                // Starting at -1 makes a handler that never assigns Result give the same code as
                // having no handler at all.
                this.Result = -1;
                this.SessionId = sessionId;
                this.User = user;
                this.DriveDevices = driveDevices;
                this.ProtectDrives = protectDrives;
                this.PolicyEnabled = policyEnabled;
                this.RemoteStorageAccounts = remoteStorageAccounts;
            }
        }
        public delegate void ProtectEventHandler(ProtectEventArg e);
        public event ProtectEventHandler OnProtect = null;
        /// <summary>
        /// The event arg holds the lists and user object as received from the channel, so the
        /// handler works on those same instances.
        /// </summary>
        public int Protect(
            int sessionId,
            IUserInfo user,
            List<DriveDevice> driveDevices,
            DriveBits protectDrives,
            bool policyEnabled,
            List<IRemoteStorageAccount> remoteStorageAccounts//new in v4.4
         )
        {
            int result = -1;
            try
            {
                if (this.OnProtect != null)
                {
                    ProtectEventArg e = new ProtectEventArg(
                        sessionId, 
                        user,
                        driveDevices,
                        protectDrives,
                        policyEnabled,
                        remoteStorageAccounts//new in v4.4
                    );
                    this.OnProtect(e);
                    result = e.Result;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 99;
            }
            return result;
        }

        /*
         * [OnReloadWorkspaces]
         */
        public class ReloadWorkspacesEventArg : EventArgs
        {
            public int Result { get; set; }
            public int SessionId { get; private set; }
            public ReloadWorkspacesEventArg(int sessionId)
            {
                // Starting at -1 means an unassigned Result matches the no-handler return value.
                this.Result = -1;
                this.SessionId = sessionId;
            }
        }
        public delegate void ReloadWorkspacesEventHandler(ReloadWorkspacesEventArg e);
        public event ReloadWorkspacesEventHandler OnReloadWorkspaces = null;
        public int ReloadWorkspaces(int sessionId)
        {
            int result = -1;
            try
            {
                if (this.OnReloadWorkspaces != null)
                {
                    ReloadWorkspacesEventArg e = new ReloadWorkspacesEventArg(sessionId);
                    this.OnReloadWorkspaces(e);
                    result = e.Result;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 99;
            }
            return result;
        }

        /*
         * [OnChangeToWritableUserPolicyRegistry]
         */
        public class ChangeToWritableUserPolicyRegistryEventArg : EventArgs
        {
            public int Result { get; set; }
            public string UserSid { get; private set; }
            public ChangeToWritableUserPolicyRegistryEventArg(string userSid)
            {
                this.Result = -1;
                this.UserSid = userSid;
            }
        }
        public delegate void ChangeToWritableUserPolicyRegistryEventHandler(
            ChangeToWritableUserPolicyRegistryEventArg e);
        public event ChangeToWritableUserPolicyRegistryEventHandler
            OnChangeToWritableUserPolicyRegistry = null;
        /// <summary>
        /// Same pattern as Unprotect: -1 with no handler, 99 if the handler throws, otherwise the
        /// handler's Result.
        /// </summary>
        public int ChangeToWritableUserPolicyRegistry(string userSid)
        {
            int result = -1;
            try
            {
                if (this.OnChangeToWritableUserPolicyRegistry != null)
                {
                    ChangeToWritableUserPolicyRegistryEventArg e
                        = new ChangeToWritableUserPolicyRegistryEventArg(userSid);
                    this.OnChangeToWritableUserPolicyRegistry(e);
                    result = e.Result;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 99;
            }
            return result;
        }
        /*
         * [UpdateWorkfolderServiceStatus]
         */
        public bool UpdateWorkfolderServiceStatus(string status)
        {
            bool result = false;
            try
            {
                bool isBadStatus = false;
                string svcStatus = null;
                // Matching is case-insensitive through ToLower, and each accepted value maps to
                // its lower-case text. For example, "Delayed-Auto" becomes "delayed-auto" and the
                // arguments become config workfolderssvc start=delayed-auto. Any other value,
                // including an empty string, sets isBadStatus. A null status throws on ToLower and
                // lands in the catch, which returns false.
                switch (status.ToLower())
                {
                    case "boot":
                        svcStatus = "boot";
                        break;
                    case "system":
                        svcStatus = "system";
                        break;
                    case "auto":
                        svcStatus = "auto";
                        break;
                    case "demand":
                        svcStatus = "demand";
                        break;
                    case "disabled":
                        svcStatus = "disabled";
                        break;
                    case "delayed-auto":
                        svcStatus = "delayed-auto";
                        break;
                    default:
                        isBadStatus = true;
                        break;
                }
                if (isBadStatus || string.IsNullOrWhiteSpace(svcStatus))
                {
                    result = false;
                }
                else
                {
                    // The path is expanded from %SystemRoot% rather than resolved through PATH,
                    // and UseShellExecute false starts sc.exe directly as a child of this process.
                    string fileName = Environment.ExpandEnvironmentVariables(
                        @"%SystemRoot%" + @"\System32\sc.exe"
                        );
                    string arg = @"config workfolderssvc start=" + svcStatus;
                    ProcessStartInfo psi = new ProcessStartInfo()
                    {
                        FileName = fileName,
                        Arguments = arg,
                        UseShellExecute = false
                    };
                    Process p = Process.Start(psi);
                    // Blocks until sc.exe exits. result becomes true once it has run, and ExitCode
                    // is not read, so true does not show whether the configuration change was
                    // accepted.
                    p.WaitForExit();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            return result;
        }
        /*
         * [StartStopWorkfolderService]
         */
        public bool StartStopWorkfolderService(bool isStart)
        {
            bool result = false;
            try
            {
                // Reading Status throws when no service of that name exists, and the catch turns
                // that into false.
                using (ServiceController sc = new ServiceController(@"workfolderssvc"))
                {
                    int retryCnt = 0;
                    if (isStart)
                    {
                        // Start is only requested when the service is not already running, and the
                        // stop branch mirrors this, so a call that asks for the current state
                        // returns without waiting.
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            sc.Start();
                            // Status is a cached snapshot, so the loop calls Refresh before each
                            // recheck; without it the cached value would not change and the loop
                            // would run to its limit.
                            while (sc.Status != ServiceControllerStatus.Running)
                            {
                                //retry for at most 1 minute
                                if (retryCnt == 0x258)//600
                                {
                                    break;
                                }
                                sc.Refresh();
                                Thread.Sleep(100);//0.1s
                                retryCnt++;
                            }
                        }
                    }
                    else
                    {
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            sc.Stop();
                            while (sc.Status != ServiceControllerStatus.Stopped)
                            {
                                //retry for at most 1 minute
                                if (retryCnt == 0x258)//600
                                {
                                    break;
                                }
                                sc.Refresh();
                                Thread.Sleep(100);//0.1s
                                retryCnt++;
                            }
                        }
                    }
                }
                result = true;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            return result;
        }
        /*
         * [OnDeleteNoStartProcForOneDrive]
         */
        public class DeleteNoStartProcEventArg : EventArgs
        {
            public int Result { get; set; }
            public DeleteNoStartProcEventArg()
            {
                // Starting at -1 gives an unassigned Result the same value as having no handler.
                this.Result = -1;
            }
        }
        public delegate void DeleteNoStartProcEventHandler(DeleteNoStartProcEventArg e);
        public event DeleteNoStartProcEventHandler OnDeleteNoStartProcForOneDrive = null;
        public int DeleteNoStartProcForOneDrive()
        {
            int result = -1;
            try
            {
                if (this.OnDeleteNoStartProcForOneDrive != null)
                {
                    DeleteNoStartProcEventArg e = new DeleteNoStartProcEventArg();
                    this.OnDeleteNoStartProcForOneDrive(e);
                    result = e.Result;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 99;
            }
            return result;
        }

        /*
         * [OnRegisterUserSession]
         */
        public class RegisterUserSessionEventArg : EventArgs
        {
            /// <summary>
            /// Stays null unless a handler assigns it, and the method returns it as is.
            /// </summary>
            public RegisterUserSessionResult Result { get; set; }
            public int SessionId { get; set; }
            public IUserInfo UserInfo { get; set; }
            public RegisterUserSessionEventArg()
            {
            }
        }
        /// <summary>
        /// Serializable makes remoting copy this result to the client by value instead of handing
        /// out a proxy, so changes made on the server after the call are not seen by the caller.
        /// </summary>
        [Serializable()]
        public class RegisterUserSessionResult
        {
            public bool HasOtherControlUserSignin { get; set; }
            public bool IsSameUser { get; set; }
        }
        public delegate void RegisterUserSessionEventHandler(RegisterUserSessionEventArg e);
        //If it's in tardy situation, 
        //here won't be called util the tardy work is finished 
        //because the activity of Service started here is in the same thread with 
        //Service module initialization.
        public event RegisterUserSessionEventHandler OnRegisterUserSession = null;
        /// <summary>
        /// Returns null when no handler is attached, when the handler sets no Result, or when the
        /// handler throws.
        /// </summary>
        public RegisterUserSessionResult RegisterUserSession(int sessionId, IUserInfo userInfo)
        {
            RegisterUserSessionResult result = null;
            try
            {
                if (this.OnRegisterUserSession != null)
                {
                    RegisterUserSessionEventArg e = new RegisterUserSessionEventArg()
                    {
                        SessionId = sessionId,
                        UserInfo = userInfo
                    };
                    this.OnRegisterUserSession(e);
                    result = e.Result;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            return result;
        }

        /*
         * [OnNotifyPsgdInitResult]
         */
        public delegate PsgdErr NotifyPsgdInitResultEventHandler(PsgdErr initResult);
        /// <summary>
        /// Unlike the other events, the handler returns its answer directly instead of writing to
        /// an arg. With several subscribers, only the last handler's return value is kept.
        /// </summary>
        public event NotifyPsgdInitResultEventHandler OnNotifyPsgdInitResult = null;
        public PsgdErr NotifyPsgdInitResult(PsgdErr initResult)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            // SUCCESS is the answer when no handler is attached; an exception in the handler
            // replaces it with SVCIPC_UNEXPECTED_ERROR.
            PsgdErr result = PsgdErr.SUCCESS;
            try
            {
                if (this.OnNotifyPsgdInitResult != null)
                {
                    result = this.OnNotifyPsgdInitResult(initResult);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = PsgdErr.SVCIPC_UNEXPECTED_ERROR;
            }
            Log.Write(LogLevels.DEBUG, LogTypes.END, result, "");
            return result;
        }
    }

    /// <summary>
    /// Owns the server channel and the single published object. It is created once to make the
    /// service reachable and disposed to stop accepting calls over this channel.
    /// </summary>
    public class SvcIpcServer : IDisposable
    {
        /// <summary>
        /// SvcIpcClient builds its URL from these two constants, so both sides always target the
        /// same port name and object URI.
        /// </summary>
        public const string PORT_NAME = @"PassageDrivePsgdSvcIpcPort";
        public const string URI = @"Method";

        /// <summary>
        /// Public so the host can subscribe handlers; until it does, the remote methods return
        /// their no-handler defaults.
        /// </summary>
        public readonly PsgdSvcIpcObject IpcObj;
        IpcServerChannel serverChannel;

		public SvcIpcServer()
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            // portName names the IPC port that clients address. authorizedGroup Users names the
            // local group whose members the channel authorizes to connect.
            Dictionary<string, object> props = new Dictionary<string, object>();
            props.Add("portName", PORT_NAME);
            props.Add("exclusiveAddressUse", false);
            props.Add("authorizedGroup","Users");
            serverChannel = new IpcServerChannel(props, null);
            // Registered with security enabled, matching the flag the client uses when it
            // registers its channel.
            ChannelServices.RegisterChannel(serverChannel, true);
            this.IpcObj = new PsgdSvcIpcObject();
            //Add remoting object on well known service type.
            RemotingServices.Marshal(this.IpcObj, URI, typeof(PsgdSvcIpcObject));
            Log.Write(LogLevels.DEBUG, LogTypes.END);
        }
        public void Dispose()
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            // serverChannel is nulled after unregistering, so a second Dispose call does nothing.
            if (serverChannel != null)
            {
                ChannelServices.UnregisterChannel(serverChannel);
                serverChannel = null;
            }
            Log.Write(LogLevels.DEBUG, LogTypes.END);
        }
    }
}
