/*
 * Tests for the uninstaller's classes, run against the machine's real registry and file system.
 * Two extern aliases load the same namespace from both the setup and uninstall assemblies.
 * SetInstalled lays down a fake install that the silent uninstall then removes. The password test
 * writes a stored hash and compares it through GeneratePasswordHash. The clean-up test seeds
 * HKEY_USERS under a random SID, calls the private RemovePassageDriveUserInfo by reflection, and
 * checks which values are deleted, kept or restored.
 */
extern alias setup;
extern alias uninstall;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using ZENTAVIK.SELNELIX.PassageDrive;
using App = uninstall::ZENTAVIK.SELNELIX.PassageDrive.App;
using PassageDriveSetup = uninstall::ZENTAVIK.SELNELIX.PassageDrive.PassageDriveSetup;
using TextDefine = uninstall::ZENTAVIK.SELNELIX.PassageDrive.TextDefine;
using UninstallSilentMain = uninstall::ZENTAVIK.SELNELIX.PassageDrive.UninstallSilentMain;
using UninstallMain = uninstall::ZENTAVIK.SELNELIX.PassageDrive.UninstallMain;

namespace PassageDrive.Tests
{
    /// <summary>
    /// 013 uninstall.exe: the silent uninstall, the uninstall password check and the clean-up of
    /// the users' registry, through 013's own classes where they do not touch WPF.
    /// </summary>
    public class UninstallTests
    {
        private static string SetInstalled()
        {
            // Each call gets a new folder; the one file in it means the uninstall has to delete a
            // non-empty folder.
            string installDir = TestEnvironment.NewFolder();
            File.WriteAllText(Path.Combine(installDir, "psgdsvc.exe"), "x");
            // The filter-driver setup as setup.exe's Media.zip lays it down under Program Files.
            string productDir = TextDefine.PassageDriveDirPath.Replace('\\', '/');
            string fwpfDir = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramFilePath) + "/" + productDir + "/x64";
            Directory.CreateDirectory(fwpfDir);
            // Media.zip is a manifest resource of the setup assembly, which is why that assembly
            // is reached through the setup alias rather than the uninstall one.
            using (Stream media = typeof(setup::ZENTAVIK.SELNELIX.PassageDrive.App).Assembly.GetManifestResourceStream(TextDefine.MediaResourceName))
            using (ZipArchive zip = new ZipArchive(media))
            {
                // GetEntry returns null for a missing entry, so a changed archive layout fails
                // here. Overwrite is true so a later call replaces the file left by an earlier
                // one.
                zip.GetEntry("Media/ProgramFiles/" + productDir + "/x64/fwpfsetup.exe").ExtractToFile(fwpfDir + "/fwpfsetup.exe", true);
            }
            // InstallDir is what the uninstaller reads to find the folder; the not-installed test
            // deletes this key to take it away.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineSetupPath))
            {
                key.SetValue(TextDefine.InstallDirName, installDir);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDriveUninstallPath))
            {
                // The uninstall key and the Run value below are created so the silent test can
                // check that both are removed.
                key.SetValue(TextDefine.UninstallString, installDir + @"\uninstall.exe");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineCurrentVersionRunPath))
            {
                key.SetValue("Flex Work Place Passage Drive", installDir + @"\psgdplate.exe");
            }
            // The folder is returned so the caller can assert that it no longer exists.
            return installDir;
        }

        /// <summary>
        /// App.LoadUninstallInfo, called by reflection: the tests compile against the
        /// PresentationFramework stand-in, which is not the identity App's base class names.
        /// </summary>
        private static string LoadUninstallInfo()
        {
            // The method is static and takes no arguments. It returns the stored hash, or "" when
            // no value is stored, as the password test checks.
            return (string)typeof(App).GetMethod("LoadUninstallInfo").Invoke(null, null);
        }

        /// <summary>
        /// OpenSubKey opens read-only and returns null for an absent key, so a null result is the
        /// "does not exist" answer.
        /// </summary>
        private static bool KeyExists(RegistryKey hive, string subKey)
        {
            using (RegistryKey key = hive.OpenSubKey(subKey))
            {
                return key != null;
            }
        }

        // ---- uninstall (silent) ----

        [Fact]
        public void SilentUninstall_RemovesTheInstallFolderAndTheProductsRegistry()
        {
            // The SELNELIXFramework setup (fwpfsetup.exe) runs, so the steps it gates run too.
            string installDir = SetInstalled();

            UninstallSilentMain silent = new UninstallSilentMain();
            // InitStatus is checked before Uninstall so that a failed setup of the fixture is not
            // mistaken for a failed uninstall.
            Assert.Equal(0, silent.InitStatus);
            silent.Uninstall();

            Assert.Equal(0, silent.ExitCode);
            Assert.False(Directory.Exists(installDir));
            // The product's own HKLM key is expected to be gone as well, even though SetInstalled
            // never created it.
            Assert.False(KeyExists(Registry.LocalMachine, TextDefine.LocalMachinePassageDrivePath));
            Assert.False(KeyExists(Registry.LocalMachine, TextDefine.LocalMachinePassageDriveUninstallPath));
            using (RegistryKey run = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineCurrentVersionRunPath))
            {
                // Only the product's value is removed; the Run key itself must still exist, or run
                // would be null here.
                Assert.Null(run.GetValue("Flex Work Place Passage Drive"));
            }
        }

        [Fact]
        public void SilentUninstall_WithoutAnInstallFolder_ReportsNotInstalledPlus50()
        {
            // throwOnMissingSubKey is false, so the delete succeeds whether or not another test
            // created the key first.
            Registry.LocalMachine.DeleteSubKeyTree(TextDefine.LocalMachineSetupPath, false);

            UninstallSilentMain silent = new UninstallSilentMain();
            silent.Uninstall();

            // The expected exit code is 60, not 0.
            Assert.Equal(60, silent.ExitCode);
        }

        // ---- uninstall password ----

        [Fact]
        public void Password_TheTypedPasswordsHashIsComparedWithTheStoredOne()
        {
            // The installer stores the SHA-256 (lowercase hex) of the password; P1_NEXT compares the
            // typed password's hash with it, ignoring case. No stored value means no password is asked.
            const string stored = "2bb80d537b1da3e38bd30361aa855686bde0eacd7162fef6a25fe97bf527a25b";
            // CreateSubKey opens the key for writing, or creates it if missing.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDrivePath))
            {
                key.SetValue(TextDefine.UninstallInfo, stored);
            }
            string loaded = LoadUninstallInfo();

            // Compare with ignoreCase true returns 0 on a match, so upper- or lowercase hex in the
            // registry matches either way.
            Assert.Equal(0, string.Compare(UninstallMain.GeneratePasswordHash("secret"), loaded, true));
            // Only the hex comparison ignores case: "Secret" hashes to a different value, so the
            // password itself is case-sensitive.
            Assert.NotEqual(0, string.Compare(UninstallMain.GeneratePasswordHash("Secret"), loaded, true));

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDrivePath))
            {
                // false keeps DeleteValue from throwing when the value is already absent.
                key.DeleteValue(TextDefine.UninstallInfo, false);
            }
            // A missing value yields "" rather than null.
            Assert.Equal("", LoadUninstallInfo());
        }

        // ---- users' registry clean-up ----

        [Fact]
        public void RemovePassageDriveUserInfo_CleansTheUsersKeysAndPutsTheShellFoldersBack()
        {
            // "N" gives 32 hex digits; 8 of them make a SID suffix that differs on each run, so
            // HKEY_USERS keys from earlier runs cannot interfere.
            string sid = "S-1-5-21-1000-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string profile = TestEnvironment.NewFolder();

            UserInfo user = new UserInfo(false);
            user.Sid = sid;
            user.UserProfileDir = new XDir(profile);
            user.MigrateUserShellFolders = new Dictionary<UserShellFolder, MigrateUserShellFolder>();
            // Every enum value is visited except the skipped one, so a folder added to the enum is
            // covered automatically.
            foreach (UserShellFolder folder in Enum.GetValues(typeof(UserShellFolder)))
            {
                // Saved Games has no entry and Contacts no source (as users.xml gives it): the others are still put back.
                if (folder == UserShellFolder.SavedGames) continue;
                string from = Path.Combine(profile, folder.ToString());
                Directory.CreateDirectory(from);
                // To is null for all entries; Contacts gets an empty From, yet the other folders
                // must still be restored.
                user.MigrateUserShellFolders.Add(folder, new MigrateUserShellFolder { From = new XDir(folder == UserShellFolder.Contacts ? "" : from), To = null });
            }
            Users users = new Users(false);
            users.Add(user);

            // Of the three values, the two product values should be deleted and Path must survive,
            // which shows values are removed one by one, not the whole key.
            using (RegistryKey key = Registry.Users.CreateSubKey(sid + @"\Environment"))
            {
                key.SetValue("SwitchStatus", 1);
                key.SetValue("WorkspaceName", "ws");
                key.SetValue("Path", "kept");
            }
            // Only the Plate subkey is created, but the assertion checks that its PassageDrive
            // parent is gone, so the removal covers the whole tree.
            Registry.Users.CreateSubKey(sid + @"\Software\ZENTAVIK\Flex Work Place\PassageDrive\Plate").Close();
            Registry.Users.CreateSubKey(sid + @"\Software\Microsoft\Active Setup\Installed Components\{PassageDrive}").Close();
            using (RegistryKey key = Registry.Users.CreateSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer"))
            {
                key.SetValue("NoDrives", 4);
            }
            // Both shell-folder keys start empty, so any value found afterwards was written by the
            // clean-up.
            Registry.Users.CreateSubKey(sid + @"\" + TextDefine.ShellFoldersPath).Close();
            Registry.Users.CreateSubKey(sid + @"\" + TextDefine.UserShellFoldersPath).Close();
            // UserFolder points at P: and OriginalUserFolder keeps the earlier path; the clean-up
            // should copy the original back and delete it.
            using (RegistryKey key = Registry.Users.CreateSubKey(sid + @"\" + TextDefine.OneDriveAccountsPath + @"\Business1"))
            {
                key.SetValue(TextDefine.UserFolder, @"P:\OneDrive");
                key.SetValue(TextDefine.OriginalUserFolder, @"C:\Users\u\OneDrive");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive"))
            {
                key.SetValue("KFMBlockOptIn", 1);
            }

            // The method is private and per instance, hence NonPublic | Instance. It returns an
            // int, with 0 expected on success.
            MethodInfo remove = typeof(PassageDriveSetup).GetMethod("RemovePassageDriveUserInfo", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(0, (int)remove.Invoke(new PassageDriveSetup(), new object[] { users }));

            using (RegistryKey key = Registry.Users.OpenSubKey(sid + @"\Environment"))
            {
                Assert.Null(key.GetValue("SwitchStatus"));
                Assert.Null(key.GetValue("WorkspaceName"));
                Assert.Equal("kept", key.GetValue("Path"));
            }
            Assert.False(KeyExists(Registry.Users, sid + @"\Software\ZENTAVIK\Flex Work Place\PassageDrive"));
            Assert.False(KeyExists(Registry.Users, sid + @"\Software\Microsoft\Active Setup\Installed Components\{PassageDrive}"));
            using (RegistryKey key = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer"))
            {
                Assert.Null(key.GetValue("NoDrives"));
            }
            // Shell Folders gets each folder's source back, User Shell Folders the profile default.
            using (RegistryKey key = Registry.Users.OpenSubKey(sid + @"\" + TextDefine.ShellFoldersPath))
            {
                // Shell Folders gets the Documents source folder written under the Personal name.
                Assert.Equal(Path.Combine(profile, UserShellFolder.Documents.ToString()), key.GetValue(TextDefine.Personal));
            }
            using (RegistryKey key = Registry.Users.OpenSubKey(sid + @"\" + TextDefine.UserShellFoldersPath))
            {
                Assert.Equal(@"%USERPROFILE%\Documents", key.GetValue(TextDefine.Personal));
                // A second value under this GUID name receives the same Documents default.
                Assert.Equal(@"%USERPROFILE%\Documents", key.GetValue("{F42EE2D3-909F-4907-8871-4C22FC0BF756}"));
                Assert.Equal(@"%USERPROFILE%\Music", key.GetValue(TextDefine.MyMusic));
            }
            using (RegistryKey key = Registry.Users.OpenSubKey(sid + @"\" + TextDefine.OneDriveAccountsPath + @"\Business1"))
            {
                // UserFolder is back to the original path, and the saved copy is removed.
                Assert.Equal(@"C:\Users\u\OneDrive", key.GetValue(TextDefine.UserFolder));
                Assert.Null(key.GetValue(TextDefine.OriginalUserFolder));
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive"))
            {
                // The machine-wide OneDrive policy value is cleared too, even though the method
                // was given only the users list.
                Assert.Null(key.GetValue("KFMBlockOptIn"));
            }
        }
    }
}
