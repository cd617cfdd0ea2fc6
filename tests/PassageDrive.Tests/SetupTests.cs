/*
 * Exercises the setup program's update and install logic without its windows, through its own
 * TextDefine, App, Utilities and Utility types reached by the setup alias. NewInstallDir writes an
 * install folder and an installed version to HKLM. PassageDriveUpdate's constructor reads these to
 * set InitStatus, and Update returns 9999 whenever InitStatus is not 0. Static App.Params values
 * steer the silent installs and are reset in finally blocks, because every test sees the same
 * statics. The last tests patch and read settings.ini through Utility's profile-string helpers.
 */
extern alias setup;

using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;
using setup::ZENTAVIK.SELNELIX.PassageDrive;

namespace PassageDrive.Tests
{
    /// <summary>
    /// 001 setup.exe: what runs without WPF (the updater's steps and version checks, the
    /// drive-letter table, the settings.ini patch), through 001's own classes.
    /// </summary>
    public class SetupTests
    {
        /// <summary>
        /// Creates a fresh install folder and records it, with the given version, under the
        /// product's HKLM key. This overwrites any earlier test's values. Returns the folder.
        /// </summary>
        private static string NewInstallDir(string version)
        {
            string installDir = TestEnvironment.NewFolder();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDrivePath))
            {
                key.SetValue(TextDefine.InstallDirName, installDir);
                key.SetValue(TextDefine.Version, version);
            }
            return installDir;
        }

        private static string ReadPassageDriveValue(string subKey, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                // Returns null when the key is missing or when the value is not a string.
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        // ---- update (/autoupdate) ----

        [Fact]
        public void Update_StopsAtTheBackupStep_AndLeavesTheInstalledFilesInPlace()
        {
            // MoveFileEx is kernel32: on Mono the backup step fails, nothing was moved, so
            // nothing is restored, and the expanded media are removed again.
            string installDir = NewInstallDir("1.5.0.0");
            // A marker file whose content shows afterwards whether the installed files were
            // touched.
            File.WriteAllText(Path.Combine(installDir, "psgdsvc.exe"), "old");
            App.Params.WorkspaceLocation = App.DeployType_LocalHDD;

            PassageDriveUpdate update = new PassageDriveUpdate();
            Assert.Equal(0, update.InitStatus);

            // The backup step returns 5. Afterwards psgdsvc.exe still reads old, the .old folder
            // exists and the update temp folder is gone.
            Assert.Equal(5, update.Update());
            Assert.Equal("old", File.ReadAllText(Path.Combine(installDir, "psgdsvc.exe")));
            Assert.True(Directory.Exists(installDir + ".old"));
            Assert.False(Directory.Exists(Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentUpdateTempPath)));
        }

        [Theory]
        [InlineData("1.5.3.2", true, 11)]   // same version as the module: nothing to install
        [InlineData("2.0.0.0", true, 11)]   // newer installed
        [InlineData("1.5.0.0", false, 10)]  // install directory gone
        public void Update_RefusesWhenTheConditionsDoNotHold(string installedVersion, bool keepInstallDir, int initStatus)
        {
            string installDir = NewInstallDir(installedVersion);
            if (!keepInstallDir)
            {
                // The registry now names an install path that no longer exists.
                Directory.Delete(installDir);
            }

            PassageDriveUpdate update = new PassageDriveUpdate();

            // InitStatus is 11 for a same or newer installed version and 10 for a missing folder.
            // With either, Update refuses with 9999.
            Assert.Equal(initStatus, update.InitStatus);
            Assert.Equal(9999, update.Update());
        }

        [Fact]
        public void Update_WithoutAnInstalledVersion_IsNotReady()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDrivePath))
            {
                key.SetValue(TextDefine.InstallDirName, TestEnvironment.NewFolder());
                // Only the version value is removed. Passing false keeps DeleteValue from throwing
                // when the value is already absent.
                key.DeleteValue(TextDefine.Version, false);
            }

            PassageDriveUpdate update = new PassageDriveUpdate();

            // Any non-zero InitStatus passes, whichever code it is.
            Assert.NotEqual(0, update.InitStatus);
            Assert.Equal(9999, update.Update());
        }

        [Fact]
        public void VersionChecks_ConvertAndCompareTheInstalledMinor()
        {
            // A two-part string gets 0 for the missing parts, giving 1.5.0.0. A part that is not a
            // number turns the whole result into 0.0.0.0.
            Assert.Equal(new Version(1, 5, 0, 0), Utilities.ConvertToVersion("1.5"));
            Assert.Equal(new Version(0, 0, 0, 0), Utilities.ConvertToVersion("1.x.3"));

            NewInstallDir("1.3.9.0");
            Assert.True(Utilities.IsOldVersion(3));
            NewInstallDir("1.5.3.0");
            Assert.False(Utilities.IsOldVersion(3));
        }

        [Fact]
        public void DeployNewVerFiles_CopiesTopLevelAndBitFolder_DeleteNewVerFilesKeepsTheMigrationToolAndSetupIni()
        {
            NewInstallDir("1.5.0.0");
            PassageDriveUpdate update = new PassageDriveUpdate();
            string src = TestEnvironment.NewFolder();
            string dest = TestEnvironment.NewFolder();
            // src holds two top-level files and one file in the bit folder. dest already holds an
            // old psgdsvc.exe and a setup.ini.
            Directory.CreateDirectory(Path.Combine(src, TextDefine.BitDir));
            Directory.CreateDirectory(Path.Combine(dest, TextDefine.BitDir));
            File.WriteAllText(Path.Combine(src, "psgdsvc.exe"), "new");
            File.WriteAllText(Path.Combine(src, "psgduserdata.exe"), "new");
            File.WriteAllText(Path.Combine(src, TextDefine.BitDir, "fwpfsetup.exe"), "new");
            File.WriteAllText(Path.Combine(dest, "psgdsvc.exe"), "old");
            File.WriteAllText(Path.Combine(dest, "setup.ini"), "[Setup]");

            // Deploy returns 0, overwrites psgdsvc.exe with the new content and copies the
            // bit-folder file.
            Assert.Equal(0, update.DeployNewVerFiles(src, dest));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "psgdsvc.exe")));
            Assert.True(File.Exists(Path.Combine(dest, TextDefine.BitDir, "fwpfsetup.exe")));

            // Cleanup removes the deployed files except psgduserdata.exe, keeps the existing
            // setup.ini and empties the bit folder.
            Assert.Equal(0, update.DeleteNewVerFiles(dest));
            Assert.Equal(new[] { "psgduserdata.exe", "setup.ini" }, Directory.GetFiles(dest).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(Directory.GetFiles(Path.Combine(dest, TextDefine.BitDir)));
        }

        [Fact]
        public void DeployNewVerFiles_WithoutTheBitFolder_Fails()
        {
            NewInstallDir("1.5.0.0");
            PassageDriveUpdate update = new PassageDriveUpdate();
            string src = TestEnvironment.NewFolder();
            File.WriteAllText(Path.Combine(src, "psgdsvc.exe"), "new");

            // With no bit folder in src, deploy returns 10000 even though a top-level file is
            // present.
            Assert.Equal(10000, update.DeployNewVerFiles(src, TestEnvironment.NewFolder()));
        }

        [Fact]
        public void SetNewVersionInfo_RecordsTheModuleVersion_UpdateSettingsIniCopiesTheSetupsFile()
        {
            NewInstallDir("1.5.0.0");
            Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineSetupPath).Close();
            PassageDriveUpdate update = new PassageDriveUpdate();

            // Writes the module's own version as the installed version and today's date in
            // yyyy/MM/dd form.
            Assert.Equal(0, update.SetNewVersionInfo());
            Assert.Equal(TextDefine.ModuleVersion, ReadPassageDriveValue(TextDefine.LocalMachinePassageDrivePath, TextDefine.Version));
            Assert.Equal(DateTime.Now.ToString("yyyy/MM/dd"), ReadPassageDriveValue(TextDefine.LocalMachineSetupPath, TextDefine.UpdateDate));

            // ApplicationPath is static, so it is restored in finally for the tests that follow.
            string savedPath = App.ApplicationPath;
            try
            {
                App.ApplicationPath = TestEnvironment.NewFolder();
                // The product's path constant uses backslashes, which are turned into forward
                // slashes to build the deployed folder under ProgramData.
                string deployed = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramDataPath) + "/" + TextDefine.PassageDriveDirPath.Replace('\\', '/');
                Directory.CreateDirectory(deployed);

                // With no settings.ini beside the application, the copy returns 10000.
                Assert.Equal(10000, update.UpdateSettingsIni());

                File.WriteAllText(Path.Combine(App.ApplicationPath, "settings.ini"), "[System]\nWorkspaceLocation=2\n");
                // Once a settings.ini exists in ApplicationPath, it is copied unchanged to the
                // deployed folder and 0 is returned.
                Assert.Equal(0, update.UpdateSettingsIni());
                Assert.Equal("[System]\nWorkspaceLocation=2\n", File.ReadAllText(Path.Combine(deployed, "settings.ini")));
            }
            finally
            {
                App.ApplicationPath = savedPath;
            }
        }

        // ---- install: the drive-letter table ----

        [Fact]
        public void SilentInstall_ResolvesTheDriveLetter_BeforeRefusingAMissingCorpId()
        {
            // No drive letters exist here, so "*" becomes the highest entry of D: to Z:.
            App.Params.Silent = 1;
            App.Params.CorpId = "";
            App.Params.ManagementFolderEnable = false;
            App.Params.WorkspaceLocation = App.DeployType_VirtualDisk;
            App.Params.RAMDiskDriveLetter = "*";
            try
            {
                // Returns 2 because CorpId is empty, but only after the star was resolved, as the
                // next assert shows.
                Assert.Equal(2, new PassageDriveSetup().PassageDriveInstall());
                Assert.Equal("Z:", App.Params.RAMDiskDriveLetter);

                // An explicit letter is kept as given.
                App.Params.RAMDiskDriveLetter = "Q:";
                Assert.Equal(2, new PassageDriveSetup().PassageDriveInstall());
                Assert.Equal("Q:", App.Params.RAMDiskDriveLetter);
            }
            finally
            {
                // Reset because App.Params is static and other tests read it.
                App.Params.Silent = 0;
                App.Params.RAMDiskDriveLetter = "";
            }
        }

        [Fact]
        public void SilentInstall_StopsAtTheDeployStep_WhenTheFilesCannotBeCopied()
        {
            // A file stands where the install folder's parent belongs, so no file can be copied.
            string savedProgramFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            string programFiles = TestEnvironment.NewFolder();
            // A plain file holds the name of the install folder's parent under the redirected
            // ProgramFiles, so that folder cannot be created.
            File.WriteAllText(Path.Combine(programFiles, "ZENTAVIK"), "");
            Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
            App.Params.Silent = 1;
            App.Params.CorpId = "ABC123";
            App.Params.ManagementFolderEnable = false;
            App.Params.WorkspaceLocation = App.DeployType_LocalHDD;
            try
            {
                // Returns 6 from the deploy step. With CorpId set, the install passes the earlier
                // checks.
                Assert.Equal(6, new PassageDriveSetup().PassageDriveInstall());
            }
            finally
            {
                // Puts back ProgramFiles and the static parameters for the tests that follow.
                Environment.SetEnvironmentVariable("ProgramFiles", savedProgramFiles);
                App.Params.Silent = 0;
                App.Params.CorpId = "";
            }
        }

        [Fact]
        public void InstallFWPF_WithoutADriveLetter_TakesTheLastFreeOne()
        {
            // No drive letter is in use here, so the last free one is Z:.
            Assert.Equal("Z:", Utilities.GetLastUnuseDriveLetter());
            // The installer path must exist; /bin/true stands for fwpfsetup.exe and exits 0.
            Assert.Equal(0, Utilities.InstallFWPF("/bin/true", "src", null, "2", "disk", "0", "1024", "0", "0"));
            // With an installer path that does not exist, the call returns -100, here with * given
            // as the letter.
            Assert.Equal(-100, Utilities.InstallFWPF(Path.Combine(TestEnvironment.NewFolder(), "fwpfsetup.exe"), "src", "*", "2", "disk", "0", "1024", "0", "0"));
        }

        // ---- settings.ini patch ----

        [Fact]
        public void UpdatePrivateProfileString_ReplacesTheKeyOfItsSectionOnly()
        {
            string ini = Path.Combine(TestEnvironment.NewFolder(), "settings.ini");
            // RAMDiskSize appears in both Option and System. One key has spaces around '=', and
            // one value contains its own '='.
            File.WriteAllText(ini, "[Option]\nRAMDiskSize=1\n\n[System]\nworkspacename = old\nRAMDiskSize=1024\nUrl=a=b\n");

            // The section name is matched without regard to case, so "system" finds [System]. Only
            // the RAMDiskSize line under System changes.
            Assert.True(Utility.UpdatePrivateProfileString("system", "RAMDiskSize", "2048", ini));

            // ReadAllLines drops the final newline. The Option key and the spaced line are
            // unchanged.
            Assert.Equal(new[] { "[Option]", "RAMDiskSize=1", "", "[System]", "workspacename = old", "RAMDiskSize=2048", "Url=a=b" }, File.ReadAllLines(ini));
            StringBuilder sb = new StringBuilder(256);
            // The key is matched without regard to case, and the value after the first '=' keeps
            // its leading space, giving " old".
            Assert.True(Utility.GetPrivateProfileString("System", "WorkspaceName", "", sb, 256, ini));
            Assert.Equal(" old", sb.ToString());
            Assert.True(Utility.GetPrivateProfileString("System", "Url", "", sb, 256, ini));
            // Only the first '=' splits the line, so Url reads a=b.
            Assert.Equal("a=b", sb.ToString());
            // A missing key still returns true and fills the buffer with the default.
            Assert.True(Utility.GetPrivateProfileString("System", "Missing", "dflt", sb, 256, ini));
            Assert.Equal("dflt", sb.ToString());
        }

        [Fact]
        public void UpdatePrivateProfileString_LeavesTheFileWhenSectionOrKeyIsMissing()
        {
            string ini = Path.Combine(TestEnvironment.NewFolder(), "settings.ini");
            File.WriteAllText(ini, "[System]\nWorkspaceName=ws\n");

            // A missing key, a missing section or a missing file each give false and leave the
            // file exactly as it was.
            Assert.False(Utility.UpdatePrivateProfileString("System", "ModuleUpdateMode", "0", ini));
            Assert.False(Utility.UpdatePrivateProfileString("Option", "WorkspaceName", "x", ini));
            Assert.Equal("[System]\nWorkspaceName=ws\n", File.ReadAllText(ini));
            Assert.False(Utility.UpdatePrivateProfileString("System", "WorkspaceName", "x", ini + ".none"));

            // A key of a later section is not taken for the sought one; a last line without '='
            // ends the search.
            File.WriteAllText(ini, "[System]\nWorkspaceName=ws\n[Option]\nModuleUpdateMode=1\n;end");
            // ModuleUpdateMode exists only under Option, so the System search fails and the file
            // stays as written.
            Assert.False(Utility.UpdatePrivateProfileString("System", "ModuleUpdateMode", "0", ini));
            Assert.Equal("[System]\nWorkspaceName=ws\n[Option]\nModuleUpdateMode=1\n;end", File.ReadAllText(ini));
            StringBuilder sb = new StringBuilder(256);
            // The reader returns the default both for a key found only in a later section and for
            // a missing key in the last section.
            Assert.True(Utility.GetPrivateProfileString("System", "ModuleUpdateMode", "dflt", sb, 256, ini));
            Assert.Equal("dflt", sb.ToString());
            Assert.True(Utility.GetPrivateProfileString("Option", "Missing", "dflt", sb, 256, ini));
            Assert.Equal("dflt", sb.ToString());
        }
    }
}
