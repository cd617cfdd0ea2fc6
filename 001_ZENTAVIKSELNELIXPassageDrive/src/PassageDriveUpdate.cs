/*
 * Upgrades an installed copy of the product in place. The constructor reads the install, backup
 * and temp paths and the installed version from HKLM, and sets InitStatus to say whether Update
 * may run. Update then runs a fixed chain of steps: drive-letter check, backup and temp folder
 * preparation, media expansion, moving old files into the sibling ".old" folder, copying new
 * files, refreshing scripts, driver setup, registry values, version info and settings.ini. Each
 * step runs only while rtn is still 0, and a failure sets that step's return code. MoveOldVerFiles
 * records every file it moves in a list, and RestoreOldVerFiles replays that list to roll back a
 * failed file swap. State lives in instance fields set by GetRequiredInfo, while the logger field
 * is static and replaced on every construction.
 */
using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;
using System.Collections;
using System.Diagnostics;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class PassageDriveUpdate
    {
        /// <summary>
        /// Static, so all instances share one logger; GetRequiredInfo creates it and replaces it on
        /// each construction, so it must run before anything logs through this field.
        /// </summary>
        private static PassageDriveUpdate_Logger logger;
        /// <summary>
        /// Captured once in the constructor; it names the log file, stamps the "Update Started"
        /// line and supplies both dates written by SetNewVersionInfo, so all of them agree.
        /// </summary>
        private DateTime ProcDateTime;

        /// <summary>
        /// Entry in the rollback list. Name is relative to the install folder, either a bare file
        /// name or BitDir plus file name such as "x64\psgdflt.sys", so RestoreOldVerFiles can join
        /// it to both the backup and the install root.
        /// </summary>
        private struct MovedFileInfo
        {
            public string Name;
        };

        /// <summary>
        /// Filled from the Program Files environment path; in this class it is only checked for
        /// being non-empty in GetRequiredInfo.
        /// </summary>
        private string PathProgramFiles = "";
        private string PathLog;
        private string PathTemp;
        private string PathInstallDir;
        /// <summary>
        /// Install folder plus MovedDirName by plain concatenation, so the backup is a sibling
        /// folder: an install dir of C:\Program Files\App gives C:\Program Files\App.old.
        /// </summary>
        private string PathBackupDir;
        /// <summary>
        /// Architecture subfolder holding the driver files and fwpfsetup.exe; GetRequiredInfo
        /// overwrites both defaults from the pointer size, and an empty value makes initialization
        /// fail.
        /// </summary>
        private string BitDir = "x64";
        private int BitNum = 64;

        /// <summary>
        /// Installed version read from the registry; null when missing or unparsable, which
        /// GetRequiredInfo treats as failure, and otherwise compared by CheckCondition against
        /// TextDefine.ModuleVersion.
        /// </summary>
        private Version NowVersion;
        /// <summary>
        /// When true, MoveOldVerFiles also backs up the driver files of the BitDir subfolder and
        /// does not skip psgdfltu.dll among the top-level files.
        /// </summary>
        private bool DeployPSGDFLT = true;

        const string MovedDirName = ".old";
        /// <summary>
        /// Retry count and wait passed on to the Utilities helpers that expand, delete files and
        /// delete folders.
        /// </summary>
        const int RetryDelete = 3;
        const int RetryDeleteWait = 50;

        /// <summary>
        /// GetRequiredInfo must come first because it creates the logger and every path later calls
        /// use; CheckCondition runs only when that succeeded. Any exception turns InitStatus into
        /// 10000, and Update refuses to run unless InitStatus ends as 0.
        /// </summary>
        public PassageDriveUpdate()
        {
            int ret = 0;
            try
            {
                ProcDateTime = DateTime.Now;

                ret = GetRequiredInfo();
                InitStatus = ret;
                if (InitStatus == 0)
                {
                    ret = CheckCondition();
                    if (ret != 0)
                    {
                        // Offset by 9 so condition codes cannot collide with the 1 and 9 of
                        // GetRequiredInfo: a too-new install (CheckCondition 2) gives InitStatus
                        // 11, a missing install folder gives 10, an exception inside
                        // CheckCondition gives 18.
                        InitStatus = ret + 9;
                        logger.WriteLog(App.LogLevels.Debug, String.Format("  Check Condition / InitStatus({0}) / result({1})", InitStatus, ret));
                    }
                }
                else
                {
                    logger.WriteLog(App.LogLevels.Debug, String.Format("  Get Required Info / InitStatus({0}) / result({1})", InitStatus, ret));
                }

                // Paths and version are logged even when initialization failed; GetRequiredInfo
                // blanks missing paths to empty strings so these concatenations still work.
                logger.WriteLogTitle();
                logger.WriteLog(App.LogLevels.Debug, "  Install Dir(" + PathInstallDir + ")");
                logger.WriteLog(App.LogLevels.Debug, "  Backup Dir(" + PathBackupDir + ")");
                logger.WriteLog(App.LogLevels.Debug, "  Temp Dir(" + PathTemp + ")");
                logger.WriteLog(App.LogLevels.Debug, "  Version(" + NowVersion.ToString() + ")");
            }
            catch (Exception ex)
            {
                // Exceptions go to the application-wide App.logger and mark initialization as
                // failed with 10000.
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                InitStatus = 10000;
            }

            logger.WriteLog(App.LogLevels.Debug, String.Format("  Initialize / Status({0})", InitStatus));
        }

        /// <summary>
        /// Runs the upgrade as a chain gated on rtn: each step runs only while rtn is 0, and the
        /// first failure sets rtn and err_line to that step's code. Returns 0 on success, 9999
        /// without doing anything when the constructor failed, 10000 on an unexpected exception,
        /// otherwise the failing step's code. Steps 5 and 7 also attempt a rollback, which can
        /// raise the code to 6, 8 or 9.
        /// </summary>
        public int Update()
        {
            int rtn = 0;
            int ret = 0;
            int ret_rollback = 0;
            int ret12 = 0;
            // err_catagory and err_line select the row and column of
            // TextDefine.UpdateErrorMessages for the final log line; every step leaves the
            // category at 0.
            int err_catagory = 0;
            int err_line = 0;

            // Returns before any logging or cleanup, so nothing on disk or in the registry has
            // been touched.
            if (InitStatus != 0)
            {
                err_catagory = 0;
                err_line = 0;
                return 9999;
            }

            logger.WriteLog(App.LogLevels.Debug, "  Update Started ("+ProcDateTime.ToString("yyyy/MM/dd HH:mm:ss ddd")+")");

            try
            {
                if (rtn == 0)
                {
                    // The RAM disk letter only matters when the workspace is copied, so in NoCopy
                    // mode the parameter is left as it is.
                    if (App.Params.WorkspaceLocation != (int)TextDefine.WorkspaceLocationMode.NoCopy)
                    {
                        ret = ConfirmParameterDriveLetter();
                        if (ret != 0)
                        {
                            rtn = 1;
                            err_catagory = 0;
                            err_line = 1;
                        }
                        logger.WriteLog(App.LogLevels.Debug, String.Format("  ConfirmParameterDriveLetter / Status({0}) / rtn({1})", ret, rtn));
                    }
                }

                if (rtn == 0)
                {
                    // Creates the .old folder or empties an existing one, so leftovers from an
                    // earlier run cannot collide with the files moved into it below.
                    ret = CreateDirectory(PathBackupDir, true);
                    ret12 = ret;
                    if (ret != 0)
                    {
                        rtn = 2;
                        err_catagory = 0;
                        err_line = 2;
                    }
                    logger.WriteLog(App.LogLevels.Debug, String.Format("  Create backup dir / Status({0}) / rtn({1})", ret, rtn));
                }

                if (rtn == 0)
                {
                    // The temp folder is likewise created or emptied before the media image is
                    // expanded into it.
                    ret = CreateDirectory(PathTemp, true);
                    ret12 = ret;
                    if (ret != 0)
                    {
                        rtn = 3;
                        err_catagory = 0;
                        err_line = 3;
                    }
                    logger.WriteLog(App.LogLevels.Debug, String.Format("  Create temporary dir / Status({0}) / rtn({1})", ret, rtn));
                }

                if (rtn == 0)
                {
                    // Unpacks the update media into PathTemp; later steps read from its
                    // MediaFolderName\ProgramFiles and MediaFolderName\ProgramData subtrees.
                    ret = Utilities.ExpandMediaImage(true, PathTemp, RetryDelete, RetryDeleteWait);
                    ret12 = ret;
                    if (ret != 0)
                    {
                        rtn = 4;
                        err_catagory = 0;
                        err_line = 4;
                    }
                    logger.WriteLog(App.LogLevels.Debug, String.Format("  Expand media / Status({0}) / rtn({1})", ret, rtn));
                }

                // Declared outside the step so the deploy failure path below can hand the same
                // roots and list to RestoreOldVerFiles.
                string path_install = null;
                string path_backup = null;
                // Filled by MoveOldVerFiles with one MovedFileInfo per file it actually moved; it
                // is the only record of what a rollback must put back.
                ArrayList list_old_files = new ArrayList();
                if (rtn == 0)
                {
                    path_install = PathInstallDir;
                    path_backup = PathBackupDir;
                    ret = MoveOldVerFiles(path_install, path_backup, list_old_files);
                    ret12 = ret;
                    if (ret != 0)
                    {
                        rtn = 5;
                        err_catagory = 0;
                        err_line = 5;
                        // After a partial move the list holds only the files moved before the
                        // failure, so replaying it returns the install folder to its prior
                        // content. A failed restore turns code 5 into 6.
                        ret_rollback = RestoreOldVerFiles(path_backup, path_install, list_old_files);
                        if (ret_rollback != 0)
                        {
                            rtn = 6;
                            err_catagory = 0;
                            err_line = 6;
                        }
                        logger.WriteLog(App.LogLevels.Debug, String.Format("  Backup old version files / Status({0}) Status2({1}) / rtn({2})", ret, ret_rollback, rtn));
                    }
                    else
                    {
                        logger.WriteLog(App.LogLevels.Debug, String.Format("  Backup old version files / Status({0}) / rtn({1})", ret, rtn));
                    }
                }

                if (rtn == 0)
                {
                    // Source is the product folder inside the expanded media; the destination is
                    // the install folder that MoveOldVerFiles has just partly emptied.
                    string src = PathTemp + "\\" + TextDefine.MediaFolderName + "\\ProgramFiles\\" + TextDefine.PassageDriveDirPath;
                    string dest = PathInstallDir;

                    ret = DeployNewVerFiles(src, dest);
                    ret12 = ret;
                    if (ret != 0)
                    {
                        rtn = 7;
                        err_catagory = 0;
                        err_line = 7;
                        // Rollback runs in a fixed order: new files are deleted first, because
                        // File.Move in RestoreOldVerFiles throws when a target file exists. If
                        // deletion fails (8) the restore is skipped; a failed restore gives 9.
                        ret_rollback = DeleteNewVerFiles(dest);
                        if (ret_rollback != 0)
                        {
                            rtn = 8;
                            err_catagory = 0;
                            err_line = 8;
                        }
                        if (ret_rollback == 0)
                        {
                            ret_rollback = RestoreOldVerFiles(path_backup, path_install, list_old_files);
                            if (ret_rollback != 0)
                            {
                                rtn = 9;
                                err_catagory = 0;
                                err_line = 9;
                            }
                        }
                        logger.WriteLog(App.LogLevels.Debug, String.Format("  Set new version files / Status({0}) Status2({1}) / rtn({2})", ret, ret_rollback, rtn));
                    }
                    else
                    {
                        logger.WriteLog(App.LogLevels.Debug, String.Format("  Set new version files / Status({0}) / rtn({1})", ret, rtn));
                    }
                }

                if (rtn == 0)
                {
                    // Scripts go to the script folder under ProgramData; a failure here sets 16
                    // but starts no rollback, so the new program files stay deployed.
                    string src = PathTemp + "\\" + TextDefine.MediaFolderName + "\\ProgramData\\" + TextDefine.PassageDriveScriptDirPath;
                    string dest = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramDataPath) + "\\" + TextDefine.PassageDriveScriptDirPath;

                    ret = UpdateScriptFile(src, dest);
                    ret12 = ret;
                    if (ret != 0)
                    {
                        rtn = 16;
                        err_catagory = 0;
                        err_line = 16;
                    }
                    logger.WriteLog(App.LogLevels.Debug, String.Format("  Update script file / Status({0}) / rtn({1})", ret, rtn));
                }

                // Picks one of two driver paths from Utilities.IsOldVersion(3): the true branch
                // writes the filter's Start value, deactivates VDisk and runs InstallFWPF with the
                // workspace parameters; the false branch runs UpdateFWPF and then uninstalls VDisk
                // and the filter driver.
                if (Utilities.IsOldVersion(3))
                {
                    if (rtn == 0)
                    {
                        // Writes the filter service's Start value; makes no change and returns 0
                        // when Utilities reports the filter as not installed.
                        ret = StopPsgdFltRegistry();
                        if (ret != 0 && rtn == 0)
                        {
                            rtn = 10;
                            err_catagory = 0;
                            err_line = 10;
                        }
                        logger.WriteLog(App.LogLevels.Debug, String.Format("  Stop DriverRegistry / Status({0}) / rtn({1})", ret, rtn));
                    }

                    // Deactivation runs only when the VDisk service key has a DisplayName;
                    // otherwise the step is skipped without touching rtn.
                    if (IsExistVDisk() && rtn == 0)
                    {
                        ret = DeactivateVDisk();
                        if (ret != 0 && rtn == 0)
                        {
                            rtn = 11;
                            err_catagory = 0;
                            err_line = 11;
                        }
                        logger.WriteLog(App.LogLevels.Debug, String.Format("  Deactivate VDisk / Status({0}) / rtn({1})", ret, rtn));
                    }

                    if (rtn == 0)
                    {
                        string path_fwpfsetup = PathTemp + "\\" + TextDefine.MediaFolderName + "\\ProgramFiles\\" + TextDefine.PassageDriveDirPath + "\\" + BitDir + "\\fwpfsetup.exe";
                        string path_driverdir = PathTemp + "\\" + TextDefine.MediaFolderName + "\\ProgramFiles\\" + TextDefine.PassageDriveDirPath + "\\" + BitDir;
                        // Destination path joins the configured drive with
                        // TextDefine.DestinationDrivePath and is passed to the setup in both
                        // modes.
                        string path_destdrv   = App.Params.DestinationDrive + "\\" + TextDefine.DestinationDrivePath;

                        // Preinstall passes "0" for the workspace location and for the last
                        // argument instead of WorkspaceLocation and MountStartType, and also
                        // places an activation shortcut on the all-users desktop. The shortcut is
                        // created whatever InstallFWPF returned.
                        if (App.PreInstall)
                        {
                            ret = Utilities.InstallFWPF(path_fwpfsetup, path_driverdir,
                            App.Params.RAMDiskDriveLetter, "0",
                            path_destdrv, "0",
                            App.Params.RAMDiskSize.ToString(),
                            App.Params.VolatileType.ToString(), "0");

                            //Make For Activation Link.
                            string path_activate = PathInstallDir + "\\" + TextDefine.ExeActivateFileName;
                            string linkFile  = "";

                            // App.Lang 0 selects the JP link name; any other value uses the
                            // default name.
                            if (App.Lang == 0)
                            {
                                linkFile = TextDefine.lnkActivateFileNameJP;
                            }
                            else
                            {
                                linkFile = TextDefine.lnkActivateFileName;
                            }

                            // The Windows Script Host COM object writes a .lnk file whose target
                            // is the activation exe in the install folder.
                            IWshRuntimeLibrary.WshShell ws = new IWshRuntimeLibrary.WshShell();
                            string publicDesktopPath = Environment.ExpandEnvironmentVariables(
                                Environment.GetFolderPath(

                                    Environment.SpecialFolder.CommonDesktopDirectory
                                    ) +
                                    "\\" +
                                linkFile
                                );

                            IWshRuntimeLibrary.WshShortcut link = ws.CreateShortcut(publicDesktopPath);
                            link.TargetPath = path_activate;
                            link.Save();
                        }
                        else
                        {
                            ret = Utilities.InstallFWPF(path_fwpfsetup, path_driverdir,
                            App.Params.RAMDiskDriveLetter, App.Params.WorkspaceLocation.ToString(),
                            path_destdrv, "0",
                            App.Params.RAMDiskSize.ToString(),
                            App.Params.VolatileType.ToString(),
                            App.Params.MountStartType.ToString());
                        }
                        // Only negative results count as failure here, so positive return codes
                        // from InstallFWPF let the update continue.
                        if (ret < 0 && rtn == 0)
                        {
                            rtn = 12;
                            err_catagory = 0;
                            err_line = 12;
                        }
                        logger.WriteLog(App.LogLevels.Debug, String.Format("  InstallFWPF / Status({0}) / rtn({1})", ret, rtn));
                    }

                }
                else
                {
                    if (rtn == 0)
                    {
                        string path_fwpfsetup = PathTemp + "\\" + TextDefine.MediaFolderName + "\\ProgramFiles\\" + TextDefine.PassageDriveDirPath + "\\" + BitDir + "\\fwpfsetup.exe";
                        // Runs the media copy of fwpfsetup.exe through UpdateFWPF; any nonzero
                        // result is failure code 13.
                        ret = Utilities.UpdateFWPF(path_fwpfsetup);
                        if (ret != 0 && rtn == 0)
                        {
                            rtn = 13;
                            err_catagory = 0;
                            err_line = 13;
                        }
                        logger.WriteLog(App.LogLevels.Debug, String.Format("  Update FWPF / Status({0}) / rtn({1})", ret, rtn));
                    }

                    if(rtn == 0)
                    {
                        // Results of both uninstall calls are only logged and never change rtn, so
                        // their failure does not stop the registry and version steps.
                        int ret_VDisk = Utilities.UninstallVDisk(true);
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format("  Uninstall VDisk={0},{1}", ret_VDisk, rtn));
                    }

                    if (rtn == 0)
                    {
                        int ret_PsgdFlt = Utilities.UninstallPsgdFlt(PathInstallDir, BitDir, true);
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format("  Unregistration Driver={0},{1}", ret_PsgdFlt, rtn));
                    }

                }

                if (rtn == 0)
                {
                    ret = DeployRegistry();
                    if (ret != 0)
                    {
                        rtn = 14;
                        err_catagory = 0;
                        err_line = 14;
                    }
                    logger.WriteLog(App.LogLevels.Debug, String.Format("  Set registry / Status({0}) / rtn({1})", ret, rtn));
                }

                if (rtn == 0)
                {
                    ret = SetNewVersionInfo();
                    ret12 = ret;
                    if (ret != 0)
                    {
                        rtn = 15;
                        err_catagory = 0;
                        err_line = 15;
                    }
                    logger.WriteLog(App.LogLevels.Debug, String.Format("  Set version info / Status({0}) / rtn({1})", ret, rtn));
                }

                if (rtn == 0)
                {
                    // A failed settings.ini copy is logged but leaves rtn at 0, so the update
                    // still reports success.
                    ret = UpdateSettingsIni();
                    ret12 = ret;
                    logger.WriteLog(App.LogLevels.Debug, String.Format("  Update settings.ini file / Status({0}) / rtn({1})", ret, rtn));
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                rtn = 10000;
            }

            // Placed after the try/catch, so the expanded media is removed on success, after a
            // step failure and after an exception alike; its result is only logged.
            ret = Utilities.DeleteTemporaryDir(PathTemp, RetryDelete, RetryDeleteWait);
            logger.WriteLog(App.LogLevels.Debug, String.Format("  Delete temporary dir / Status({0}) / rtn({1})", ret, rtn));

            if (rtn == 0)
            {
                logger.WriteLog(App.LogLevels.Debug, "  Update Completed");
                // Reached only when every step left rtn at 0.
                Utility.SetterModulesUpRequiredVolatile(true);
            }
            else
            {
                // err_line equals rtn for every step failure; after an exception err_line keeps
                // whatever value it already had, so the message comes from that entry while the
                // code is 10000.
                logger.WriteLog(App.LogLevels.Debug, String.Format("  {0} : Return code({1})", TextDefine.UpdateErrorMessages[err_catagory, err_line], rtn));
            }
            return rtn;
        }
