/*
 * Drives the sign-in wizard's non-window steps through the shared library and through the psgdinit
 * assembly, which is reached by an extern alias. Each test first seeds the emulated registry and
 * folders. The constructor sets the workspace mode and location in HKLM, and CreateProfile points
 * the user's shell folders at files that the migration can move. The workspace test keeps this
 * order: select the environment, save the users, then run prescan, execute and commit, then save
 * the workspaces and users. Private static PsgdinitMain methods are invoked by reflection to check
 * the stored init result and the one-shot control mode.
 */
extern alias psgdinit;

using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using ZENTAVIK.SELNELIX.PassageDrive;
using PsgdinitMain = psgdinit::ZENTAVIK.SELNELIX.PassageDrive.PsgdinitMain;
using ControlUserMode = psgdinit::ZENTAVIK.SELNELIX.PassageDrive.ControlUserMode;

namespace PassageDrive.Tests
{
    /// <summary>
    /// 007 psgdinit: what the sign-in wizard runs through psgdcmn (storage accounts, workspace
    /// create/select/save with users.xml, data migration, one-time environment) and the result
    /// it leaves for psgdplate / psgdsvc. The windows themselves are not started here.
    /// </summary>
    public class PsgdinitTests
    {
        /// <summary>
        /// CreateProfile points every value under this per-user Explorer key at a folder holding
        /// one file. The migration tests then look for those files at their new place.
        /// </summary>
        private const string ShellFolders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";

