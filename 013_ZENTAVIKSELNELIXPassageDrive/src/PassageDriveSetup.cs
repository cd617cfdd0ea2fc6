/*
 * Installs and removes a Windows product. The install path unpacks a zip image embedded in the
 * assembly into a temp folder, runs a bundled runtime installer, and copies the files to Program
 * Files and ProgramData. It then writes registry keys, registers a service, sets a sign-on policy
 * and an installed-programs entry, and records completion. Seven IS_ flags record which steps have
 * begun, and _PassageDriveUninstall reverses only the flagged ones, so the flags must be set by
 * SetAllInstallStatus, SetUninstallStatus or the step methods before it runs. Paths and bitness
 * come from the constructor, so construct first and check InitStatus; steps report integer codes,
 * with 10000 for an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using System.Security.Principal;
using System.ServiceProcess;
using System.Configuration.Install;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// One instance carries the paths and step flags for a single install or uninstall run, while
    /// the static members (Lang, CopyDirectoryStatus and the file helpers) are shared by every
    /// instance in the process.
    /// </summary>
    public class PassageDriveSetup
    {
        /// <summary>
        /// Number of delete attempts used by DeleteFile and DeleteDirectory and passed to
        /// Utilities.DeleteDirectory in DeployDirectory; with RetryDeleteWait at 50 ms, a path that
        /// never goes away costs about 30 × 50 = 1500 ms before the methods stop trying.
        /// </summary>
        private static int RetryDelete = 30;
        /// <summary>
        /// Milliseconds slept after each failed delete attempt; no sleep follows a successful one
        /// because the loops break first.
        /// </summary>
        private static int RetryDeleteWait = 50;

        /// <summary>
        /// Milliseconds StopServices sleeps after both stop loops, whatever their outcome, before
        /// the uninstall goes on to close the app and remove files.
        /// </summary>
        private static int AfterSvcStopWait = 2000;

        /// <summary>
        /// Constructor result: 0 ready, 1 the constructor threw, 2 a temp, Program Files or
        /// ProgramData path expanded to empty, 3 a pointer size other than 4 or 8. The constructor
        /// only sets it, so callers must test it before starting an install.
        /// </summary>
        public int InitStatus = 0;

        /// <summary>
        /// Step flags: each becomes true when its install step begins (the step sets it on entry,
        /// before it can fail), and _PassageDriveUninstall undoes a step only when its flag is
        /// true. IS_PDImage covers the unpacked media, IS_Temporary the temp folder, IS_Directory
        /// the copied files, IS_Registry the machine keys, IS_Service the service, IS_AutoSignon
        /// the policy value and IS_ProgFunc the uninstall entry.
        /// </summary>
        private bool IS_PDImage = false;
        private bool IS_Temporary = false;
        private bool IS_Directory = false;
        private bool IS_Registry = false;
        private bool IS_Service = false;
        private bool IS_AutoSignon = false;
        private bool IS_ProgFunc = false;
        /// <summary>
        /// UI language chosen from the current UI culture by the constructor; being static, the
        /// most recently constructed instance decides it for all of them, and
        /// CreateCompleteStartInfo stores it in the registry.
        /// </summary>
        public static App.Language Lang { get; private set; }

        /// <summary>
        /// Expanded from TextDefine environment strings in the constructor; an empty result for any
        /// of the three paths sets InitStatus to 2.
        /// </summary>
        private string PathTemp = "";
        private string PathProgramFiles = "";
        private string PathProgramData = "";
        /// <summary>
        /// Name of the bitness-specific subfolder in the unpacked media and in the install folder;
        /// BitNum is 64 or 86, and DeployDirectory tests it to decide which of the two folders to
        /// delete.
        /// </summary>
        private string BitDir = "x64";
        private int BitNum = 64;

        /// <summary>
        /// Empty until PassageDriveInstall builds it from PathProgramFiles or PassageDriveUninstall
        /// reads it from the setup key; most file and registry steps build their paths from it, so
        /// they must run after it is set.
        /// </summary>
        private string PathInstallDir = "";
        /// <summary>
        /// Set by PassageDriveInstall just before SetProgAndFunc, as the current culture's short
        /// date string; SetProgAndFunc and CreateCompleteStartInfo both store it.
        /// </summary>
        private string InstallDate = "";

        /// <summary>
        /// Copied from App at construction, with null replaced by an empty string so the registry
        /// writes in CreateCompleteStartInfo always get a string.
        /// </summary>
        private string ProductId = App.id ?? "";
        private string ProductName = App.fullName ?? "";

        /// <summary>
        /// Shared failure tally for CopyDirectory: _CopyDirectory adds 0x01 per failed file copy,
        /// 0x100 per failed folder creation and 0x10000 when listing a source folder throws. Only
        /// zero versus nonzero is tested, so a sum such as 256 file failures reading the same as
        /// one 0x100 makes no difference to the result.
        /// </summary>
        private static uint CopyDirectoryStatus = 0;

        /// <summary>
        /// Resolves language, folders and process bitness, reporting problems through InitStatus
        /// instead of throwing.
        /// </summary>
        public PassageDriveSetup()
        {
            try
            {
                // Language by LCID: 1041 gives Japanese, 2052 gives Chinese, and every other
                // culture falls back to English; the result goes to the static Lang.
                var ci = System.Globalization.CultureInfo.CurrentUICulture;
                if (ci.LCID == 1041)
                {
                    Lang = App.Language.Japanese;
                }
                else if (ci.LCID == 2052) 
                {
                    Lang = App.Language.Chinese;
                }
                else
                {
                    Lang = App.Language.English;
                }

                PathTemp = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentPassageDriveTempPath);

                PathProgramFiles = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramFilePath);

                PathProgramData = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramDataPath);
                // All three paths must expand to something; an empty one sets InitStatus to 2, but
                // the constructor carries on, so logging and the bitness check still run.
                if ((PathTemp == null) || (PathTemp.Length == 0) ||
                    (PathProgramFiles == null) || (PathProgramFiles.Length == 0) ||
                    (PathProgramData == null) || (PathProgramData.Length == 0))
                {
                    InitStatus = 2;
                }

                App.logger.WriteLog(App.LogLevels.Debug, "  Init Temp=" + PathTemp);
                App.logger.WriteLog(App.LogLevels.Debug, "  Init ProgFiles=" + PathProgramFiles);
                App.logger.WriteLog(App.LogLevels.Debug, "  Init ProgData=" + PathProgramData);

                // PathInstallDir is still empty at this point; only the install and uninstall
                // entry points fill it.
                App.logger.WriteLog(App.LogLevels.Debug, "  Init InstallDir=" + PathInstallDir);
                
                // IntPtr.Size is the pointer size of the running process, so a 32-bit process on
                // 64-bit Windows also takes the x86 branch; BitNum becomes 86 rather than 32,
                // which is the value DeployDirectory compares against.
                if (IntPtr.Size == 4)
                {
                    BitDir = "x86";
                    BitNum = 86;
                    App.logger.WriteLog(App.LogLevels.Debug, "  Init OSBit=x86");
                }
                else if (IntPtr.Size == 8)
                {
                    BitDir = "x64";
                    BitNum = 64;
                    App.logger.WriteLog(App.LogLevels.Debug, "  Init OSBit=x64");
                }
                else
                {
                    // Any other size keeps the x64 defaults but marks the instance unusable with
                    // InitStatus 3.
                    InitStatus = 3;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                // An exception anywhere above ends in InitStatus 1, and fields already set keep
                // their values.
                InitStatus = 1;
            }
        }

        /// <summary>
        /// Runs the install steps in a fixed order, each only while infRet is still 0, and returns
        /// the first failure's code: 1 bad parameters, 10 start info, 11 temp folder, 12 media, 13
        /// files, 14 registry, 15 service, 17 policy, 18 uninstall entry, 20 completion info, 10000
        /// an exception. The temp folder is removed at the end whether or not the install
        /// succeeded.
        /// </summary>
        public int PassageDriveInstall()
        {
            int infRet = 0;
            int ret = 0;
            try
            {
                App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Start Install={0}", infRet));

                // Check Params
                if ((App.Params.CorpId == null || App.Params.CorpId.Length == 0) ||
                    (App.Params.ServerName == null || App.Params.ServerName.Length == 0) ||
                    (App.Params.ShareName == null || App.Params.ShareName.Length == 0) ||
                    (App.Params.Silent < 0 || App.Params.Silent > 2))
                {
                    // Reached when the corporate code, server or share name is empty or Silent is
                    // outside 0 through 2; for example Silent = 3 gives code 1, and no later step
                    // runs.
                    infRet = 1;
                }
                App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Check Params={0}", infRet));
                if (infRet == 0)
                {
                    // An empty group name is not an error; it is replaced with
                    // TextDefine.DefaultName, which is then logged and later stored in two
                    // registry keys.
                    if ((App.Params.GroupName == null || App.Params.GroupName.Length == 0))
                    {
                        App.Params.GroupName = TextDefine.DefaultName;
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, "  Params.1 CorporateCode=" + App.Params.CorpId + ", Server=" + App.Params.ServerName + ", Share=" + App.Params.ShareName + ", Group=" + App.Params.GroupName);
                }


                // The install folder is Program Files plus the product folder name;
                // CreateInstallStartInfo, DeployDirectory, DeployRegistry and the service and
                // uninstall-entry steps all build on this value.
                if (infRet == 0)
                {
                    // Set Directory
                    PathInstallDir = PathProgramFiles + @"\" + TextDefine.PassageDriveDirPath;
                }

                // Cleans up an earlier run that stopped partway; it needs PathInstallDir set,
                // because the uninstall it may trigger deletes under that folder.
                if (infRet == 0)
                {
                    // Delete previous entry for install if exists
                    DeletePreviousInstallationInfo();
                }

                // Cleanup status
                SetAllInstallStatus(false);

                // The flags were cleared just above, even after bad parameters, so from here each
                // step sets its own flag as it starts. Writing InstallDir to the setup key first
                // marks the run as begun, while the key's InstallDate is written only by the last
                // step; DeletePreviousInstallationInfo relies on that difference next time.
                if (infRet == 0)
                {
                    ret = CreateInstallStartInfo();
                    if (ret != 0) infRet = 10;
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Set System Information1={0},{1}", ret, infRet));
                }                

                if (infRet == 0)
                {
                    // The temp folder must exist before the media is written into it; its flag
                    // makes the uninstall path remove it.
                    ret = CreateTemporaryDir();
                    if (ret != 0) infRet = 11;
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Create Temporary Directory={0},{1}", ret, infRet));
                }

                if (infRet == 0)
                {
                    // Unpacks the media into PathTemp, where InstallVSVCR and DeployDirectory both
                    // read it.
                    ret = ExpandMediaImage();
                    if (ret != 0) infRet = 12;
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Expand Media={0},{1}", ret, infRet));
                }

                // The runtime installer's exit code is only logged and infRet is not changed, so a
                // nonzero code does not stop the install.
                if (infRet == 0)
                {
                    ret = InstallVSVCR();
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  InstallVSVCR={0},{1}", ret, infRet));
                }

                if (infRet == 0)
                {
                    // Copies the unpacked files into place; this has to follow the expansion and
                    // precede the service step, which needs psgdsvc.exe in the install folder.
                    ret = DeployDirectory();
                    if (ret != 0) infRet = 13;
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Deploy Directory={0},{1}", ret, infRet));
                }

                if (infRet == 0)
                {
                    // Registry keys come after the files because the values written point at
                    // executables in the install folder.
                    ret = DeployRegistry();
                    if (ret != 0) infRet = 14;
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Deploy Registry={0},{1}", ret, infRet));
                }

                if (infRet == 0)
                {
                    // Returns 1 if psgdsvc.exe was not deployed, so a file deployment that skipped
                    // its copy shows up here.
                    ret = RegistrationService();
                    if (ret != 0) infRet = 15;
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Registration Service={0},{1}", ret, infRet));
                }

                if (infRet == 0)
                {
                    // A missing policy key gives code 17 and stops the remaining steps.
                    ret = SetAutoSignon();
                    if (ret != 0) infRet = 17;
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Set Policy={0},{1}", ret, infRet));
                }

                // Set before SetProgAndFunc and CreateCompleteStartInfo because both write it; it
                // is assigned even after a failure, though then neither step runs.
                InstallDate = DateTime.Now.ToShortDateString();
                if (infRet == 0)
                {
                    ret = SetProgAndFunc();
                    if (ret != 0) infRet = 18;
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Set ProgAndFunc={0},{1}", ret, infRet));
                }

                if (infRet == 0)
                {
                    // Runs last so that the setup key's InstallDate exists only after every
                    // earlier step succeeded.
                    ret = CreateCompleteStartInfo();
                    if (ret != 0) infRet = 20;
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Set System Information2={0},{1}", ret, infRet));
                }

            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                // An exception from any step ends the sequence with 10000; steps not yet reached
                // are skipped, and the cleanup below still runs.
                infRet = 10000;
            }

            // Removes the whole temp folder, including the zip and the extracted media, on success
            // and on failure; its result is ignored.
            DeleteTemporaryDir();

            return infRet;
        }

        /// <summary>
        /// Entry point for a standalone uninstall. SetUninstallStatus marks every step except the
        /// temp and media ones as done, then the install folder is read from the setup key that
        /// CreateInstallStartInfo wrote. With no key or an empty value it returns 10 and touches
        /// nothing; otherwise it returns _PassageDriveUninstall's code, with per-user cleanup
        /// turned on.
        /// </summary>
        public int PassageDriveUninstall()
        {
            int infRet = 0;

            SetUninstallStatus();

            // Cleared so that a value left on this instance cannot be used when the key turns out
            // to be missing.
            PathInstallDir = "";
            RegistryKey subkey = null;
            try
            {
                // Errors while opening or reading are swallowed; they leave PathInstallDir empty
                // and lead to the not-installed code.
                subkey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineSetupPath);
                if (subkey != null)
                {
                    PathInstallDir = Convert.ToString(subkey.GetValue(TextDefine.InstallDirName, ""));
                }
            }
            catch { }
            if (subkey != null)
            {
                subkey.Close();
                subkey = null;
            }

            if (PathInstallDir.Length > 0)
            {
                // ok
                infRet = _PassageDriveUninstall(true);
            }
            else
            {
                // not installed
                infRet = 10;
            }

            return infRet;
        }

        /// <summary>
        /// Undoes the flagged install steps, stopping services and the tray app before removing
        /// drivers, the service, registry keys and files. The first failing step decides the return
        /// code (1, 2, 5 and 7 to 13) and which entry of TextDefine.UninstallErrorMessages is
        /// logged; later failures are only logged. Some steps run only while no error has occurred,
        /// others always run. _uninstaller true adds the per-user registry cleanup, and
        /// DeletePreviousInstallationInfo calls this with false.
        /// </summary>
        public int _PassageDriveUninstall(bool _uninstaller = false)
        {
            int infRet = 0;
            int ret = 0;
            // messageRow and messageIndex select the message logged at the end; every branch sets
            // row 0, and each index belongs to one return code, for example index 4 with code 5.
            int messageRow = 0;
            int messageIndex = 0;
            Users users = null;
            try
            {
                App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Start Uninstall={0}", infRet));

                // The user list is built before any step runs; only RemovePassageDriveUserInfo
                // uses it.
                users = new Users(true, false);


                // True only when SetAllInstallStatus(true) set it for
                // DeletePreviousInstallationInfo; SetUninstallStatus leaves this and IS_Temporary
                // false.
                if (IS_PDImage == true)
                {
                    ret = DeleteMediaImage();
                    if (ret != 0)
                    {
                        infRet = 1;
                        messageRow = 0;
                        messageIndex = 0;
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Delete Media={0},{1}", ret, infRet));
                }

                // Keeps an earlier media failure's code, since only the first failure is reported.
                if (IS_Temporary == true)
                {
                    ret = DeleteTemporaryDir();
                    if (ret != 0)
                    {
                        if (infRet == 0)
                        {
                            infRet = 2;
                            messageRow = 0;
                            messageIndex = 1;
                        }
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Delete Temporary Directory={0},{1}", ret, infRet));
                }

                // Services are stopped before StopApp and before the driver and service removal
                // below, so their files are no longer in use when deleted.
                if (IS_Service == true)
                {
                    StopServices();
                }

                // Runs on every uninstall, whatever the flags say.
                StopApp();
                // The FWPF uninstaller is looked for under the product folder's bitness subfolder.
                // Only a negative result (no exe found, or an exception) counts as failure, so a
                // nonzero exit code from the uninstaller itself is just logged.
                if (infRet == 0)
                {
                    string m_FWPFInstallDir = PathProgramFiles + @"\" + TextDefine.PassageDriveDirPath + @"\" + BitDir;

                    ret = UninstallFWPF(m_FWPFInstallDir);

                    if (ret < 0)
                    {
                        if (infRet == 0)
                        {
                            infRet = 5;
                            messageRow = 0;
                            messageIndex = 4;
                        }
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Uninstall FWPF={0},{1}", ret, infRet));
                }

                // Virtual disk and filter driver removal run unconditionally, and their results
                // are only logged, never changing infRet.
                ret = Utilities.UninstallVDisk(true);
                App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Uninstall VDisk={0},{1}", ret, infRet));

                ret = Utilities.UninstallPsgdFlt(PathInstallDir, BitDir, true);
                App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Unregistration Driver={0},{1}", ret, infRet));

                // Runs only when the flag is set and no earlier step has failed.
                if (IS_AutoSignon == true)
                {
                    if (infRet == 0)
                    {
                        ret = UnsetAutoSignon();
                        if (ret != 0)
                        {
                            if (infRet == 0)
                            {
                                infRet = 7;
                                messageRow = 0;
                                messageIndex = 5;
                            }
                        }
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Unset Policy={0},{1}", ret, infRet));
                }

                // Also requires no earlier failure, so an FWPF or media failure leaves the service
                // registered.
                if (IS_Service == true)
                {
                    if (infRet == 0)
                    {
                        ret = UnregistrationService();
                        if (ret != 0)
                        {
                            if (infRet == 0)
                            {
                                infRet = 8;
                                messageRow = 0;
                                messageIndex = 6;
                            }
                        }
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Unregistration Service={0},{1}", ret, infRet));
                }

                // Registry, directory and uninstall-entry removal run whenever flagged, even after
                // an earlier failure, and only the first code is kept.
                if (IS_Registry == true)
                {
                    ret = UndeployRegistry();
                    if (ret != 0)
                    {
                        if (infRet == 0)
                        {
                            infRet = 9;
                            messageRow = 0;
                            messageIndex = 7;
                        }
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Undeploy Registry={0},{1}", ret, infRet));
                }

                if (IS_Directory == true)
                {
                    ret = UndeployDirectory();
                    if (ret != 0)
                    {
                        if (infRet == 0)
                        {
                            infRet = 10;
                            messageRow = 0;
                            messageIndex = 8;
                        }
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Undeploy Directory={0},{1}", ret, infRet));
                }

                if (IS_ProgFunc == true)
                {
                    ret = UnsetProgAndFunc();
                    if (ret != 0)
                    {
                        if (infRet == 0)
                        {
                            infRet = 11;
                            messageRow = 0;
                            messageIndex = 9;
                        }
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Unset Prog And Func={0},{1}", ret, infRet));
                }

                // Runs on every uninstall, with no flag guarding it.
                ret = UndeployUserDataMigrationTool();
                if (ret != 0)
                {
                    if (infRet == 0)
                    {
                        infRet = 12;
                        messageRow = 0;
                        messageIndex = 10;
                    }
                }
                App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Undeploy Userdata Migration Tool={0},{1}", ret, infRet));

                // True only when called from PassageDriveUninstall; the cleanup of a half-finished
                // install skips per-user data.
                if (_uninstaller)
                {
                    ret = RemovePassageDriveUserInfo(users);
                    if (ret != 0)
                    {
                        if (infRet == 0)
                        {
                            infRet = 13;
                            messageRow = 0;
                            messageIndex = 11;
                        }
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Remove Passage Drive User Info={0},{1}", ret, infRet));
                }

                // The old product folder is removed only after a clean run; if DeleteDirectory
                // reports an error, the folder is queued for deletion at the next restart instead.
                if (infRet == 0)
                {
                    ret = PassageDriveSetup.DeleteDirectory(PathProgramFiles + @"\" + TextDefine.PassageDriveOldDirPath);
                    if (ret != 0)
                    {
                        ret = PendingDeleteDirectory(PathProgramFiles + @"\" + TextDefine.PassageDriveOldDirPath);
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Remove PassageDrive.Old Directory={0},{1}", ret, infRet));
                }

                if (infRet == 0)
                {
                    App.logger.WriteLog(App.LogLevels.Debug, "  Uninstall Completed");
                }
                else
                {
                    // The message comes from the indices set by the first failure; for code 9 this
                    // is row 0, index 7.
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  {0} : Return code({1})", TextDefine.UninstallErrorMessages[messageRow, messageIndex], infRet));
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                // An exception escaping a step returns 10000 and skips the remaining steps and the
                // final message.
                infRet = 10000;
            }

            return infRet;
        }

        /// <summary>
        /// Queues a folder tree for deletion at the next restart, using MoveFileEx with a null
        /// target and the delay-until-reboot flag. Subfolders are handled first, then this folder's
        /// files, then the folder itself, so each folder is queued after everything inside it and
        /// is empty when its turn comes. Returns 1000 if listing throws; MoveFileEx results are not
        /// checked, and a missing folder returns 0.
        /// </summary>
        private static int PendingDeleteDirectory(string directoryPath)
        {
            int iRet = 0;
            if (System.IO.Directory.Exists(directoryPath))
            {
                try
                {
                    // Delete directory
                    foreach (string dir in System.IO.Directory.GetDirectories(directoryPath, "*", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        PendingDeleteDirectory(dir);
                    }

                    // Delete file
                    foreach (string file in System.IO.Directory.GetFiles(directoryPath, "*", System.IO.SearchOption.TopDirectoryOnly))
                    {
                       Win32Api.MoveFileEx(file, null, Win32Api.MoveFileFlags.DelayUntilReboot);
                    }

                    //delete itself
                    Win32Api.MoveFileEx(directoryPath, null, Win32Api.MoveFileFlags.DelayUntilReboot);
                }
                catch
                {
                    iRet = 1000;
                }
            }

            return iRet;
        }

        /// <summary>
        /// Runs the bundled runtime redistributable from the extracted media, hidden, and waits for
        /// it. The result is its exit code, or 10000 if it could not be started or waited on.
        /// </summary>
        private int InstallVSVCR()
        {
            int iRet = 0;
            try
            {
                // With BitDir "x64", this is VC_redist.x64.exe inside the media's ProgramFiles
                // product folder, under its x64 subfolder.
                string unpackPathPFC = PathTemp + @"\" + TextDefine.MediaFolderName + @"\ProgramFiles\" + TextDefine.PassageDriveDirPath + @"\" + BitDir + @"\VC_redist." + BitDir + ".exe";
                var oProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = unpackPathPFC,
                    Arguments = TextDefine.ArgumentsProcessInfoPath,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                oProcess.WaitForExit();
                iRet = oProcess.ExitCode;
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                iRet = 10000;
            }
            return iRet;
        }

        /// <summary>
        /// Looks for leftovers of an earlier install: a setup key without InstallDir or InstallDate
        /// means a previous run got past CreateInstallStartInfo but never finished
        /// CreateCompleteStartInfo. In that case every flag is set, _PassageDriveUninstall runs
        /// without per-user cleanup, and the flags are cleared again. A complete earlier install,
        /// with both values present, or no key at all leaves everything as it is; errors are only
        /// logged.
        /// </summary>
        private void DeletePreviousInstallationInfo()
        {
            RegistryKey key = null;

            try
            {
                key = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineSetupPath, false);
                if (key != null)
                {
                    // The "" defaults make a missing value read as an empty string, so it counts
                    // as an unfinished install.
                    string sDir = key.GetValue(TextDefine.InstallDirName, "").ToString();
                    string sTime = key.GetValue(TextDefine.InstallDate, "").ToString();
                    // Closed before the uninstall runs, since that opens and deletes registry keys
                    // itself.
                    key.Close();
                    key = null;
                    if (sDir.Length <= 0 || sTime.Length <= 0)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, "    DeleteInstallationInfo="+ sDir.Length.ToString()+","+ sTime.Length.ToString());
                        SetAllInstallStatus(true);
                        _PassageDriveUninstall();

                        SetAllInstallStatus(false);
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
            if (key != null)
            {
                key.Close();
                key = null;
            }
        }

        /// <summary>
        /// Creates the setup key and writes only InstallDir; returns 1 if the key cannot be created
        /// and 10000 on an exception. This partial key is what marks a run in progress for
        /// DeletePreviousInstallationInfo.
        /// </summary>
        private int CreateInstallStartInfo()
        {
            int ret = 0;

            RegistryKey subkey = null;
            try
            {
                subkey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineSetupPath, true);
                if (subkey != null)
                {
                    subkey.SetValue(TextDefine.InstallDirName, PathInstallDir);

                    subkey.Close();
                    subkey = null;
                }
                else
                {
                    ret = 1;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }
            if (subkey != null)
            {
                subkey.Close();
                subkey = null;
            }

            return ret;
        }

        /// <summary>
        /// Final install step, writing install details to three machine keys: the product key, the
        /// file server key and the setup key. Codes are 1 or 2 for the first key, 3 or 4 for the
        /// file server key, 5 or 6 for the setup key and 10000 for the outer catch. The setup key,
        /// with InstallDate, is written only if both earlier blocks succeeded, so any failure
        /// leaves the install marked unfinished.
        /// </summary>
        private int CreateCompleteStartInfo()
        {
            int ret = 0;

            RegistryKey subkey = null;

            try
            {
                // SID of the account running the setup, or null if there is none; a null value
                // makes SetValue throw, which gives code 1 in this block.
                string m_strSid = WindowsIdentity.GetCurrent()?.User?.Value;
                string m_strDomain = Environment.UserDomainName;
                string m_strUsername = Environment.UserName;

                // Passage Drive information
                try
                {
                    subkey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDrivePath, true);
                    if (subkey != null)
                    {
                        subkey.SetValue(TextDefine.InstallUserSid, m_strSid);
                        subkey.SetValue(TextDefine.InstallUserDomainName, m_strDomain);
                        subkey.SetValue(TextDefine.InstallUserName, m_strUsername);
                        subkey.SetValue(TextDefine.Version, TextDefine.ModuleVersion);
                        subkey.SetValue(TextDefine.InstallDirName, PathInstallDir);

                        subkey.SetValue(TextDefine.CorpId, App.Params.CorpId);
                        subkey.SetValue(TextDefine.ProductId, ProductId);
                        subkey.SetValue(TextDefine.ProductName, ProductName);
                        // The enum is not an int, so SetValue stores its member name as a string
                        // value.
                        if(Lang == App.Language.Japanese)
                        {
                            subkey.SetValue("Language", App.Language.Japanese);
                        }
                        else if (Lang == App.Language.Chinese)
                        {
                            subkey.SetValue("Language", App.Language.Chinese);
                        }
                        else
                        {
                            subkey.SetValue("Language", App.Language.English);
                        }

                        subkey.Close();
                        subkey = null;
                    }
                    else
                    {
                        ret = 2;
                    }
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    ret = 1;
                }
                if (subkey != null)
                {
                    subkey.Close();
                    subkey = null;
                }

                // Windows File Server information
                try
                {
                    // Runs even if the block above failed; its own failure overwrites ret with 3
                    // or 4.
                    subkey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineWindowsFileServerPath, true);
                    if (subkey != null)
                    {
                        subkey.SetValue(TextDefine.ServerName, App.Params.ServerName);
                        subkey.SetValue(TextDefine.ShareName, App.Params.ShareName);
                        subkey.SetValue(TextDefine.GroupName, App.Params.GroupName);

                        subkey.Close();
                        subkey = null;
                    }
                    else
                    {
                        ret = 3;
                    }

                }
                catch
                {
                    // Unlike the other catches, this one does not log the exception.
                    ret = 4;
                }
                // Only a fully successful pair of earlier blocks reaches the setup key.
                if (ret == 0)
                {
                    // Setup information
                    try
                    {
                        subkey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineSetupPath, true);
                        if (subkey != null)
                        {
                            // Silent is an int and is stored as a DWORD; the other values are
                            // strings.
                            subkey.SetValue(TextDefine.Silent, App.Params.Silent);

                            subkey.SetValue(TextDefine.CorpId, App.Params.CorpId);
                            subkey.SetValue(TextDefine.ServerName, App.Params.ServerName);
                            subkey.SetValue(TextDefine.ShareName, App.Params.ShareName);
                            subkey.SetValue(TextDefine.GroupName, App.Params.GroupName);
                            subkey.SetValue(TextDefine.InstallDate, InstallDate);
                            subkey.SetValue(TextDefine.InstallUserSid, m_strSid);
                            subkey.SetValue(TextDefine.InstallUserDomainName, m_strDomain);
                            subkey.SetValue(TextDefine.InstallUserName, m_strUsername);
                            if (Lang == App.Language.Japanese)
                            {
                                subkey.SetValue("Language", App.Language.Japanese);
                            }
                            else if (Lang == App.Language.Chinese)
                            {
                                subkey.SetValue("Language", App.Language.Chinese);
                            }
                            else
                            {
                                subkey.SetValue("Language", App.Language.English);
                            }

                            subkey.Close();
                            subkey = null;
                        }
                        else
                        {
                            ret = 6;
                        }
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        ret = 5;
                    }
                    if (subkey != null)
                    {
                        subkey.Close();
                        subkey = null;
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// IS_Temporary is set before the attempt so that even a failure leads to the folder being
        /// removed. Returns 1 whenever the folder is missing afterwards, which also replaces a
        /// 10000 set by the catch.
        /// </summary>
        private int CreateTemporaryDir()
        {
            int ret = 0;
            IS_Temporary = true;

            try
            {
                if (Directory.Exists(PathTemp) == false)
                {
                    Directory.CreateDirectory(PathTemp);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }
            if (!Directory.Exists(PathTemp)) ret = 1;

            return ret;
        }

        /// <summary>
        /// Writes the assembly's embedded media resource to a zip in PathTemp and extracts it
        /// there. Codes: 1 old media could not be deleted, 2 temp folder missing, 3 null writer, 4
        /// resource not found, 10000 exception.
        /// </summary>
        private int ExpandMediaImage()
        {
            int ret = 0;
            IS_PDImage = true;

            try
            {
                // The old zip and folder go first because the two-argument ExtractToDirectory
                // throws when a file it would write already exists.
                if (DeleteMediaImage() != 0)
                {
                    ret = 1;
                }

                if (ret == 0)
                {
                    // Create Temporary Directory
                    if (Directory.Exists(PathTemp) == false)
                    {
                        Directory.CreateDirectory(PathTemp);
                    }
                    if (!Directory.Exists(PathTemp))
                    {
                        ret = 2;
                    }
                }

                if (ret == 0)
                {
                    Assembly m_assembly = Assembly.GetExecutingAssembly();
                    {
                        // FileMode.Create overwrites any zip left behind.
                        BinaryWriter Writer = new BinaryWriter(new FileStream(PathTemp + @"\" + TextDefine.MediaZipFileName, FileMode.Create));
                        if (Writer != null)
                        {
                            Stream imagestream = m_assembly.GetManifestResourceStream(TextDefine.MediaResourceName);
                            if (imagestream != null)
                            {
                                // Copied in 1024-byte reads (the buffer has one spare byte); the
                                // loop stops once a read returns fewer than 1024 bytes, and the
                                // break covers a zero-byte read. A 2500-byte resource is read as
                                // 1024, 1024 and 452, and the third read ends the loop.
                                int intCount = 1024;
                                byte[] buffer = new byte[1025];

                                while (intCount >= 1024)
                                {
                                    intCount = imagestream.Read(buffer, 0, 1024);
                                    if (intCount <= 0) break;

                                    Writer.Write(buffer, 0, intCount);
                                }
                                imagestream.Close();
                            }
                            else
                            {
                                ret = 4;
                            }

                            Writer.Close();
                        }
                        else
                        {
                            ret = 3;
                        }
                    }
                }

                if (ret == 0)
                {
                    // Extracts into PathTemp itself; the later steps read from PathTemp plus
                    // MediaFolderName, so that folder comes from the archive's contents.
                    System.IO.Compression.ZipFile.ExtractToDirectory(PathTemp + @"\" + TextDefine.MediaZipFileName, PathTemp);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// Copies the media's ProgramFiles tree into PathInstallDir and its ProgramData tree into
        /// ProgramData, copies the bitness-specific psgdfltu.dll to the install root and removes
        /// the other bitness folder. It also copies settings.ini from the application folder when
        /// the file's version matches this assembly's file version. Returns 1 when an existing
        /// target can't be deleted or a copy records failures, and 10000 on an exception.
        /// </summary>
        private int DeployDirectory()
        {
            int ret = 0;
            IS_Directory = true;

            try
            {
                string pfSrc = PathTemp + @"\" + TextDefine.MediaFolderName + @"\ProgramFiles\" + TextDefine.PassageDriveDirPath;
                string pfDest = PathInstallDir;
                // A missing media source skips this copy without reporting an error.
                if (Directory.Exists(pfSrc))
                {
                    if (Directory.Exists(pfDest))
                    {
                        // delete folder; one that stays fails the deployment (not queued for
                        // deletion at the next restart, which would take the new files with it)
                        if (Utilities.DeleteDirectory(pfDest, RetryDelete, RetryDeleteWait) != 0)
                        {
                            ret = 1;
                        }
                    }
                    if (ret == 0)
                    {
                        ret = PassageDriveSetup.CopyDirectory(pfSrc, pfDest);
                    }
                }

                // copy the x64 or x86 psgdfltu.dll to the install root
                string unpackPathPFC = PathInstallDir + @"\" + BitDir + @"\psgdfltu.dll";
                // Runs even if ret is already nonzero; File.Copy without overwrite throws if the
                // root dll already exists, which ends the step with 10000.
                string destPathPFC = PathInstallDir + @"\psgdfltu.dll";
                File.Copy(unpackPathPFC, destPathPFC);
                
                // delete the folder of the other bitness
                string dllDir = PathInstallDir + @"\";
                // BitNum 86 keeps the x86 files and removes the x64 folder, and the other way
                // round; DeleteDirectory's result is ignored.
                if(BitNum == 86)
                {
                    dllDir += "x64";
                }
                else
                {
                    dllDir += "x86";
                }
                DeleteDirectory(dllDir);


                // Same pattern for the ProgramData tree, which receives settings.ini below.
                string pdSrc = PathTemp + @"\" + TextDefine.MediaFolderName + @"\ProgramData\" + TextDefine.PassageDriveDirPath;
                string pdDest = PathProgramData + @"\" + TextDefine.PassageDriveDirPath;
                if (Directory.Exists(pdSrc))
                {
                    if (Directory.Exists(pdDest))
                    {
                        // delete folder (as above, one that stays fails the deployment)
                        if (Utilities.DeleteDirectory(pdDest, RetryDelete, RetryDeleteWait) != 0)
                        {
                            ret = 1;
                        }
                    }
                    if (ret == 0)
                    {
                        ret = PassageDriveSetup.CopyDirectory(pdSrc, pdDest);
                    }
                }

                if (ret == 0)
                {
                    // A settings.ini beside the setup program replaces the deployed one only on an
                    // exact version match.
                    string strIniFile = App.ApplicationPath + @"\settings.ini";
                    if (File.Exists(strIniFile))
                    {
                        Version verIni = new Version(0, 0, 0, 0);
                        StreamReader sr = null;
                        try
                        {
                            sr = new StreamReader(strIniFile);
                            string strLine = "";
                            bool bIniVersion = false;
                            // Scans for a "Modules=a.b.c.d" line once a "[Version]" line has been
                            // seen; the section flag is never cleared, so a Modules key in any
                            // later section also matches. The key name is compared
                            // case-sensitively, and empty lines are skipped.
                            while (!sr.EndOfStream)
                            {
                                strLine = sr.ReadLine();
                                if (strLine.Length == 0)
                                {
                                    continue;
                                }
                                if (string.Compare(strLine.Trim(), "[Version]", true) == 0)
                                {
                                    bIniVersion = true;
                                }
                                if (bIniVersion == true)
                                {
                                    string[] arrLine = strLine.Split('=');
                                    if (string.Compare(arrLine[0].Trim(), "Modules") == 0)
                                    {
                                        string[] arrVer = arrLine[1].Trim().Split('.');
                                        verIni = new Version(Convert.ToInt32(arrVer[0]), Convert.ToInt32(arrVer[1]), Convert.ToInt32(arrVer[2]), Convert.ToInt32(arrVer[3]));
                                        break;
                                    }
                                }
                            }
                        }
                        catch { }
                        if (sr != null)
                        {
                            sr.Close();
                        }

                        string[] arrProduct = ((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute))).Version.Split('.');
                        Version verProduct = new Version(Convert.ToInt32(arrProduct[0]), Convert.ToInt32(arrProduct[1]), Convert.ToInt32(arrProduct[2]), Convert.ToInt32(arrProduct[3]));
                        if (verProduct.CompareTo(verIni) == 0)
                        {
                            // Overwrites the settings.ini just deployed to ProgramData.
                            File.Copy(strIniFile, PathProgramData + @"\" + TextDefine.PassageDriveDirPath + @"\settings.ini", true);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// Writes four machine keys in order, each only if the previous one succeeded: a component
        /// entry whose StubPath points at psgdinit.exe, a value pointing at psgdplate.exe, and
        /// empty product and setup keys. Each key has a pair of codes (1/2, 3/4, 5/6, 7/8), odd for
        /// an exception and even for a null key, plus 10000.
        /// </summary>
        private int DeployRegistry()
        {
            int ret = 0;
            RegistryKey subkey = null;
            IS_Registry = true;

            try
            {
                try
                {
                    subkey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineComponentsInstalledPath, true);
                    if (subkey != null)
                    {
                        // The quotes keep an install path containing spaces together as one
                        // command.
                        string strPath = "\"" + PathInstallDir + @"\psgdinit.exe" + "\"";
                        subkey.SetValue("StubPath", strPath);
                        // A null name sets the key's default value.
                        subkey.SetValue(null, "Passage Drive");
                        subkey.Close();
                        subkey = null;
                    }
                    else
                    {
                        ret = 2;
                    }
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    ret = 1;
                }
                if (subkey != null)
                {
                    subkey.Close();
                    subkey = null;
                }

                if (ret == 0)
                {
                    try
                    {
                        // The value written here uses PassageDriveTitle as its name and the quoted
                        // psgdplate.exe path as its data.
                        subkey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineCurrentVersionRunPath, true);
                        if (subkey != null)
                        {
                            string strPath = "\"" + PathInstallDir + @"\psgdplate.exe" + "\"";
                            subkey.SetValue(TextDefine.PassageDriveTitle, strPath);
                            subkey.Close();
                            subkey = null;
                        }
                        else
                        {
                            ret = 4;
                        }
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        ret = 3;
                    }
                    if (subkey != null)
                    {
                        subkey.Close();
                        subkey = null;
                    }
                }
                if (ret == 0)
                {
                    try
                    {
                        // These keys are only created here so that they exist; their values are
                        // written later by CreateCompleteStartInfo.
                        subkey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDrivePath, true);
                        if (subkey != null)
                        {
                            subkey.Close();
                            subkey = null;
                        }
                        else
                        {
                            ret = 6;
                        }
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        ret = 5;
                    }
                    if (subkey != null)
                    {
                        subkey.Close();
                        subkey = null;
                    }
                }
                if (ret == 0)
                {
                    try
                    {
                        subkey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineSetupPath, true);
                        if (subkey != null)
                        {
                            subkey.Close();
                            subkey = null;
                        }
                        else
                        {
                            ret = 8;
                        }
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        ret = 7;
                    }
                    if (subkey != null)
                    {
                        subkey.Close();
                        subkey = null;
                    }
                }

            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// Installs psgdsvc.exe as a service through ManagedInstallerClass.InstallHelper unless a
        /// service with that name already exists, then puts it in a load-order group. That means a
        /// Group value on its service key and an entry in the GroupOrder List placed right after
        /// "Event Log". Returns 1 if the exe is missing and 10000 on an exception, including an
        /// InstallHelper failure; the two group writes only log their own errors.
        /// </summary>
        private int RegistrationService()
        {
            int ret = 0;
            IS_Service = true;

            try
            {
                string strPath = PathInstallDir + @"\psgdsvc.exe";

                if (File.Exists(strPath) == false)
                {
                    ret = 1;
                }

                if ((ret == 0) && (IsServiceExists(TextDefine.PassageDriveServiceName) == false))
                {
                    // Without a system temp folder, the log switch is passed with an empty value.
                    string[] args = new string[] { strPath, "/LogFile=" };
                    string windowsTempPath = System.Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentSystemRootTempPath);
                    try
                    {
                        if (System.IO.Directory.Exists(windowsTempPath))
                        {
                            // The log path is quoted in case the Windows temp path contains
                            // spaces.
                            args = new string[] { strPath, "/LogFile=\"" + windowsTempPath + "\\psgdsvc.InstallLog\""};
                        }
                    }
                    catch { }

                    // A failure here throws into the outer catch, giving 10000 and skipping the
                    // group settings.
                    ManagedInstallerClass.InstallHelper(args);
                }
                if (ret == 0)
                {
                    try
                    {
                        using (RegistryKey subkey2 = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineServicePath, true))
                        {
                            if (subkey2 != null)
                            {
                                subkey2.SetValue(TextDefine.Group, TextDefine.PassageDrive, RegistryValueKind.String);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    }
                    try
                    {
                        using (RegistryKey subkey2 = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineServiceGroupOrderPath, true))
                        {
                            if (subkey2 != null)
                            {
                                // Example: List {"A", "Event Log", "B"} becomes {"A", "Event Log",
                                // group, "B"}, with "Event Log" matched case-insensitively;
                                // without an "Event Log" entry the group is not added.
                                string[] strValues = (string[])subkey2.GetValue("List", null);
                                List<string> list = new List<string>();
                                if (strValues != null)
                                {
                                    foreach (string str in strValues)
                                    {
                                        list.Add(str);
                                        if (string.Compare(str, "Event Log", true) == 0)
                                        {
                                            list.Add(TextDefine.PassageDrive);
                                        }
                                    }
                                }
                                strValues = list.ToArray();
                                subkey2.SetValue("List", strValues, RegistryValueKind.MultiString);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// Opens the filter driver's service key and creates its Parameters subkey when that subkey
        /// is missing. Returns 1 if the service key is absent, 2 if creation returned null, and
        /// 10000 or 10001 for exceptions in the lookup or creation step; an existing Parameters key
        /// returns 0 and changes nothing.
        /// </summary>
        private static int CreateDriverKey()
        {
            int ret = 0;

            bool bFound = false;
            RegistryKey subkey = null;
            try
            {
                subkey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineServiceFilterPath, false);
                if (subkey != null)
                {
                    foreach (string strKey in subkey.GetSubKeyNames())
                    {
                        if (string.Compare(strKey, "Parameters", true) == 0)
                        {
                            bFound = true;
                            break;
                        }
                    }

                    subkey.Close();
                    subkey = null;
                }
                else
                {
                    ret = 1;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }
            if (ret == 0)
            {
                try
                {
                    if (bFound == false)
                    {
                        // Driver parameters
                        subkey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineServiceFilterParametersPath, true);
                        if (subkey != null)
                        {
                            subkey.Close();
                            subkey = null;
                        }
                        else
                        {
                            ret = 2;
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    ret = 10001;
                }
            }
            if (subkey != null)
            {
                subkey.Close();
            }

            return ret;
        }

        /// <summary>
        /// Sets DisableAutomaticRestartSignOn to 1, stored as a DWORD since the value is an int,
        /// under the machine policy key. The key is opened, not created, so a missing key returns
        /// 1, and an exception returns 10000. IS_AutoSignon is set first so that the uninstall also
        /// visits this step.
        /// </summary>
        private int SetAutoSignon()
        {
            int ret = 0;

            RegistryKey subkey = null;
            IS_AutoSignon = true;

            try
            {
                subkey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachinePoliciesSystemPath, true);
                if (subkey != null)
                {
                    subkey.SetValue("DisableAutomaticRestartSignOn", 1);
                }
                else
                {
                    ret = 1;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }
            if (subkey != null)
            {
                subkey.Close();
            }

            return ret;
        }

        /// <summary>
        /// Registers the product in the installed-programs list under its uninstall key: name,
        /// version, size, date, publisher, an info link, no modify or repair, and uninstall.exe in
        /// the install folder as both uninstall command and icon. Returns 1 if the key cannot be
        /// created and 10000 on an exception.
        /// </summary>
        private int SetProgAndFunc()
        {
            int ret = 0;

            RegistryKey subkey = null;
            IS_ProgFunc = true;

            try
            {
                subkey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDriveUninstallPath, true);
                if (subkey != null)
                {
                    subkey.SetValue(TextDefine.DisplayName, TextDefine.PassageDriveTitle);
                    subkey.SetValue(TextDefine.DisplayVersion, TextDefine.ProductVersion);
                    // Int values such as this size and the two flags are stored as DWORDs.
                    subkey.SetValue(TextDefine.EstimatedSize, 1024);
                    subkey.SetValue(TextDefine.InstallDate, InstallDate);
                    subkey.SetValue(TextDefine.NoModify, 1);
                    subkey.SetValue(TextDefine.NoRepair, 1);
                    subkey.SetValue(TextDefine.Publisherkey, TextDefine.Publishervalue);
                    subkey.SetValue(TextDefine.UrlInfoAbout, "https://www.vendor.example/");
                    
                    string uninstallString = PathInstallDir + @"\uninstall.exe";
                    subkey.SetValue(TextDefine.UninstallString, uninstallString);
                    subkey.SetValue(TextDefine.DisplayIcon, uninstallString);
                }
                else
                {
                    ret = 1;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }
            if (subkey != null)
            {
                subkey.Close();
            }

            return ret;
        }

        #region Delete

        /// <summary>
        /// Removes the media zip and the extracted folder from PathTemp. Returns 1 if the zip
        /// stays, otherwise 2 if the folder deletion reports an error, and 10000 on an exception.
        /// Missing items count as success, which lets ExpandMediaImage call it before extracting.
        /// </summary>
        public int DeleteMediaImage()
        {
            int ret = 0;
            try
            {
                // Delete zip file
                if (DeleteFile(PathTemp + @"\" + TextDefine.MediaZipFileName) != 0)
                {
                    ret = 1;
                }
                // The ret == 0 test keeps the zip's code when both deletions fail; the folder
                // deletion is attempted either way.
                if ((DeleteDirectory(PathTemp + @"\" + TextDefine.MediaFolderName) != 0) && (ret == 0))
                {
                    ret = 2;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }
        /// <summary>
        /// Deletes the whole temp folder; a folder that won't go is queued for deletion at restart
        /// by DeleteDirectory, which still counts as success.
        /// </summary>
        public int DeleteTemporaryDir()
        {
            int ret = 0;
            try
            {
                if (DeleteDirectory(PathTemp) != 0)
                {
                    ret = 1;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }

        #endregion

        #region Undeploy

        /// <summary>
        /// Deletes, with everything inside it, the folder formed from
        /// TextDefine.ExpandEnvironmentPassageDrivePath plus App.shortName. A failed delete is only
        /// logged, so this returns 0 unless the path expansion or the existence check throws.
        /// </summary>
        private int UndeployUserDataMigrationTool()
        {
            int ret = 0;

            try
            {
                string folder = System.Environment.ExpandEnvironmentVariables(TextDefine.ExpandEnvironmentPassageDrivePath + @"\" + App.shortName);
                if (Directory.Exists(folder))
                {
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        private int UnsetAutoSignon()
        {
            int ret = 0;

            return ret;
        }

        /// <summary>
        /// Removes the component key, the Run value and the product's machine key tree. The three
        /// deletions are tried independently: the first two keep the earliest code (1, then 2),
        /// while a failure deleting the tree sets 3 even over an earlier code. The false arguments
        /// make missing keys and values count as success.
        /// </summary>
        private int UndeployRegistry()
        {
            int ret = 0;
            RegistryKey subkey = null;

            try
            {
                try
                {
                    Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Microsoft\Active Setup\Installed Components\{PassageDrive}", false);
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    ret = 1;
                }

                try
                {
                    subkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                    if (subkey != null)
                    {
                        subkey.DeleteValue("Flex Work Place Passage Drive", false);
                        subkey.Close();
                        subkey = null;
                    }
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    if (ret == 0)
                    {
                        ret = 2;
                    }
                }
                if (subkey != null)
                {
                    subkey.Close();
                    subkey = null;
                }

                try
                {
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive", false);
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    ret = 3;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// Returns the names of the subkeys of HKEY_USERS, that is, of the hives currently loaded.
        /// </summary>
        private List<string> GetUserList()
        {
            List<string> arrUser = new List<string>();

            using (RegistryKey subkey = Registry.Users)
            {
                if (subkey != null)
                {
                    foreach (string strKey in subkey.GetSubKeyNames())
                    {
                        arrUser.Add(strKey);
                    }
                }
            }

            return arrUser;
        }

        /// <summary>
        /// Deletes the bitness folder, Log and VDisk, then the install root and the ProgramData
        /// folder. DeleteDirectory queues anything it cannot remove for deletion at restart and the
        /// results are ignored, so this returns 0 unless an exception escapes.
        /// </summary>
        private int UndeployDirectory()
        {
            int ret = 0;

            try
            {
                string pfRoot = PathInstallDir ?? "";
                string pfLog = PathInstallDir + @"\Log";
                string pfVDisk = PathInstallDir + @"\VDisk";
                string pdDest = PathProgramData + @"\" + TextDefine.PassageDriveDirPath;

                //delete x64 (x86) folder
                DeleteDirectory(PathInstallDir + @"\" + BitDir);

                // delete "Log", "VDisk"
                DeleteDirectory(pfLog);
                DeleteDirectory(pfVDisk);

                // delete install folder
                DeleteDirectory(pfRoot);
                DeleteDirectory(pdDest);

            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// Stops the product service and then its filter, each only if IsServiceExists finds it and
        /// it is not already stopped. Each stop is polled every 100 ms up to 600 times, about 60
        /// seconds, and a service still running after that is left as it is and only logged. The
        /// fixed AfterSvcStopWait pause follows even when nothing was stopped, and errors never
        /// leave the method.
        /// </summary>
        private void StopServices()
        {
            try
            {
                #region Service
                if (IsServiceExists(TextDefine.PassageDriveServiceName))
                {
                    try
                    {
                        using (ServiceController service = new ServiceController(TextDefine.PassageDriveServiceName))
                        {
                            int i = 0;
                            if (service.Status != ServiceControllerStatus.Stopped)
                            {
                                service.Stop();
                                // Refresh is needed because ServiceController keeps its cached
                                // Status until refreshed.
                                while (service.Status != ServiceControllerStatus.Stopped)
                                {
                                    if (i == 600)
                                    {
                                        break;
                                    }

                                    service.Refresh();
                                    System.Threading.Thread.Sleep(100);
                                    ++i;
                                }
                                App.logger.WriteLog(App.LogLevels.Debug, string.Format("  psgdsvc Status:{0}", service.Status));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    }
                }
                #endregion

                #region Filter Driver
                if (IsServiceExists(TextDefine.PassageDriveServiceFilter))
                {
                    try
                    {
                        using (ServiceController service2 = new ServiceController(TextDefine.PassageDriveServiceFilter))
                        {
                            int i = 0;
                            if (service2.Status != ServiceControllerStatus.Stopped)
                            {
                                service2.Stop();
                                while (service2.Status != ServiceControllerStatus.Stopped)
                                {
                                    if (i == 600)
                                    {
                                        break;
                                    }

                                    service2.Refresh();
                                    System.Threading.Thread.Sleep(100);
                                    ++i;
                                }
                                App.logger.WriteLog(App.LogLevels.Debug, string.Format("  psgdflt Status:{0}", service2.Status));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    }
                }
                #endregion

               
                System.Threading.Thread.Sleep(AfterSvcStopWait);
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
        }

        /// <summary>
        /// Deletes the product's uninstall key; a missing key is not an error, and any exception
        /// returns 10000. It also sets IS_ProgFunc to true.
        /// </summary>
        private int UnsetProgAndFunc()
        {
            int ret = 0;

            IS_ProgFunc = true;
            try
            {
                Registry.LocalMachine.DeleteSubKey(TextDefine.LocalMachinePassageDriveUninstallPath, false);
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// Per-user cleanup for every account in _users. A hive not already open under HKEY_USERS
        /// is loaded from the user's NTUSER.DAT through the program named by
        /// TextDefine.ExpandEnvironmentFilePath and unloaded again at the end; users whose hive
        /// still can't be opened are skipped. For each user it removes product values and keys and
        /// restores shell folder and cloud-client folder settings, then clears machine-wide policy
        /// values once after the loop. Single failures are logged and skipped; only an exception
        /// outside them returns 10000.
        /// </summary>
        private int RemovePassageDriveUserInfo(Users _users)
        {
            int ret = 0;
            try
            {
                if (_users.Count > 0)
                {
                    foreach (IUserInfo user in _users)
                    {
                        bool load = false;
                        bool loadedHive = false;
                        RegistryKey subkey = null;
                        try
                        {
                            subkey = Registry.Users.OpenSubKey(user.Sid ?? "", false);
                            if (subkey != null)
                            {
                                load = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }
                        if (subkey != null)
                        {
                            subkey.Close();
                            subkey = null;
                        }

                        if (load == false)
                        {
                            try
                            {
                                ProcessStartInfo oProcessInfo = new ProcessStartInfo();
                                oProcessInfo.FileName = Environment.ExpandEnvironmentVariables(TextDefine.ExpandEnvironmentFilePath);
                                // Arguments take the form LOAD HKU\sid "profile\NTUSER.DAT",
                                // mounting the hive under the SID so the same key paths work as
                                // for a logged-on user.
                                oProcessInfo.Arguments = "LOAD HKU\\" + user.Sid + " \"" + user.UserProfileDir.Path + "\\NTUSER.DAT\"";
                                oProcessInfo.UseShellExecute = false;
                                oProcessInfo.CreateNoWindow = true;
                                Process oProcess = Process.Start(oProcessInfo);
                                oProcess.WaitForExit();
                            }
                            catch (Exception ex)
                            {
                                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                            }
                            // Checked again after the load attempt; the load program's exit code
                            // is not read, so this open is the only success test.
                            load = false;
                            try
                            {
                                subkey = Registry.Users.OpenSubKey(user.Sid ?? "", false);
                                if (subkey != null)
                                {
                                    load = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                            }
                            if (subkey != null)
                            {
                                subkey.Close();
                                subkey = null;
                            }

                            if (load == false)
                            {
                                continue;
                            }
                            // Marks the hive for the UNLOAD at the end, so hives that were already
                            // loaded, such as a logged-on user's, are never unloaded.
                            loadedHive = true;
                        }

                        try
                        {
                            using (subkey = Registry.Users.OpenSubKey(user.Sid + @"\Environment", true))
                            {
                                if (subkey != null)
                                {
                                    // The false argument makes a missing value not an error.
                                    subkey.DeleteValue("SwitchStatus", false);
                                    subkey.DeleteValue("WorkspaceName", false);
                                    subkey.DeleteValue("WorkspaceFolderRoot", false);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }
                        try
                        {
                            Registry.Users.DeleteSubKeyTree(user.Sid + @"\Software\ZENTAVIK\Flex Work Place\PassageDrive", false);
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }

                        try
                        {
                            Registry.Users.DeleteSubKeyTree(user.Sid + @"\Software\Microsoft\Active Setup\Installed Components\{PassageDrive}", false);
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }
                        try
                        {
                            subkey = Registry.Users.OpenSubKey(user.Sid + @"\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", true);
                            if (subkey != null)
                            {
                                subkey.DeleteValue("NoDrives", false);
                                subkey.DeleteValue("NoViewOnDrive", false);
                            }
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }
                        if (subkey != null)
                        {
                            subkey.Close();
                            subkey = null;
                        }
                        try
                        {
                            subkey = Registry.Users.OpenSubKey(user.Sid + @"\Software\Policies\Microsoft\OneDrive", true);
                            if (subkey != null)
                            {
                                subkey.DeleteValue("DisablePersonalSync", false);
                            }
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }
                        if (subkey != null)
                        {
                            subkey.Close();
                            subkey = null;
                        }

                        // Loops over every member of UserShellFolder; only those with a recorded
                        // source path are reset.
                        foreach (UserShellFolder target in Enum.GetValues(typeof(UserShellFolder)))
                        {
                            KeyValuePair<UserShellFolder, MigrateUserShellFolder>? migUserShellFolder = user.MigrateUserShellFolders?.Where(pair => pair.Key == target)?.FirstOrDefault();
                            // A folder without an entry (FirstOrDefault's default pair) or without a source path is skipped.
                            if (!string.IsNullOrEmpty(migUserShellFolder?.Value?.From?.ExpandPathWithoutBackslash))
                            {
                                string RegistryKeyRead = "";
                                // Shell Folders receives the recorded source path itself, while
                                // User Shell Folders receives a path under
                                // TextDefine.UserProfilePath, plus the same path under a second
                                // value name in the cases that set RegistryKeyWrite2.
                                string RegistryKeyWrite = migUserShellFolder.Value.Value.From.ExpandPathWithoutBackslash;

                                string RegistryKeyRead2 = "";
                                string RegistryKeyWrite2 = "";
                                string PathFromParent = "";

                                DirectoryInfo From = new DirectoryInfo(migUserShellFolder.Value.Value.From.ExpandPathWithoutBackslash);
                                if (Directory.Exists(From.FullName))
                                {
                                    // Hidden and System are cleared on the source folder so that
                                    // it shows again as a normal folder.
                                    From.Attributes &= ~(FileAttributes.Hidden | FileAttributes.System);
                                }

                                // Each case sets the value names and the folder name under the
                                // profile path. For example, Music writes the source path to
                                // TextDefine.MyMusic in Shell Folders, and
                                // TextDefine.UserProfilePath + "\Music" to both TextDefine.MyMusic
                                // and the second name in User Shell Folders.
                                switch (target)
                                {
                                    case UserShellFolder.Downloads:
                                        RegistryKeyRead = "{374DE290-123F-4565-9164-39C4925E467B}";
                                        RegistryKeyRead2 = "{374DE290-123F-4565-9164-39C4925E467B}";
                                        RegistryKeyWrite2 = "{7D83EE9B-2244-4E70-B1F5-5393042AF1E4}";
                                        PathFromParent = TextDefine.UserProfilePath + @"\Downloads";
                                        break;
                                    case UserShellFolder.SavedGames:
                                        RegistryKeyRead = "{4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4}";
                                        RegistryKeyRead2 = "{4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4}";
                                        PathFromParent = TextDefine.UserProfilePath + @"\Saved Games";
                                        break;
                                    case UserShellFolder.Contacts:
                                        RegistryKeyRead = "{56784854-C6CB-462b-8169-88E350ACB882}";
                                        RegistryKeyRead2 = "{56784854-C6CB-462b-8169-88E350ACB882}";
                                        PathFromParent = TextDefine.UserProfilePath + @"\Contacts";
                                        break;
                                    case UserShellFolder.Desktop:
                                        RegistryKeyRead = TextDefine.Desktop;
                                        RegistryKeyRead2 = TextDefine.Desktop;
                                        RegistryKeyWrite2 = "{754AC886-DF64-4CBA-86B5-F7FBF4FBCEF5}";
                                        PathFromParent = TextDefine.UserProfilePath + @"\Desktop";
                                        break;
                                    case UserShellFolder.Favorites:
                                        RegistryKeyRead = TextDefine.Favorites;
                                        RegistryKeyRead2 = TextDefine.Favorites;
                                        PathFromParent = TextDefine.UserProfilePath + @"\Favorites";
                                        break;
                                    case UserShellFolder.Music:
                                        RegistryKeyRead = TextDefine.MyMusic;
                                        RegistryKeyRead2 = TextDefine.MyMusic;
                                        RegistryKeyWrite2 = "{A0C69A99-21C8-4671-8703-7934162FCF1D}";
                                        PathFromParent = TextDefine.UserProfilePath + @"\Music";
                                        break;
                                    case UserShellFolder.Pictures:
                                        RegistryKeyRead = TextDefine.MyPictures;
                                        RegistryKeyRead2 = TextDefine.MyPictures;
                                        RegistryKeyWrite2 = "{0DDD015D-B06C-45D5-8C4C-F59713854639}";
                                        PathFromParent = TextDefine.UserProfilePath + @"\Pictures";
                                        break;
                                    case UserShellFolder.Videos:
                                        RegistryKeyRead = TextDefine.MyVideo;
                                        RegistryKeyRead2 = TextDefine.MyVideo;
                                        RegistryKeyWrite2 = "{35286a68-3c57-41a1-bbb1-0eae73d76c95}";
                                        PathFromParent = TextDefine.UserProfilePath + @"\Videos";
                                        break;
                                    case UserShellFolder.Documents:
                                        RegistryKeyRead = TextDefine.Personal;
                                        RegistryKeyRead2 = TextDefine.Personal;
                                        RegistryKeyWrite2 = "{F42EE2D3-909F-4907-8871-4C22FC0BF756}";
                                        PathFromParent = TextDefine.UserProfilePath + @"\Documents";
                                        break;
                                }

                                try
                                {
                                    subkey = Registry.Users.OpenSubKey(user.Sid + @"\" + TextDefine.ShellFoldersPath, true);
                                    if (subkey != null)
                                    {
                                        subkey.SetValue(RegistryKeyRead, RegistryKeyWrite);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                                }
                                if (subkey != null)
                                {
                                    subkey.Close();
                                    subkey = null;
                                }

                                try
                                {
                                    subkey = Registry.Users.OpenSubKey(user.Sid + @"\" + TextDefine.UserShellFoldersPath, true);
                                    if (subkey != null)
                                    {
                                        subkey.SetValue(RegistryKeyRead2, PathFromParent);
                                        // Cases without a second name leave RegistryKeyWrite2
                                        // empty, so only one value is written.
                                        if (RegistryKeyWrite2.Length > 0)
                                        {
                                            subkey.SetValue(RegistryKeyWrite2, PathFromParent);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                                }
                                if (subkey != null)
                                {
                                    subkey.Close();
                                    subkey = null;
                                }
                            }
                        }

                        try
                        {
                            // A missing accounts key gives a null subkey, so GetSubKeyNames
                            // throws; the outer catch logs it and the method moves on.
                            using (subkey = Registry.Users.OpenSubKey(user.Sid + @"\" + TextDefine.OneDriveAccountsPath, true))
                            {
                                string folderName = "";
                                foreach (string strAccountStr in subkey.GetSubKeyNames())
                                {
                                    try
                                    {
                                        using (RegistryKey subkey2 = subkey.OpenSubKey(strAccountStr, true))
                                        {
                                            if (subkey2 != null)
                                            {
                                                // Example: an OriginalUserFolder of "D:\Sync" is
                                                // copied into UserFolder, the two then match
                                                // case-insensitively, and OriginalUserFolder is
                                                // deleted. With no OriginalUserFolder, UserFolder is
                                                // left alone, and the delete happens only if
                                                // UserFolder is empty as well.
                                                folderName = Convert.ToString(subkey2.GetValue(TextDefine.OriginalUserFolder, ""));
                                                if (folderName.Length > 0)
                                                {
                                                    subkey2.SetValue(TextDefine.UserFolder, folderName, RegistryValueKind.String);
                                                }

                                                if (string.Compare(Convert.ToString(subkey2.GetValue(TextDefine.UserFolder, "")), folderName, true) == 0)
                                                {
                                                    subkey2.DeleteValue(TextDefine.OriginalUserFolder, false);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }
                        try
                        {
                            using (subkey = Registry.Users.OpenSubKey(user.Sid + @"\Software\Box\Box", true))
                            {
                                if (subkey != null)
                                {
                                    subkey.DeleteValue("CustomBoxLocation", false);
                                    subkey.Close();
                                    subkey = null;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }

                        // The hive loaded above is unloaded again once its keys are closed.
                        if (loadedHive)
                        {
                            // Unloads only hives that this method loaded.
                            Utilities.RunProgram(Environment.ExpandEnvironmentVariables(TextDefine.ExpandEnvironmentFilePath), "UNLOAD HKU\\" + user.Sid);
                        }
                    }
                }

                // Runs once after the user loop, even when _users is empty.
                using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive", true))
                {
                    if (subkey != null)
                    {
                        subkey.DeleteValue("KFMBlockOptIn", false);
                        subkey.DeleteValue("KFMBlockOptOut", false);
                    }
                }
                using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked", true))
                {
                    if (subkey != null)
                    {
                        subkey.DeleteValue("{9F156763-7844-4DC4-B2B1-901F640F5155}", false);
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        #endregion

        #region Tools

        /// <summary>
        /// Hashes the text's Shift-JIS bytes with MD5 and returns 32 lowercase hex digits, two per
        /// byte; any failure, such as the encoding being unavailable, returns "".
        /// </summary>
        public static string GetMD5String(string _data)
        {
            string sret = "";
            try
            {
                var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

                StringBuilder sb = new StringBuilder();
                byte[] source = System.Text.Encoding.GetEncoding("SHIFT_JIS").GetBytes(_data);
                byte[] target = md5.ComputeHash(source);
                for (int i = 0; i < target.Length; i++)
                {
                    sb.Append(target[i].ToString("x2"));
                }
                sret = sb.ToString();
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                sret = "";
            }
            return sret;
        }

        /// <summary>
        /// Clears the read-only attribute on a folder, its files and all its subfolders; a missing
        /// folder does nothing, and errors are only logged. DeleteDirectory calls it before
        /// Directory.Delete.
        /// </summary>
        public static void RemoveReadonlyAttribute(string _path)
        {
            try
            {
                DirectoryInfo theDir = new DirectoryInfo(_path);
                if (theDir.Exists)
                {
                    _RemoveReadonlyAttribute(theDir);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
        }
        /// <summary>
        /// Recursive part: the folder itself, then its files, then each subfolder. An error in a
        /// subfolder is caught inside that call, so its siblings are still processed, while an
        /// error listing this folder stops the rest of this level.
        /// </summary>
        public static void _RemoveReadonlyAttribute(DirectoryInfo _parent)
        {
            try
            {
                _parent.Attributes &= ~FileAttributes.ReadOnly;

                foreach (FileInfo fi in _parent.GetFiles())
                {
                    fi.Attributes &= ~FileAttributes.ReadOnly;
                }

                foreach (DirectoryInfo di in _parent.GetDirectories())
                {
                    _RemoveReadonlyAttribute(di);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
        }

        /// <summary>
        /// Copies _src into _dest recursively, overwriting existing files, and returns 1 if
        /// CopyDirectoryStatus is nonzero after the copy.
        /// </summary>
        public static int CopyDirectory(string _src, string _dest)
        {
            int ret = 0;

            _CopyDirectory(_src, _dest);

            if (CopyDirectoryStatus != 0)
            {
                ret = 1;
            }

            return ret;
        }

        /// <summary>
        /// Does the work for CopyDirectory and always returns 0; failures are recorded only in
        /// CopyDirectoryStatus. Subfolders go back through CopyDirectory, whose result is ignored
        /// here, so the tally tested by the top-level call decides the outcome.
        /// </summary>
        public static int _CopyDirectory(string _src, string _dest)
        {
            int ret = 0;

            try
            {
                try
                {
                    Directory.CreateDirectory(_dest);
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    // A failed creation is counted, but the copy still goes on; file copies into a
                    // missing folder then fail and add 0x01 each.
                    CopyDirectoryStatus += 0x100;
                }

                // copy file
                foreach (var file in Directory.GetFiles(_src))
                {
                    try
                    {
                        File.Copy(file, Path.Combine(_dest, Path.GetFileName(file)), true);
                    }
                    catch(Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        CopyDirectoryStatus += 0x01;
                    }
                }
                // copy child directory
                foreach (var dir in Directory.GetDirectories(_src))
                {
                    CopyDirectory(dir, Path.Combine(_dest, Path.GetFileName(dir)));
                }
            }
            catch(Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                CopyDirectoryStatus += 0x10000;
            }

            return ret;
        }

        /// <summary>
        /// Deletes a file after clearing read-only, trying up to RetryDelete times with
        /// RetryDeleteWait between failures. Returns 0 when deleted or when the file never existed,
        /// 1 if it still exists after all attempts, and 10000 on an exception outside the loop.
        /// </summary>
        public static int DeleteFile(string _file)
        {
            int ret = 0;

            try
            {
                if (File.Exists(_file))
                {
                    FileAttributes attributes = File.GetAttributes(_file);
                    attributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(_file, attributes);

                    for (int i = 0; i < RetryDelete; i++)
                    {
                        try
                        {
                            File.Delete(_file);
                            break;
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }
                        System.Threading.Thread.Sleep(RetryDeleteWait);
                    }

                    if (File.Exists(_file))
                    {
                        ret = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }
        /// <summary>
        /// Deletes a folder tree with up to RetryDelete attempts, clearing read-only first; if it
        /// still exists afterwards, the remains are queued for deletion at restart by
        /// PendingDeleteDirectory. The result is 0 in both outcomes and for a missing folder, and
        /// only an exception outside the loop gives 10000.
        /// </summary>
        public static int DeleteDirectory(string _dir)
        {
            int ret = 0;
            try
            {
                if (Directory.Exists(_dir))
                {
                    RemoveReadonlyAttribute(_dir);

                    for (int i = 0; i < RetryDelete; i++)
                    {
                        try
                        {
                            Directory.Delete(_dir, true);
                            break;
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }
                        System.Threading.Thread.Sleep(RetryDeleteWait);
                    }

                    if (Directory.Exists(_dir))
                    {
                        PendingDeleteDirectory(_dir);
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// True if a service whose name matches case-insensitively is listed by
        /// ServiceController.GetServices; an error returns false. GetServices lists services other
        /// than drivers, while IsInstalled_psgdflt uses GetDevices for drivers.
        /// </summary>
        private static bool IsServiceExists(string _service)
        {
            bool bRet = false;
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                {
                    foreach (ServiceController con in services)
                    {
                        if (string.Compare(con.ServiceName, _service, true) == 0)
                        {
                            bRet = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        #endregion

        #region Status

        /// <summary>
        /// Sets all seven step flags to one value: true before a full uninstall of a partial
        /// install, false to start an install clean.
        /// </summary>
        private void SetAllInstallStatus(bool _status)
        {
            IS_PDImage      = _status;
            IS_Temporary    = _status;
            IS_Directory    = _status;
            IS_Registry     = _status;
            IS_Service      = _status;
            IS_AutoSignon   = _status;
            IS_ProgFunc     = _status;
        }
        /// <summary>
        /// Preset for a standalone uninstall: the temp and media steps are skipped, since an
        /// install run deletes those files before it returns, and every step that leaves something
        /// behind is marked for removal.
        /// </summary>
        private void SetUninstallStatus()
        {
            IS_PDImage      = false;
            IS_Temporary    = false;
            IS_Directory    = true;
            IS_Registry     = true;
            IS_Service      = true;
            IS_AutoSignon   = true;
            IS_ProgFunc     = true;
        }

        #endregion

        #region Uninstall SELNELIX-FSetup

        /// <summary>
        /// Reports whether another component is installed, by checking through XReg for both its
        /// uninstall key and its service parameters key, and reads values from that uninstall key.
        /// </summary>
        private class InstallInfo
        {
            public static bool Installed
            {
                get { return GetInstalled(); }
            }
            public static string UninstallString
            {
                get { return GetString("UninstallString"); }
            }
            private static bool GetInstalled()
            {
                bool ret = false;

                XReg t1 = new XReg(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\fwpvdisk");
                XReg t2 = new XReg(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\fwpvdisk\Parameters");

                if (t1.IsExists && t2.IsExists)
                {
                    ret = true;
                }

                return ret;
            }
            private static string GetString(string valName)
            {
                XReg t1 = new XReg(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\fwpvdisk");

                // Passes a null default, so a missing value is expected to come back as null.
                return t1.GetString(valName, null);
            }
        }

        /// <summary>
        /// True if a driver service named psgdflt, matched case-insensitively, is listed by
        /// ServiceController.GetDevices; errors give false. Every returned controller is closed
        /// afterwards.
        /// </summary>
        private bool IsInstalled_psgdflt()
        {
            bool ret = false;

            ServiceController[] devs = null;
            try
            {
                devs = ServiceController.GetDevices();
                ret = devs.Where(sc => string.Compare(sc.ServiceName, "psgdflt", true) == 0).Count() > 0;
            }
            catch
            {
            }
            if (devs != null)
            {
                foreach (var dev in devs)
                {
                    dev.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Removes PassageDrive entries from the group list at TextDefine.ServiceGroupPath,
        /// uninstalls the service through InstallHelper with "/u" when both the exe and the service
        /// exist, then deletes psgdsvc.exe. Returns 10000 only for an exception outside the group
        /// edit whose inner exception is not an InvalidOperationException.
        /// </summary>
        private int UnregistrationService()
        {
            int ret = 0;

            string strPath = PathInstallDir + @"\psgdsvc.exe";

            try
            {
                if (ret == 0)
                {
                    try
                    {
                        using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(TextDefine.ServiceGroupPath, true))
                        {
                            if (subkey != null)
                            {
                                string[] strValues = (string[])subkey.GetValue("List", null);
                                List<string> list = new List<string>();
                                if (strValues != null)
                                {
                                    foreach (string str in strValues)
                                    {
                                        // Every matching entry is dropped, case-insensitively:
                                        // {"A", "PassageDrive", "B"} becomes {"A", "B"}.
                                        if (string.Compare(str, "PassageDrive", true) != 0)
                                        {
                                            list.Add(str);
                                        }
                                    }
                                }
                                strValues = list.ToArray();
                                subkey.SetValue("List", strValues, RegistryValueKind.MultiString);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                    }
                }
                if (File.Exists(strPath) && IsServiceExists(TextDefine.PassageDriveServiceName))
                {
                    // "/u" uninstalls the services in the given exe, with the same empty LogFile
                    // switch as the install's fallback.
                    ManagedInstallerClass.InstallHelper(new string[] { "/u", strPath, "/LogFile=" });
                }
            }
            catch (Exception ex)
            {
                // An exception whose inner exception is an InvalidOperationException leaves ret at
                // 0, and others are logged and give 10000.
                if ((ex.InnerException is InvalidOperationException) == false)
                {
                    App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                    ret = 10000;
                }
            }
            try
            {
                // Runs after the unregistration whatever its outcome; DeleteFile's result is not
                // checked.
                if (File.Exists(strPath))
                {
                    DeleteFile(strPath);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Asks each running psgdplate process to close its main window, waits up to 3 seconds and
        /// kills it if it is still running. An exception ends the loop for the remaining processes
        /// and returns 10000.
        /// </summary>
        private int StopApp()
        {
            int ret = 0;

            try
            {
                #region PlateUI
                foreach (var process in Process.GetProcessesByName("psgdplate"))
                {
                    if (process != null)
                    {
                        process.CloseMainWindow();
                        if (process.WaitForExit(3000) == false)
                        {
                            process.Kill();
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// Starts a program with no window, waits for it and returns its exit code, or 10000 if it
        /// could not be started or waited on.
        /// </summary>
        private int RunProgram(string _exe, string _args)
        {
            int ret = 0;

            try
            {
                var oProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = _exe,
                    Arguments = _args,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Normal,
                    CreateNoWindow = true,
                });
                oProcess.WaitForExit();
                ret = oProcess.ExitCode;

            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }
        /// <summary>
        /// Runs fwpfsetup.exe with an uninstall command line for this product. The exe in
        /// _pathUninstall is the default, and the folder in the InstallPath value under
        /// TextDefine.LocalMachineFWPFPath is used instead when that folder holds the exe. Returns
        /// the exe's exit code, -100 when no exe is found, or -10000 on an exception;
        /// _PassageDriveUninstall treats only negative values as failure.
        /// </summary>
        private int UninstallFWPF(string _pathUninstall)
        {
            int ret = 0;

            string fwpfSetupExe = _pathUninstall + @"\fwpfsetup.exe";

            try
            {
                string InstallPath = "InstallPath";
                string ExeName = "fwpfsetup.exe";
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineFWPFPath, false))
                {
                    if (subKey != null)
                    {
                        string tmpPath = Path.Combine(subKey.GetValue(InstallPath, "").ToString(), ExeName);
                        if (File.Exists(tmpPath))
                        {
                            fwpfSetupExe = tmpPath;
                        }
                    }
                }

                if (File.Exists(fwpfSetupExe))
                {
                    DateTime dt = DateTime.Now;
                    // Fourteen digits: the year with four, then month, day, hour, minute and
                    // second with two each, so each run writes its own log file, down to the
                    // second.
                    string strTime = $"{dt.Year:D4}{dt.Month:D2}{dt.Day:D2}{dt.Hour:D2}{dt.Minute:D2}{dt.Second:D2}";
                    string strLogFileName = "fwpfsetup_UninstallLog_" + strTime + ".txt";

                    string strLogFilePath = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentSystemRootTempPath + @"\" + strLogFileName);
                    // The log goes to the system temp folder named by
                    // TextDefine.EnvironmentSystemRootTempPath, at log level 3.
                    string strOptions = "/uninstall /id:PassageDrive /trace /LogFile:" + strLogFilePath + " /LogLevel:3";
                    ret = RunProgram(fwpfSetupExe, strOptions);

                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Uninstall status :{0}", ret));
                }
                else
                {
                    ret = -100;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ret = -10000;
            }

            return ret;
        }

        private Version ConvertToVersion(string _data)
        {
            int Major = 0;
            int Minor = 0;
            int Build = 0;
            int Revision = 0;
            try
            {
                string[] sVer = _data.Split('.');
                Major = (sVer.Length >= 1 ? Convert.ToInt32(sVer[0]) : 0);
                Minor = (sVer.Length >= 2 ? Convert.ToInt32(sVer[1]) : 0);
                Build = (sVer.Length >= 3 ? Convert.ToInt32(sVer[2]) : 0);
                Revision = (sVer.Length >= 4 ? Convert.ToInt32(sVer[3]) : 0);
            }
            catch(Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                Major = Minor = Build = Revision = 0;
            }
            return new Version(Major, Minor, Build, Revision);
        }
        private bool IsOldVersion()
        {
            if (ConvertToVersion(GetRegistryValueSZ(TextDefine.LocalMachinePassageDrivePath, "Version")).Minor > 3)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads a value from a machine key as a string; a missing key or value gives null, and a
        /// non-string value fails the cast, is logged, and also gives null.
        /// </summary>
        private string GetRegistryValueSZ(string _subkey, string _name)
        {
            string ret = null;

            RegistryKey subkey = null;
            try
            {
                subkey = Registry.LocalMachine.OpenSubKey(_subkey, false);
                if (subkey != null)
                {
                    ret = (string)subkey.GetValue(_name);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
            if (subkey != null)
            {
                subkey.Close();
                subkey = null;
            }

            return ret;
        }

        #endregion
    }
}