#pragma warning disable CA1822
        /// <summary>
        /// Copies only the top-level files of source into dest, overwriting, and creates dest first
        /// if needed. The first failed copy stops the loop and returns 1, leaving the files already
        /// copied in place. A missing source folder or a failing CreateDirectory is not caught here
        /// and reaches Update's catch as 10000.
        /// </summary>
        private int UpdateScriptFile(string source, string dest)
        {
            int ret = 0;
            DirectoryInfo sourceDir = new DirectoryInfo(source);

            if (!Directory.Exists(dest))
            {
                Directory.CreateDirectory(dest);
            }

            foreach (FileInfo file in sourceDir.GetFiles())
            {
                try
                {
                    File.Copy(file.FullName, dest + "\\" + file.Name, true);
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                    ret = 1;
                    break;
                }
            }
            return ret;
        }
#pragma warning restore CA1822
        /// <summary>
        /// Resolves RAMDiskDriveLetter against the drives present now. It builds the candidates "*"
        /// and D: through Z:, keeps those that are free or equal to the current parameter, and
        /// replaces "*" with the last kept letter. Returns 0, 100 if the parameter is still null
        /// afterwards, or 10000 on an exception.
        /// </summary>
        private int ConfirmParameterDriveLetter()
        {
            int ret = 0;

            try
            {
                ObservableCollection<ODRAMDrvLetterItemData> List_RAMDrvLetter =
                    new ObservableCollection<ODRAMDrvLetterItemData>();

                // GetLogicalDrives yields roots such as "C:\"; trimming the backslash makes them
                // comparable with the "C:" form used in the table.
                string[] drives = Directory.GetLogicalDrives();
                for (int idx = 0; idx < drives.Length; idx++)
                {
                    drives[idx] = drives[idx].TrimEnd(new char[] { '\\' });
                }

                string[,] letters = new string[,]
                {
                    { "自動選択", "*" },
                    { "D:", "D:" },{ "E:", "E:" },{ "F:", "F:" },{ "G:", "G:" },{ "H:", "H:" },
                    { "I:", "I:" },{ "J:", "J:" },{ "K:", "K:" },{ "L:", "L:" },{ "M:", "M:" },
                    { "N:", "N:" },{ "O:", "O:" },{ "P:", "P:" },{ "Q:", "Q:" },{ "R:", "R:" },
                    { "S:", "S:" },{ "T:", "T:" },{ "U:", "U:" },{ "V:", "V:" },{ "W:", "W:" },
                    { "X:", "X:" },{ "Y:", "Y:" },{ "Z:", "Z:" },
                };

                for (int l = 0; l < letters.GetLength(0); l++)
                {
                    var item = new ODRAMDrvLetterItemData(letters[l, 0], letters[l, 1]);
                    // Case-insensitive match against the drives in use; the "*" entry never
                    // matches a drive, so it is always kept as the first item and the list is
                    // never empty.
                    string usedDrive = Array.Find(drives, a => string.Compare(a, letters[l, 1], true) == 0);
                    // A drive already in use is kept only when it equals the current parameter, so
                    // a previously chosen RAM disk letter that is mounted now stays selectable.
                    // This equality is case-sensitive.
                    if (usedDrive == null || usedDrive == App.Params.RAMDiskDriveLetter)
                    {
                        List_RAMDrvLetter.Add(item);
                    }
                }

#pragma warning disable S3358
                // Example: with C:, D: and Z: in use and parameter "*", the kept list is "*", E:
                // through Y:, and Last gives "Y:". If every letter D to Z is taken, Last is the
                // "*" entry and "*" is kept. An explicit letter passes through unchanged.
                App.Params.RAMDiskDriveLetter = App.Params.WorkspaceLocation != (int)TextDefine.WorkspaceLocationMode.NoCopy ?
                    (App.Params.RAMDiskDriveLetter == "*" ? List_RAMDrvLetter.Last().Value : App.Params.RAMDiskDriveLetter) :
                    List_RAMDrvLetter.Last().Value;
#pragma warning restore S3358

                // Null only when the parameter was already null: null differs from "*", so it
                // passes through, and every list value is non-null.
                if (App.Params.RAMDiskDriveLetter == null)
                {
                    ret = 100;
                    logger.WriteLog(App.LogLevels.Debug, String.Format("Drive letter parameter does not exist.  Return code({0})", ret));
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }

        /// <summary>
        /// Public so callers can see why Update returns 9999; the constructor sets it and nothing
        /// later in this class changes it.
        /// </summary>
        public int InitStatus = 0;
        /// <summary>
        /// Fills every path field, the installed version and the bitness, and creates the static
        /// logger in the system temp folder. Returns 1 when any required value is missing or empty,
        /// 9 on an exception, otherwise 0. On 1, a missing install or temp path is set to an empty
        /// string so the constructor's log lines can still concatenate it.
        /// </summary>
        private int GetRequiredInfo()
        {
            int ret = 0;
            try
            {
                PathLog = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentSystemRootTempPath);
                // Created before anything else in this class logs through the static field; all
                // later steps and the constructor write through it.
                logger = new PassageDriveUpdate_Logger(PathLog, ProcDateTime);

                PathInstallDir = GetRegistryValueSZ(TextDefine.LocalMachinePassageDrivePath, TextDefine.InstallDirName);
                // Plain concatenation rather than a path join: the backup folder sits beside the
                // install folder, not inside it.
                PathBackupDir = PathInstallDir + PassageDriveUpdate.MovedDirName;

                PathTemp = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentUpdateTempPath);

                PathProgramFiles = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramFilePath);

                string v = GetRegistryValueSZ(TextDefine.LocalMachinePassageDrivePath, "Version");
                try
                {
                    if (v != null && v.Length >= 0)
                    {
                        // System.Version accepts two to four numeric parts; "1.5" parses, while an
                        // empty or non-numeric string throws into the catch and leaves NowVersion
                        // null.
                        NowVersion = new Version(v);
                    }
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                    NowVersion = null;
                }
                // Pointer size gives the process bitness: 4 bytes selects x86 and BitNum 86, 8
                // bytes selects x64 and 64, so a 32-bit process on 64-bit Windows picks x86.
                if (IntPtr.Size == 4)
                {
                    BitDir = "x86";
                    BitNum = 86;
                }
                else if (IntPtr.Size == 8)
                {
                    BitDir = "x64";
                    BitNum = 64;
                }
                else
                {
                    BitDir = "";
                    BitNum = 0;
                }

                // Any single missing value returns 1; a null NowVersion alone is enough, so an
                // unreadable version string blocks the update.
                if (PathLog == null || PathLog.Length <= 0 ||
                    PathInstallDir == null || PathInstallDir.Length <= 0 ||
                    PathTemp == null || PathTemp.Length <= 0 ||
                    NowVersion == null ||
                    PathProgramFiles == null || PathProgramFiles.Length <= 0 ||
                    BitDir.Length <= 0 || BitNum == 0)
                {
                    ret = 1;
                    logger.WriteLog(App.LogLevels.Debug, String.Format("Failed to get environmental information. Return code({0})", ret));
                    // The backup dir is derived from the install dir, so both are blanked
                    // together.
                    if (PathInstallDir == null || PathInstallDir.Length <= 0)
                    {
                        PathInstallDir = "";
                        PathBackupDir = "";
                    }
                    if (PathTemp == null || PathTemp.Length <= 0)
                    {
                        PathTemp = "";
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 9;
            }

            return ret;
        }

        private int CheckCondition()
        {
            int ret = 0;
            try
            {
                if (!Directory.Exists(PathInstallDir))
                {
                    ret = 1;
                    logger.WriteLog(App.LogLevels.Debug, String.Format("Target Install directory does not exist. Path ={0}, Return code({1})", PathInstallDir, ret));
                }
                if (ret == 0)
                {
                    Version modulever = new Version(TextDefine.ModuleVersion);
                    if (NowVersion.CompareTo(modulever) >= 0)
                    {
                        ret = 2;
                        logger.WriteLog(App.LogLevels.Debug, String.Format("Not the version to install. Modure Version ={0}, Return code({1})", TextDefine.ModuleVersion, ret));
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 9;
            }
            return ret;
        }

        /// <summary>
        /// Makes sure _path exists; when it already exists and _isCleanup is true, it deletes its
        /// files and then its subfolders. A folder still absent after the create attempt gives 1;
        /// deletion errors are only logged, so 0 does not guarantee an empty folder. Other
        /// exceptions give 10000.
        /// </summary>
        private int CreateDirectory(string _path, bool _isCleanup = true)
        {
            int ret = 0;

            string path_oldVer = Environment.ExpandEnvironmentVariables(
                TextDefine.EnvironmentProgramFilePath + "\\" + TextDefine.PassageDriveDirPath + ".old\\" + BitDir
                );

            try
            {
                if (!Directory.Exists(_path))
                {
                    try
                    {
                        Directory.CreateDirectory(_path);
                    }
                    catch(Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                    }
                    if (!Directory.Exists(_path))
                    {
                        ret = 1;
                        logger.WriteLog(App.LogLevels.Debug, String.Format("Target directory does not exist. Path ={0}, Return code({1})", _path, ret));
                    }
                }
                else if (_isCleanup)
                {
                    DirectoryInfo sourceDir = new DirectoryInfo(_path);
                    // Names are collected first and deleted afterwards, so the folder is not
                    // modified while its listing is being enumerated.
                    ArrayList files = new ArrayList();
                    ArrayList subdirs = new ArrayList();

                    foreach (FileInfo file in sourceDir.GetFiles())
                    {
                        files.Add(file.FullName);
                    }
                    foreach (string path in files)
                    {
                        try
                        {
                            Utilities.DeleteFile(path, RetryDelete, RetryDeleteWait);
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                        }
                    }

                    foreach (DirectoryInfo dir in sourceDir.GetDirectories())
                    {
                        subdirs.Add(dir.FullName);
                    }
                    foreach (string path in subdirs)
                    {
                        try
                        {
                            Utilities.DeleteDirectory(path, RetryDelete, RetryDeleteWait);
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }

        /// <summary>
        /// Relies on OpenSubKey returning null for a missing HKLM key: the Close call then throws,
        /// the catch logs it and false is returned. A key that cannot be opened, for example for
        /// lack of access, also ends in false.
        /// </summary>
        public bool IsExistRegistry(string _subkey)
        {
            bool ret = false;
            try
            {
                RegistryKey rkey = Registry.LocalMachine.OpenSubKey(_subkey);
                rkey.Close();
                ret = true;
            }
            catch(Exception ex)
            {
                ret = false;
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
            }
            return ret;
        }
        /// <summary>
        /// Opens the key read-only and returns the value cast to string. Returns null when the key
        /// or value is missing, and also when the value is not a string, since the cast throws and
        /// is caught; the key is closed in every case.
        /// </summary>
        public string GetRegistryValueSZ(string _subkey, string _name)
        {
            string ret = null;
            RegistryKey rkey = null;
            try
            {
                rkey = Registry.LocalMachine.OpenSubKey(_subkey, false);
                if (rkey != null)
                {
                    ret = (string)rkey.GetValue(_name, null);
                }
            }
            catch(Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
            }
            if (rkey != null)
            {
                rkey.Close();
                rkey = null;
            }
            return ret;
        }
        /// <summary>
        /// Writes a string value into an existing HKLM key, returning 1 when the key does not exist
        /// (it is not created) and 10000 on an exception such as missing write access.
        /// </summary>
        public int SetRegistryValueSZ(string _subkey, string _name, string _value)
        {
            int ret = 0;
            RegistryKey rkey = null;
            try
            {
                rkey = Registry.LocalMachine.OpenSubKey(_subkey, true);
                if (rkey != null)
                {
                    rkey.SetValue(_name, _value);
                }
                else
                {
                    ret = 1;
                    App.logger.WriteLog(App.LogLevels.Debug, String.Format("Registry key does not exist. Key = {0}, Return code({1})", _subkey, ret));
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            if (rkey != null)
            {
                rkey.Close();
                rkey = null;
            }
            return ret;
        }
        /// <summary>
        /// Same contract as SetRegistryValueSZ, but the value is stored with
        /// RegistryValueKind.DWord.
        /// </summary>
        public int SetRegistryValueDword(string _subkey, string _name, UInt32 _value)
        {
            int ret = 0;
            RegistryKey rkey = null;
            try
            {
                rkey = Registry.LocalMachine.OpenSubKey(_subkey, true);
                if (rkey != null)
                {
                    rkey.SetValue(_name, _value, RegistryValueKind.DWord);
                }
                else
                {
                    ret = 1;
                    App.logger.WriteLog(App.LogLevels.Debug, String.Format("Registry key does not exist. Key ={0}, Return code({1})", _subkey, ret));
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            if (rkey != null)
            {
                rkey.Close();
                rkey = null;
            }
            return ret;
        }

        /// <summary>
        /// Writes to the setup key only when the value name is absent, so values already present
        /// there survive every update. Returns 1 if the key is missing, 10000 on an exception, and
        /// 0 both when it wrote and when it skipped.
        /// </summary>
        public int SetSetupRegistryValue(string _name, object _value, RegistryValueKind kind = RegistryValueKind.String)
        {
            int ret = 0;
            try
            {
#pragma warning disable S3966
                using (RegistryKey rkey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineSetupPath, true))
                {
                    if (rkey != null)
                    {
                        Object existing = rkey.GetValue(_name);
                        if (existing == null)
                        {
                            rkey.SetValue(_name, _value, kind);
                        }
                    }
                    else
                    {
                        ret = 1;
                    }
                }
#pragma warning restore S3966
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }
        public int SetSetupRegistryValueDword(string _name, UInt32 _value)
        {
            return SetSetupRegistryValue(_name, _value, RegistryValueKind.DWord);
        }
        public int SetSetupRegistryValueSZ(string _name, string _value)
        {
            return SetSetupRegistryValue(_name, _value, RegistryValueKind.String);
        }

        /// <summary>
        /// Writes 4 to the Start value of the filter's service key; SetValue infers REG_DWORD from
        /// the int argument. A key that fails to open leaves rkey null, and the resulting exception
        /// is returned as 10000.
        /// </summary>
        public int StopPsgdFltRegistry()
        {
            int ret = 0;
            try
            {
                if (Utilities.IsInstalled_psgdflt())
                {
                    string name = "Start";
#pragma warning disable S3966
                    using (RegistryKey rkey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineServiceFilterPath, true))
                    {
                        rkey.SetValue(name, 4);
                    }
#pragma warning restore S3966
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }

        /// <summary>
        /// Moves old program files from _src to _dest and appends each moved file to _list:
        /// top-level files first, then the driver files of the BitDir subfolder; psgduserdata.exe
        /// and setup.ini stay in place. Returns 1 when a top-level move fails, 10 if the backup
        /// BitDir folder is still absent after creation, 11 if a driver move throws, 10000 on other
        /// exceptions.
        /// </summary>
        public int MoveOldVerFiles(string _src, string _dest, ArrayList _list)
        {
            int ret = 0;
            try
            {
                DirectoryInfo sourceDir = new DirectoryInfo(_src);

                foreach (FileInfo file in sourceDir.GetFiles())
                {
                    if (string.Compare(file.Name, "psgduserdata.exe", true) == 0 || string.Compare(file.Name, "setup.ini", true) == 0) continue;
                    if (!DeployPSGDFLT && string.Compare(file.Name, "psgdfltu.dll", true) == 0) continue;

                    try
                    {
                        string dest_file = _dest + "\\" + file.Name;
                        // ReplaceExisting lets an existing file of the same name in the backup
                        // folder be overwritten directly.
                        bool moved = Win32Api.MoveFileEx(file.FullName, dest_file, Win32Api.MoveFileFlags.ReplaceExisting);
                        if (!moved)
                        {
                            // Fallback when the backup file cannot be replaced: rename it to .bak,
                            // schedule the .bak for deletion at reboot (null target with
                            // DelayUntilReboot), then retry the move. Only the last MoveFileEx
                            // result decides success.
                            if (File.Exists(dest_file))
                            {
                                moved = Win32Api.MoveFileEx(dest_file, dest_file + ".bak", Win32Api.MoveFileFlags.ReplaceExisting);
                                moved = Win32Api.MoveFileEx(dest_file + ".bak", null, Win32Api.MoveFileFlags.DelayUntilReboot);
                                moved = Win32Api.MoveFileEx(file.FullName, dest_file, Win32Api.MoveFileFlags.ReplaceExisting);
                            }
                            if (!moved)
                            {
                                // GetLastError carries the code of the last failed MoveFileEx into
                                // the exception message written to the log.
                                throw new Win32Exception(Win32Api.GetLastError(), "MoveFileEx faild.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                        ret = 1;
                        break;
                    }

                    MovedFileInfo info = new MovedFileInfo();
                    info.Name = file.Name;
                    // Recorded only after a successful move, and the loop breaks before reaching
                    // here on failure, so rollback never handles a file that stayed in place.
                    _list.Add(info);
                }

                if (DeployPSGDFLT)
                {
                    string srcdir = _src + "\\" + BitDir;
                    string destdir = _dest + "\\" + BitDir;

                    // If CreateDirectory throws, the outer catch returns 10000; if it returns but
                    // the folder is still absent, 10 is set and the moves below are skipped.
                    if (!Directory.Exists(destdir))
                    {
                        Directory.CreateDirectory(destdir);
                        if (!Directory.Exists(destdir))
                        {
                            ret = 10;
                            logger.WriteLog(App.LogLevels.Debug, String.Format("Directory does not exist or error while checking for existence. Path = {0},  Return code({1})", destdir, ret));
                        }
                    }

                    // Skipped after any earlier failure, including a failed top-level move, so a
                    // partial backup is not extended further. An absent source BitDir folder is
                    // not an error.
                    if ((ret == 0) && (Directory.Exists(srcdir)))
                    {
                        try
                        {
                            string fn = "";
                            fn = "psgdflt.cat";
                            if (File.Exists(srcdir + "\\" + fn))
                            {
                                // File.Move throws when the target exists, but Update empties the
                                // backup folder beforehand. The first file that throws stops the
                                // remaining ones, while files already moved stay listed for
                                // rollback.
                                File.Move(srcdir + "\\" + fn, destdir + "\\" + fn);
                                MovedFileInfo info = new MovedFileInfo();
                                info.Name = BitDir + "\\" + fn;
                                _list.Add(info);
                            }

                            fn = "psgdflt.inf";
                            if (File.Exists(srcdir + "\\" + fn))
                            {
                                File.Move(srcdir + "\\" + fn, destdir + "\\" + fn);
                                MovedFileInfo info = new MovedFileInfo();
                                info.Name = BitDir + "\\" + fn;
                                _list.Add(info);
                            }

                            fn = "psgdflt.sys";
                            if (File.Exists(srcdir + "\\" + fn))
                            {
                                File.Move(srcdir + "\\" + fn, destdir + "\\" + fn);
                                MovedFileInfo info = new MovedFileInfo();
                                info.Name = BitDir + "\\" + fn;
                                _list.Add(info);
                            }

                            fn = "psgdfltu.dll";
                            if (File.Exists(srcdir + "\\" + fn))
                            {
                                File.Move(srcdir + "\\" + fn, destdir + "\\" + fn);
                                MovedFileInfo info = new MovedFileInfo();
                                info.Name = BitDir + "\\" + fn;
                                _list.Add(info);
                            }
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                            ret = 11;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }

        /// <summary>
        /// Moves each listed name back from _src to _dest, keeping its relative BitDir prefix. It
        /// continues after a failed file and returns 1 if any failed, so as many files as possible
        /// are restored; 10000 only if the loop itself throws, for example on a list item that is
        /// not a MovedFileInfo.
        /// </summary>
        public int RestoreOldVerFiles(string _src, string _dest, ArrayList  _list)
        {
            int ret = 0;
            try
            {
                for (int i = 0; i < _list.Count; i++)
                {
#pragma warning disable S1854
                    MovedFileInfo info = (MovedFileInfo)_list[i];
#pragma warning restore S1854
                    string src = _src + "\\" + info.Name;
                    string dest = _dest + "\\" + info.Name;
                    try
                    {
                        File.Move(src, dest);
                    }
                    catch(Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                        ret = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }

        /// <summary>
        /// Copies the top-level files and then the BitDir files from _src into _dest, overwriting.
        /// A failed top-level copy sets 1 and stops that loop, but the BitDir loop still runs; a
        /// failed BitDir copy sets 2, so the result shows the later failure. A missing source
        /// BitDir folder throws into the catch as 10000.
        /// </summary>
        public int DeployNewVerFiles(string _src, string _dest)
        {
            int ret = 0;
            try
            {
                DirectoryInfo sourceDir = new DirectoryInfo(_src);

                foreach (FileInfo file in sourceDir.GetFiles())
                {
                    try
                    {
                        File.Copy(file.FullName, _dest + "\\" + file.Name, true);
                    }
                    catch(Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                        ret = 1;
                        break;
                    }
                }

                string srcdir = _src + "\\" + BitDir;
                // The destination BitDir folder must already exist for File.Copy; MoveOldVerFiles
                // moves files out of it but leaves the folder itself.
                string destdir = _dest + "\\" + BitDir;
                DirectoryInfo sourceDirBit = new DirectoryInfo(srcdir);

                foreach (FileInfo file in sourceDirBit.GetFiles())
                {
                    try
                    {
                        File.Copy(file.FullName, destdir + "\\" + file.Name, true);
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                        ret = 2;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }

        /// <summary>
        /// Deletes every top-level file except psgduserdata.exe and setup.ini, then all files in the BitDir
        /// subfolder. Continues past failures and returns 1 or 2 for the last kind that failed.
        /// </summary>
        public int DeleteNewVerFiles(string _path)
        {
            int ret = 0;
            try
            {
                // In Update this is the first rollback stage after a failed DeployNewVerFiles;
                // names are listed before any deletion so the enumeration is not affected by it.
                ArrayList files = new ArrayList();
                DirectoryInfo sourceDir = new DirectoryInfo(_path);
                foreach (FileInfo file in sourceDir.GetFiles())
                {
                    if (string.Compare(file.Name, "psgduserdata.exe", true) != 0 && string.Compare(file.Name, "setup.ini", true) != 0)
                    {
                        files.Add(file.FullName);
                    }
                }
                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                        ret = 1;
                    }
                }

                string path = _path + "\\" + BitDir;
                DirectoryInfo sourceDirBit = new DirectoryInfo(path);
                // A missing BitDir folder makes GetFiles throw, which ends the method with 10000
                // after the top-level deletions are already done.
                foreach (FileInfo file in sourceDirBit.GetFiles())
                {
                    try
                    {
                        File.Delete(file.FullName);
                    }
                    catch (Exception ex)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                        ret = 2;
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }

        /// <summary>
        /// Writes the module version, the display version, the install date as yyyyMMdd and the
        /// update date as yyyy/MM/dd, both from ProcDateTime. SetRegistryValueSZ results are not
        /// checked and it catches its own exceptions, so a missing key is only logged and this
        /// still returns 0.
        /// </summary>
        public int SetNewVersionInfo()
        {
            int ret = 0;
            try
            {
                SetRegistryValueSZ(TextDefine.LocalMachinePassageDrivePath, TextDefine.Version, TextDefine.ModuleVersion);
                SetRegistryValueSZ(TextDefine.LocalMachinePassageDriveUninstallPath, TextDefine.DisplayVersion, TextDefine.ProductVersion);
                SetRegistryValueSZ(TextDefine.LocalMachinePassageDriveUninstallPath, TextDefine.InstallDate, ProcDateTime.ToString("yyyyMMdd"));
                SetRegistryValueSZ(TextDefine.LocalMachineSetupPath, TextDefine.UpdateDate, ProcDateTime.ToString("yyyy/MM/dd"));
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }

        /// <summary>
        /// Overwrites settings.ini in the ProgramData product folder with the copy beside the
        /// running application; a missing source file or target folder gives 10000.
        /// </summary>
        public int UpdateSettingsIni()
        {
            int ret = 0;

            try
            {
                string environmentprogramdata = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramDataPath);
                string passagedrivedir = TextDefine.PassageDriveDirPath;

                string settingsini = App.ApplicationPath + "\\settings.ini";
                File.Copy(settingsini, environmentprogramdata + "\\" + passagedrivedir + "\\settings.ini", true);
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// True only when the VDisk service key opens and carries a DisplayName value; any error is
        /// logged and reported as false.
        /// </summary>
        private bool IsExistVDisk()
        {
            bool exists = false;
            try
            {
#pragma warning disable S3966
                using (RegistryKey rkey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineFWPVDisk, false))
                {
                    if (rkey != null)
                    {
                        var displayName = rkey.GetValue("DisplayName");
                        if (displayName != null)
                        {
                            exists = true;
                        }
                    }
                }
#pragma warning restore S3966
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
            }
            return exists;
        }

        /// <summary>
        /// Three steps, each gated on the previous one: run the VDisk setup.exe with /unlock, write
        /// ConfigFlags 1 on every SCSI adapter whose DeviceDesc is FWPVDISK, then write 4 to the
        /// VDisk service Start value. Returns 11 when RunProgram reports 10000, 31 when the Start
        /// value cannot be written, 10000 on exceptions.
        /// </summary>
        private int DeactivateVDisk()
        {
            int ret = 0;
            try
            {
                string cmd = Environment.ExpandEnvironmentVariables(
                    TextDefine.EnvironmentProgramFilePath + @"\ZENTAVIK\Flex Work Place\VDisk\setup.exe"
                    );
                string arg = @"/unlock";
                // Only the 10000 result counts as failure; any other value from RunProgram is
                // accepted as unlocked.
                if (Utilities.RunProgram(cmd, arg) != 10000)
                {   //UNLOCK VDisk.
                    logger.WriteLog(App.LogLevels.Debug, @"Vdisk unlocked");
                }
                else
                {
                    ret = 11;
                    logger.WriteLog(App.LogLevels.Debug, @"Cannot unlock Vdisk , setup.exe is not exist");
                }

                if (ret == 0)
                {
#pragma warning disable S3966
                    using (RegistryKey scsikey = Registry.LocalMachine.OpenSubKey("\\SYSTEM\\CurrentControlSet\\Enum\\ROOT\\SCSIADAPTER\\"))
                    {
                        if (scsikey != null)
                        {
                            // Each enumerated adapter subkey is matched on DeviceDesc with a
                            // case-sensitive comparison; a subkey without DeviceDesc yields null,
                            // which never compares equal.
                            string[] NumValues = scsikey.GetSubKeyNames().Where(
                                (valueName) =>
                                    string.Compare((string)scsikey.OpenSubKey(valueName).GetValue("DeviceDesc"), "FWPVDISK") == 0
                            ).ToArray();

                            // Finding no matching adapter is only logged; the Start value is still
                            // written afterwards.
                            if (NumValues.Count() != 0)
                            {
                                foreach (var numname in NumValues)
                                {
                                    scsikey.OpenSubKey(numname, true).SetValue("ConfigFlags", (UInt32)0x01, RegistryValueKind.DWord);
                                }
                            }
                            else
                            {
                                logger.WriteLog(App.LogLevels.Debug, @"There is no SCSI disk created by Vdisk.");
                            }
                        }
                    }
#pragma warning restore S3966
                }

                if (ret == 0)
                {
                    // SetRegistryValueDword does not create keys, so a missing service key returns
                    // 1 here and becomes 31.
                    if (SetRegistryValueDword(TextDefine.LocalMachineFWPVDisk, "Start", 0x4) != 0)
                    {
                        ret = 31;
                        logger.WriteLog(App.LogLevels.Debug, @"Either Vdisk service is not exist or Vdisk service registry was corrupt ");
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }

            if (ret == 0)
            {
                logger.WriteLog(App.LogLevels.Debug, @"Deactivate Vdisk successful.");
            }
            else
            {
                logger.WriteLog(App.LogLevels.Debug, @"Deactivate Vdisk unsuccessful.");
            }

            return ret;
        }

        /// <summary>
        /// Writes workspace parameters twice: to the product key through SetRegistryValue helpers,
        /// which overwrite, and to the setup key through SetSetupRegistryValue helpers, which only
        /// add names not yet present. RAM disk size and letter are written only outside NoCopy, the
        /// destination drive only in DriveCopy. Helper results are ignored, so only an exception
        /// yields 10000.
        /// </summary>
        private int DeployRegistry()
        {
            int ret = 0;
            try
            {
                SetRegistryValueDword(TextDefine.LocalMachinePassageDrivePath, TextDefine.WorkspaceLocation,
                    (UInt32)App.Params.WorkspaceLocation);
                SetSetupRegistryValueDword(TextDefine.WorkspaceLocation, (UInt32)App.Params.WorkspaceLocation);
                if (App.Params.WorkspaceLocation != (int)TextDefine.WorkspaceLocationMode.NoCopy)
                {
                    SetSetupRegistryValueDword(TextDefine.RamDiskSize, ((UInt32)App.Params.RAMDiskSize));
                    SetSetupRegistryValueSZ(TextDefine.RamDiskDriveLetter, App.Params.RAMDiskDriveLetter);
                    if (App.Params.WorkspaceLocation == (int)TextDefine.WorkspaceLocationMode.DriveCopy)
                    {
                        SetSetupRegistryValueSZ(TextDefine.DestinationDrive, App.Params.DestinationDrive);
                    }
                }
                SetRegistryValueDword(TextDefine.LocalMachinePassageDrivePath, TextDefine.WorkspaceType,
                    (UInt32)App.Params.WorkspaceType);
                SetSetupRegistryValueDword(TextDefine.WorkspaceType, (UInt32)App.Params.WorkspaceType);
                SetRegistryValueDword(TextDefine.LocalMachinePassageDrivePath, TextDefine.WorkspaceModeType,
                    (UInt32)App.Params.WorkspaceModeType);
                SetSetupRegistryValueDword(TextDefine.WorkspaceModeType, (UInt32)App.Params.WorkspaceModeType);
                SetRegistryValueSZ(TextDefine.LocalMachinePassageDrivePath, TextDefine.WorkspaceName,
                    App.Params.WorkspaceName);
                SetSetupRegistryValueSZ(TextDefine.WorkspaceName, App.Params.WorkspaceName);
                SetRegistryValueDword(TextDefine.LocalMachinePassageDrivePath, TextDefine.VolatileType,
                    (UInt32)App.Params.VolatileType);
                SetSetupRegistryValueDword(TextDefine.VolatileType, (UInt32)App.Params.VolatileType);

                // Update calls this before SetNewVersionInfo, so the value read here is still the
                // version being replaced.
                string installedVersion = GetRegistryValueSZ(TextDefine.LocalMachinePassageDrivePath, TextDefine.Version);

                if (new System.Version(installedVersion).CompareTo(new Version(1, 5, 3, 0)) == 0)
                {
                    SetRegistryValueDword(TextDefine.LocalMachinePassageDrivePath, TextDefine.RegValueNameBitLockerSyncDrive,
                        1);
                }

            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                ret = 10000;
            }
            return ret;
        }
    }
}