        /// <summary>
        /// Mono gives no Windows SID for the current user (Env.User.Sid is null): the signed-in
        /// user's entry carries this one.
        /// </summary>
        private const string Sid = "S-1-5-21-1000-2000-3000-1001";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with multi-workspace
        /// mode and a local workspace location in HKLM, whatever an earlier test left there.
        /// </summary>
        public PsgdinitTests()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Env.REG_SOFTWARE))
            {
                key.SetValue("WorkspaceModeType", (int)WorkspaceModeType.Multi, RegistryValueKind.DWord);
                key.SetValue("WorkspaceLocation", (int)WorkspaceLocationType.Local, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Points every shell folder of this user at a folder under a new profile, each holding one file.
        /// </summary>
        private static string CreateProfile()
        {
            string profile = TestEnvironment.NewFolder();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ShellFolders))
            {
                var names = new[] { "{374DE290-123F-4565-9164-39C4925E467B}", "{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}", "{56784854-C6CB-462B-8169-88E350ACB882}",
                                    "Desktop", "Favorites", "My Music", "My Pictures", "My Video", "Personal" };
                foreach (string name in names)
                {
                    // The folder name is the value name with its braces trimmed, cut to four
                    // characters and stripped of spaces. For example, "My Music" gives "My M" and
                    // then "MyM", and "Personal" gives "Pers". Each of the nine values gets its
                    // own folder this way.
                    string dir = Path.Combine(profile, name.Trim('{', '}').Substring(0, 4).Replace(" ", ""));
                    // The file sits one level down in sub. This lets the migration test tell the
                    // copied tree, which has sub/data.txt under To, from the emptied source, which
                    // has no sub under From even though From itself still exists.
                    Directory.CreateDirectory(Path.Combine(dir, "sub"));
                    File.WriteAllText(Path.Combine(dir, "sub", "data.txt"), name);
                    key.SetValue(name, dir);
                }
            }
            return profile;
        }

        [Fact]
        public void SignIn_ReadsTheOneDriveAccounts_AndSaveRecordsTheOriginalFolder()
        {
            string userFolder = TestEnvironment.NewFolder();
            const string accounts = @"Software\Microsoft\OneDrive\Accounts";
            // Mono keeps HKCU across runs (MONO_REGISTRY_PATH moves only HKLM).
            Registry.CurrentUser.DeleteSubKeyTree(accounts, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(accounts + @"\Business1"))
            {
                key.SetValue("UserFolder", userFolder);
                key.SetValue("cid", "c1");
                key.SetValue("UserEmail", "u@example.com");
                key.SetValue("ConfiguredTenantId", "t1");
                key.SetValue("Business", 1);
            }
            // An account never signed in has no folder and is not listed.
            Registry.CurrentUser.CreateSubKey(accounts + @"\Personal").Close();

            // The accounts are read when the object is built, so the keys must be in place first.
            // LastError tells how that read went.
            IRemoteStorage storage = new OneDrives(false, null);

            Assert.Equal(PsgdErr.Success, storage.LastError);
            // Single proves that the Personal key, which has no UserFolder, was skipped and only
            // Business1 is left.
            var account = Assert.IsType<OneDriveAccount>(Assert.Single(storage));
            // Mono's emulated registry gives key names in lower case.
            Assert.Equal("business1", account.Id, ignoreCase: true);
            Assert.Equal("u@example.com", account.UserEmail);
            Assert.False(account.IsChangedUserFolder);
            // Find takes a predicate. The comparison ignores case because the Id came back in
            // lower case.
            Assert.Same(account, storage.Find(a => string.Compare(a.Id, "Business1", true) == 0));

            // Save returns 0 and writes OriginalUserFolder under the account key. The value is
            // checked in its expanded form without a trailing backslash.
            Assert.Equal(0, storage.Save());
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(accounts + @"\Business1"))
            {
                Assert.Equal(new XDir(userFolder).ExpandPathWithoutBackslash, key.GetValue("OriginalUserFolder"));
            }
        }

        [Fact]
        public void CreateWorkspace_SelectSaveAndMigrate_AsPage2Does()
        {
            // Creates the file, linked under both path spellings, before any of the steps below
            // runs.
            TestEnvironment.CreateUserSettingsFile();
            CreateProfile();
            string userFolder = TestEnvironment.NewFolder();
            var account = new OneDriveAccount { Id = "Business1", UserFolder = new XDir(userFolder) };

            var users = new Users();
            // GetUserInfo finds the entry just added by its Sid, and every later step works on
            // that entry.
            users.Add(new UserInfo(true) { Sid = Sid });
            IUserInfo me = users.GetUserInfo(Sid);
            var ws = new WorkspaceInfo("Sales", "Sales-PC01", "team files");
            var wss = new Workspaces(account);

            // The selection comes first because RemoteStorageFileMigrate is built from the user
            // entry. PreScan, Execute and Commit then run in that order, and each returns 0 on
            // success.
            Assert.Equal(PsgdErr.Success, me.SelectEnv(account, ws));
            Assert.Equal(PsgdErr.Success, users.Save());
            var migrate = new RemoteStorageFileMigrate(me);
            Assert.Equal(0, migrate.PreScan());
            Assert.Equal(0, migrate.Execute());
            Assert.Equal(0, migrate.Commit());
            // The workspace is added, the user is marked Migrated and both lists are saved only
            // after a successful commit. The reload at the end checks this saved state.
            wss.Add(ws);
            me.Migrated = true;
            Assert.Equal(PsgdErr.Success, wss.Save());
            Assert.Equal(PsgdErr.Success, users.Save());

            // PsgdinitMain.MigrateUserData's rules: all counts equal, every shell folder copied.
            Assert.Equal(migrate.TotalFiles, migrate.CopyFiles);
            // The moved files are deleted from the source, so the deleted size equals the scanned
            // size.
            Assert.Equal(migrate.TotalSize, migrate.DeleteSize);
            // Counts the copy paths that match some From folder after expansion. The count must
            // equal the number of UserShellFolder members.
            Assert.Equal(Enum.GetNames(typeof(UserShellFolder)).Length,
                migrate.CopyDirPaths.Count(d => me.MigrateUserShellFolders.Values.Any(f => f.From.ExpandPathWithoutBackslash == d.ExpandPathWithoutBackslash)));
            MigrateUserShellFolder desktop = me.MigrateUserShellFolders[UserShellFolder.Desktop];
            // Desktop shows the move: sub/data.txt exists under To, while From still exists but
            // has lost its sub folder.
            Assert.True(File.Exists(Path.Combine(desktop.To.ExpandPathWithoutBackslash, "sub", "data.txt")));
            Assert.True(desktop.From.Exists);
            Assert.False(Directory.Exists(Path.Combine(desktop.From.ExpandPathWithoutBackslash, "sub")));

            // A damaged users.xml is written again from users_backup.xml on the next save.
            File.WriteAllText(Env.UserDataRootDir.ExpandPathWithoutBackslash + @"\users.xml", "<broken");
            // Save still succeeds with the broken file in place. The fresh read below proves that
            // the content came back.
            Assert.Equal(PsgdErr.Success, users.Save());

            // The next sign-in finds the user, the last selection and the workspace again.
            IUserInfo again = new Users().GetUserInfo(Sid);
            // These values come from a new Users read from disk, so they show only what the saves
            // wrote, not the objects in memory.
            Assert.True(again.Migrated);
            Assert.Equal("Business1", again.LastUseOneDriveId);
            Assert.Equal(ws.Id, again.LastUseWorkspaceId);
            Assert.Equal("Sales", new Workspaces(account).FindId(ws.Id).DisplayName);
        }

        [Fact]
        public void Migrate_Rollback_PutsBackDeletedFiles_AndRemovesTheCopies()
        {
            // The step results are not checked here. The test looks only at what Rollback leaves
            // behind.
            CreateProfile();
            var me = new UserInfo(true);
            var account = new OneDriveAccount { Id = "Business1", UserFolder = new XDir(TestEnvironment.NewFolder()) };
            Assert.Equal(PsgdErr.Success, me.SelectEnv(account, new WorkspaceInfo("W", "W-PC", "")));
            var migrate = new RemoteStorageFileMigrate(me);
            migrate.PreScan();
            migrate.Execute();
            migrate.Commit();

            // After a full commit, Rollback returns 0 and undoes both halves. For Music, the
            // source file is back and the To folder is gone.
            Assert.Equal(0, migrate.Rollback());

            MigrateUserShellFolder music = me.MigrateUserShellFolders[UserShellFolder.Music];
            Assert.True(File.Exists(Path.Combine(music.From.ExpandPathWithoutBackslash, "sub", "data.txt")));
            Assert.False(Directory.Exists(music.To.ExpandPathWithoutBackslash));
        }

        [Fact]
        public void OnetimeEnvironment_FoldersAreCreatedUnderTheUserData_AndSelectingItKeepsTheWorkspace()
        {
            CreateProfile();
            var me = new UserInfo(true);

            // Each folder is made, then made read-only through kernel32 (Windows only): on Mono
            // that call fails after the first folder and CreateOnetimeEnv reports it.
            PsgdErr err = me.CreateOnetimeEnv();
            // Both outcomes pass. When neither matches, err is shown as the failure message.
            Assert.True(err == PsgdErr.Success || err == PsgdErr.OnetimeEnviromentCreate, err.ToString());
            // Every one-time folder sits under the user's data folder in OnetimeWorkspace and is
            // named after its dictionary key.
            string root = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + @"\OnetimeWorkspace\";
            Assert.All(me.OnetimeUserShellFolders, f => Assert.Equal(root + f.Key, f.Value.ExpandPathWithoutBackslash));
            // Only the first folder is checked for existence, since it is the one made before the
            // read-only call stops the loop.
            Assert.True(me.OnetimeUserShellFolders.First().Value.Exists);

            // Page100 selects the one-time workspace without an account: nothing is rebound.
            Assert.Equal(PsgdErr.Success, me.SelectEnv(null, WorkspaceInfo.CreateOnetime()));
            // Without an account, Workspace stays null.
            Assert.Null(me.Workspace);
        }

        /// <summary>
        /// Looks up a non-public static method by name and invokes it. Invoke returns null for a
        /// void method and wraps a thrown exception in TargetInvocationException.
        /// </summary>
        private static object CallPsgdinitMain(string method, params object[] args)
        {
            return typeof(PsgdinitMain).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void InitResult_FailureStoredByPsgdinit_IsReadBack_AndClearedOnSuccess()
        {
            // The stored error can be read back through InitResult.InitResultErr.
            CallPsgdinitMain("SetInitResult", PsgdErr.EPSGD_CFWP_7B, 2);
            Assert.Equal(PsgdErr.EPSGD_CFWP_7B, InitResult.InitResultErr);
            // CheckInitResult resets the stored result to Success.
            CallPsgdinitMain("CheckInitResult");
            Assert.Equal(PsgdErr.Success, InitResult.InitResultErr);

            // What psgdplate reads at its start (App / PsgdPlate).
            InitResult.SelectedWorkspaceId = "ONETIME";
            InitResult.IsAdminUser = false;
            Assert.Equal("ONETIME", InitResult.SelectedWorkspaceId);
            Assert.False(InitResult.IsAdminUser);
            // Setting null is read back as null, so the value can be cleared.
            InitResult.SelectedWorkspaceId = null;
            Assert.Null(InitResult.SelectedWorkspaceId);
        }

        [Fact]
        public void DisableControl_WrittenByThePlate_AppliesToTheNextSignInOnly()
        {
            // psgdplate's admin-mode item writes HKCU DisableControl = 0 (WpfNotifyIcon.DisableControl).
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive"))
            {
                key.SetValue("DisableControl", 0, RegistryValueKind.DWord);
            }

            // The first call reads DWord 0 as DISABLE and deletes the value. The second call finds
            // no value and returns ENABLE, so the setting lasts for one sign-in only.
            Assert.Equal(ControlUserMode.DISABLE, CallPsgdinitMain("GetAndDeleteControlUserMode"));
            Assert.Equal(ControlUserMode.ENABLE, CallPsgdinitMain("GetAndDeleteControlUserMode"));
        }
    }
}
