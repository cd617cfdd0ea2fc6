/*
 * Runs the service class inside the test process. Start writes the activate mode and workspace
 * values to HKLM, invokes the non-public OnStart by reflection, and polls the serviceWorker
 * BackgroundWorker until the start work ends. The tests then read private members through Field
 * and call the service's communication object through its contract interfaces, checking the
 * registry and Env values it leaves behind. Deactivation followed by a second OnStart checks that
 * shell folders are written back. Settings update and support export use the same communication
 * class.
 */
extern alias psgdsvc;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using ZENTAVIK.SELNELIX.PassageDrive;
using PsgdSvc = psgdsvc::ZENTAVIK.SELNELIX.PassageDrive.PsgdSvc;
using PsgdsvcCommunication = psgdsvc::ZENTAVIK.SELNELIX.PassageDrive.PsgdsvcCommunication;

namespace PassageDrive.Tests
{
    /// <summary>The service (011), started in-process as ServiceBase.Run starts it, and its WCF contracts called on its own class.</summary>
    public class PsgdsvcTests
    {
        private const string ProductKey = @"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive";

        /// <summary>
        /// Tries a non-public instance field first and falls back to a property of that name. A
        /// name that is neither ends in NullReferenceException, and a wrong T ends in
        /// InvalidCastException.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            var type = o.GetType();
            var f = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f != null) return (T)f.GetValue(o);
            return (T)type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        /// <summary>Sets the activate mode, runs OnStart and waits for its background start work.</summary>
        private static PsgdSvc Start(ActivateMode mode)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                key.SetValue("ActivateModeType", (int)mode, RegistryValueKind.DWord);
                key.SetValue("WorkspaceLocation", 0, RegistryValueKind.DWord);
                key.SetValue("WorkspaceName", "Workspace", RegistryValueKind.String);
                // ClientId is deleted so that OnStart has to write a new one, which the first test
                // then parses as a Guid.
                key.DeleteValue("ClientId", false);
            }
            var svc = new PsgdSvc();
            // A single null element passes null as OnStart's argument array.
            typeof(PsgdSvc).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(svc, new object[] { null });
            var watch = Stopwatch.StartNew();
            // The loop also waits while the field is still null, since ?. then gives null, which
            // is not false. The three-minute bound ends a hung start, and the assert below then
            // fails instead of the loop running on.
            while (Field<BackgroundWorker>(svc, "serviceWorker")?.IsBusy != false && watch.Elapsed < TimeSpan.FromMinutes(3))
            {
                Thread.Sleep(200);
            }
            Assert.False(Field<BackgroundWorker>(svc, "serviceWorker").IsBusy);
            return svc;
        }

        [Fact]
        public void OnStart_ActivateModeNone_OpensIpcTimersAndWritesClientId()
        {
            var svc = Start(ActivateMode.None);

            // The IPC server (SvcIpcServer) is not asserted: Mono refuses its secured IPC channel
            // ("Channel unix is not securable"), and OnStart_DoWork logs that and goes on.
            Assert.NotNull(Field<object>(svc, "psgdsvcCommunication"));
            Assert.NotNull(Field<System.Timers.Timer>(svc, "UpdateChecker"));
            // The value must parse as a Guid, which proves OnStart wrote a fresh ClientId after
            // Start deleted it.
            Assert.True(Guid.TryParse(Env.ClientId, out _));
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
            {
                // OnStart sets this HKLM policy value to 1.
                Assert.Equal(1, key.GetValue("DisableAutomaticRestartSignOn"));
            }
            Assert.Equal(ActivateMode.None, Env.ActivateMode);
        }

        [Fact]
        public void Deactivation_ThroughTheActivateContract_RequestsDeactivateAtNextStart()
        {
            var svc = Start(ActivateMode.ReActivate);
            // The communication object implements IActivateCtrl, so the contract is called
            // directly on the service's own instance.
            IActivateCtrl ctrl = Field<PsgdsvcCommunication>(svc, "psgdsvcCommunication");

            // Returns 0 and leaves ActivateMode at Deactivate, which the next OnStart acts on.
            Assert.Equal(0, ctrl.Deactivation());
            Assert.Equal(ActivateMode.Deactivate, Env.ActivateMode);

            // The next start puts every user's shell folders back, also for a user whose users.xml
            // entry lacks a folder (Saved Games) or its source (Contacts).
            string sid = "S-1-5-21-2000-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string profile = TestEnvironment.NewFolder();
            var user = new UserInfo(true) { Sid = sid };
            user.MigrateUserShellFolders = new System.Collections.Generic.Dictionary<UserShellFolder, MigrateUserShellFolder>();
            foreach (UserShellFolder folder in Enum.GetValues(typeof(UserShellFolder)))
            {
                if (folder == UserShellFolder.SavedGames) continue;
                string from = folder == UserShellFolder.Contacts ? null : Path.Combine(profile, folder.ToString());
                // To is null for every folder, so only From carries a path, and it is null for
                // Contacts.
                user.MigrateUserShellFolders.Add(folder, new MigrateUserShellFolder { From = new XDir(from), To = null });
            }
            var users = new Users(false);
            users.Add(user);
            Assert.Equal(PsgdErr.Success, users.Save());
            string userShellFolders = sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
            // The key is created empty, so the values read below can only have been written by the
            // deactivation.
            Registry.Users.CreateSubKey(userShellFolders).Close();

            // In the Deactivate mode that Deactivation left, OnStart deactivates before it returns.
            typeof(PsgdSvc).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new PsgdSvc(), new object[] { null });
            // After deactivating, the mode moves on to DeactivateReReg.
            Assert.Equal(ActivateMode.DeactivateReReg, Env.ActivateMode);
            using (var key = Registry.Users.OpenSubKey(userShellFolders))
            {
                // The values are the unexpanded %USERPROFILE% defaults, not the From paths saved
                // in users.xml.
                Assert.Equal(@"%USERPROFILE%\Desktop", key.GetValue("Desktop"));
                Assert.Equal(@"%USERPROFILE%\Documents", key.GetValue("Personal"));
            }
        }

        [Fact]
        public void SettingsUpdate_FromAFile_ReachesHklm_AndABadFileIsRefused()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Env.InstalledSettingsFilePath));
            File.WriteAllText(Env.InstalledSettingsFilePath, "[Version]\r\nModules=1.5.3.2\r\nSettings=1.0.0.0\r\n[System]\r\nWorkspaceName=Workspace\r\n");
            Settings.Load();
            IUpdateCtrl ctrl = Field<PsgdsvcCommunication>(Start(ActivateMode.None), "psgdsvcCommunication");
            string dir = TestEnvironment.NewFolder();

            string good = Path.Combine(dir, "settings.ini");
            File.WriteAllText(good, "[Version]\r\nModules=1.5.3.2\r\nSettings=1.0.0.1\r\n[System]\r\nWorkspaceName=Sales\r\n");
            var result = ctrl.ExecuteSettingsUpdateProcessingSync(good);
            Assert.Equal(PsgdErr.Success, result.psgdErr);
            Assert.Equal("Sales", Env.WorkspaceName);

            string bad = Path.Combine(dir, "bad.ini");
            // This file has no [Version] section. The update fails with status Failed, and
            // WorkspaceName stays Sales.
            File.WriteAllText(bad, "[System]\r\nWorkspaceName=Other\r\n");
            result = ctrl.ExecuteSettingsUpdateProcessingSync(bad);
            Assert.NotEqual(PsgdErr.Success, result.psgdErr);
            Assert.Equal(PsgdSettingUpdateStatus.Failed, result.settingUpdateStatus);
            Assert.Equal("Sales", Env.WorkspaceName);
        }

        [Fact]
        public void SupportExport_ThroughTheSupportContract_WritesAZip()
        {
            // Export is called on a plain new instance, without OnStart.
            ISupportUtility support = new PsgdsvcCommunication();
            string zip = Path.Combine(TestEnvironment.NewFolder(), "support.zip");

            Assert.Equal(PsgdErr.Success, support.ExportSupportInfo(zip));
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Only checks that the archive opens and has entries, not what the entries are.
                Assert.NotEmpty(archive.Entries);
            }
        }
    }
}
