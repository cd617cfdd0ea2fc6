/*
 * Static helpers for the uninstall: retrying file and directory deletion, extracting and removing
 * a media zip embedded in the executable, removing the psgdflt filter driver and the VDisk
 * component, running external setup programs, and reading values under HKLM. Each int-returning
 * method catches its own exceptions and reports through its return value. Most return 0 for
 * success, a small positive number for the step that failed, and 0x2710 for an unexpected
 * exception. RunProgram and the two FWPF methods instead pass on the child process exit code, with
 * -100 for a missing executable and -10000 for their own exceptions. The higher-level helpers
 * build on the lower ones, so their codes stack up: DeleteMediaImage and DeleteTemporaryDir call
 * DeleteFile and DeleteDirectory, ExpandMediaImage calls DeleteMediaImage first, and InstallFWPF
 * and UpdateFWPF run through RunProgram.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class Utilities
    {
        // Delete the file
        public static int DeleteFile(string _file, int _retryDelete, int _retryDeleteWait)
        {
            int result = 0;

            try
            {
                // A file that does not exist is not an error: the method returns 0 without trying
                // anything.
                if (File.Exists(_file))
                {
                    // Set not readonly attribute to the file
                    FileAttributes attributes = File.GetAttributes(_file);
                    // File.Delete refuses read-only files, so only the ReadOnly bit is cleared
                    // here and all other attribute bits are kept.
                    attributes = attributes & ~(FileAttributes.ReadOnly);
                    File.SetAttributes(_file, attributes);

                    // Up to _retryDelete attempts, sleeping _retryDeleteWait milliseconds after
                    // each failed one only. For example, 3 and 1000 give at most three tries and
                    // about three seconds of waiting. A count of 0 or less makes no attempt, so
                    // the check below returns 1.
                    for (int i = 0; i < _retryDelete; i++)
                    {
                        try
                        {
                            File.Delete(_file);
                            break;
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                        }

                        // Wait process finish
                        Thread.Sleep(_retryDeleteWait);
                    }

                    // Confirmation of existence
                    if (File.Exists(_file))
                    {
                        // 1 means the file survived every attempt; the exceptions inside the loop
                        // were logged but never turned into a result.
                        result = 1;
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format("Target file has not been deleted. File Path ={0}, Return code({1})", _file, result));
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                // Reached for failures outside the retry loop, such as GetAttributes or
                // SetAttributes throwing.
                result = 0x2710;
            }

            return result;
        }

        // Delete the directory
        public static int DeleteDirectory(string _dir, int retryDelete, int retryDeleteWait)
        {
            int result = 0;

            try
            {
                // A missing directory counts as success and returns 0.
                if (Directory.Exists(_dir))
                {
                    // Remove Readonly attribute sub-files and sub-directories
                    RemoveReadonlyAttribute(_dir);

                    // Same retry scheme as DeleteFile. Directory.Delete with true removes the
                    // whole tree, and the read-only pass above keeps read-only files inside it
                    // from blocking that.
                    for (int i = 0; i < retryDelete; i++)
                    {
                        try
                        {
                            // Delete directory with subdirectory
                            Directory.Delete(_dir, true);
                            break;
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }

                        // Wait process finish
                        Thread.Sleep(retryDeleteWait);
                    }

                    // Confirmation of existence
                    if (Directory.Exists(_dir))
                    {
                        // 1 means the tree still exists after the last attempt, even if only part
                        // of it was removed.
                        result = 1;
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format("Target directory has not been deleted. Directory Path ={0}, Return code({1})", _dir, result));
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                result = 0x2710;
            }

            return result;
        }

        /// <summary>
        /// Entry point for the recursive attribute clear. A missing path does nothing, and
        /// exceptions are only logged, so the caller can still attempt its deletion.
        /// </summary>
        public static void RemoveReadonlyAttribute(string _path)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(_path);
                if (directoryInfo.Exists)
                {
                    _RemoveReadonlyAttribute(directoryInfo);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
        }

        // Strictest set of self, files and sub directories read-only attributes
        // To directory path that it was entered.
        public static void _RemoveReadonlyAttribute(DirectoryInfo _parent)
        {
            try
            {
                // Order is the directory itself, then its files, then each subdirectory. Each
                // recursive call catches its own exceptions, so a failure inside one subdirectory
                // ends the pass there only and the parent's loop continues with the next one.
                _parent.Attributes = _parent.Attributes & ~(FileAttributes.ReadOnly);
                foreach (FileInfo info in _parent.GetFiles())
                {
                    info.Attributes &= ~(FileAttributes.ReadOnly);
                }
                foreach (DirectoryInfo _info in _parent.GetDirectories())
                {
                    _RemoveReadonlyAttribute(_info);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
        }

        // Delete the uninstaller image
        public static int DeleteMediaImage(string _pathTemp, int retryDelete, int retryDeleteWait)
        {
            int result = 0;

            try
            {
                // The zip file and the extracted folder are both tried, even when the first
                // deletion fails.
                if (DeleteFile(_pathTemp + "\\" + TextDefine.MediaZipFileName, retryDelete, retryDeleteWait) != 0)
                {
                    result = 1;
                    App.logger.WriteLog(App.LogLevels.Debug, String.Format("Failed to delete the installation image file. File Path ={0}, Return code({1})", _pathTemp, result));
                }

                // The result == 0 test keeps code 1 when both deletions fail, so 2 is reported
                // only when the zip went away but the folder did not.
                if (DeleteDirectory(_pathTemp + "\\" + TextDefine.MediaFolderName, retryDelete, retryDeleteWait) != 0 && result == 0)
                {
                    // If there is an error only in directory deletion
                    result = 2;
                    App.logger.WriteLog(App.LogLevels.Debug, String.Format("Failed to delete the installation image directory. Directory Path ={0}, Return code({1})", _pathTemp, result));
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                result = 0x2710;
            }

            return result;
        }

        // Expand the uninstall image:
        // When running uninstaller directly, it will expand and create a Media Folder.
        public static int ExpandMediaImage(bool _isPDImage, string _pathTemp, int retryDelete, int retryDeleteWait)
        {
            int result = 0;

            // The parameter is overwritten before use, so the caller's value has no effect on what
            // follows.
            _isPDImage = true;

            try
            {
                {
                    // When running PDSetup directly, the installer does not delete the uninstall image.
                    // so , Remove old media image
                    if (DeleteMediaImage(_pathTemp, retryDelete, retryDeleteWait) != 0)
                    {
                        result = 1;
                        App.logger.WriteLog(App.LogLevels.Debug, "Failed to delete the previous media image");
                    }
                }

                if (result == 0)
                {
                    if (!Directory.Exists(_pathTemp))
                    {
                        // CreateDirectory also creates any missing parent folders. The second
                        // Exists check gives result 2 if the folder is still absent afterwards.
                        Directory.CreateDirectory(_pathTemp);
                    }

                    if (!Directory.Exists(_pathTemp))
                    {
                        result = 2;
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format("Target directory does not exist. Path ={0}, Return code({1})", _pathTemp, result));
                    }
                }

                if (result == 0)
                {
                    // Create new media image
                    Assembly thisExe = Assembly.GetExecutingAssembly();
                    // FileMode.Create truncates any existing file of that name, so the zip is
                    // always written fresh.
                    BinaryWriter writer = new BinaryWriter(new FileStream(_pathTemp + "\\" + TextDefine.MediaZipFileName, FileMode.Create));
                    if (writer != null)
                    {
                        Stream file = thisExe.GetManifestResourceStream(TextDefine.MediaResourceName);
                        if (file != null)
                        {
                            // Copies the manifest resource in 1024-byte chunks. The loop ends on a
                            // read of 0 bytes or on any read shorter than 1024; for example, a
                            // 2500-byte resource is written as 1024, 1024 and then 452 bytes.
                            int iRead = 1024;
                            byte[] buffer = new byte[1025];

                            while (iRead >= 1024)
                            {
                                iRead = file.Read(buffer, 0, 1024);
                                if (iRead <= 0)
                                {
                                    break;
                                }
                                writer.Write(buffer, 0, iRead);
                            }
                            file.Close();
                        }
                        else
                        {
                            // 4 means the executable carries no resource under that name. The zip
                            // file created above is still closed and left empty in that case.
                            result = 4;
                            App.logger.WriteLog(App.LogLevels.Debug, String.Format("Executable file resource does not exist. Return code({0})", result));
                        }
                        writer.Close();
                    }
                    else
                    {
                        result = 3;
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format("Media.zip not found. Return code({0})", result));
                    }
                }

                if (result == 0)
                {
                    // Expansioning Media.zip
                    ZipFile.ExtractToDirectory(_pathTemp + "\\" + TextDefine.MediaZipFileName, _pathTemp);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                result = 0x2710;
            }

            return result;
        }

        // Delete the temporary directory
        public static int DeleteTemporaryDir(string _pathTemp, int retryDelete, int retryDeleteWait)
        {
            int result = 0;

            try
            {
                // Any nonzero DeleteDirectory result, whether 1 or 0x2710, becomes 1 here.
                if (DeleteDirectory(_pathTemp, retryDelete, retryDeleteWait) != 0)
                {
                    // Failed to Delete the temporary directory
                    result = 1;
                    App.logger.WriteLog(App.LogLevels.Debug, String.Format(" DeleteTemporaryDir Error ：Return code({0})", result));
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                result = 0x2710;
            }

            return result;
        }


        // Unregister PsgDfilt filter driver
        public static int UnregistrationDriver(string _pathInstallDir, int _retryDelete, int _retryDeleteWait, string _bitDir)
        {
            int result = 0;

            try
            {
                // Uninstall psgdflt filter driver
                if (IsInstalled_psgdflt() == true)
                {
                    // The INF is taken only from the install folder; unlike UninstallPsgdFlt,
                    // there is no ".old" fallback and no check that the file exists.
                    string inf = _pathInstallDir + "\\" + _bitDir + "\\psgdflt.inf";
                    // rundll32 runs the INF's DefaultUninstall section. The wait blocks until it
                    // ends, but its exit code is not read, so result stays 0 unless starting the
                    // process throws.
                    ProcessStartInfo startInfo = new ProcessStartInfo("rundll32.exe")
                    {
                        Arguments = $"syssetup, SetupInfObjectInstallAction DefaultUninstall 128 {inf}",
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };
                    Process process = Process.Start(startInfo);
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                result = 0x2710;
            }

            try
            {
                // Runs in its own try even after the driver step failed. Its return value is
                // ignored, so only the first step affects the result.
                DeleteFile(Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentDriverPath), _retryDelete, _retryDeleteWait);
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }

            return result;
        }

        // Existence check of PsgDfilt
        public static bool IsInstalled_psgdflt()
        {
            bool result = false;

            // Check driver is install
            ServiceController[] scDrivers = null;

            try
            {
                scDrivers = ServiceController.GetDevices();
                // Matches the name "psgdflt" case-insensitively among the driver services returned
                // by GetDevices; any exception leaves the result false.
                result = scDrivers.Where(sc => string.Compare(sc.ServiceName, "psgdflt", true) == 0).Count() > 0;
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }

            // Every controller is closed to release its handle, also when the query after
            // GetDevices threw.
            if (scDrivers != null)
            {
                foreach (ServiceController sc in scDrivers)
                {
                    sc.Close();
                }
            }

            return result;
        }

        // Execute the command based on the available parameters.
        public static int RunProgram(string _exe, string _args)
        {
            int result = 0;

            try
            {
                 
                // The executable is started directly rather than through the shell, and the
                // console window is suppressed.
                ProcessStartInfo startInfo = new ProcessStartInfo(_exe);
                startInfo.Arguments = _args;
                startInfo.UseShellExecute = false;
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                startInfo.CreateNoWindow = true;
                Process process = Process.Start(startInfo);
                // Blocks with no timeout until the child exits, then returns its exit code
                // unchanged. A launch failure, such as a missing file, gives 0x2710 instead.
                process.WaitForExit();
                result = process.ExitCode;
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                result = 0x2710;
            }

            return result;
        }

        // Execute the SELNELIXFsetup.exe process to
        // Execute the update command of FWPFSetup.exe
        public static int InstallFWPF(string _installPath, string _srcPath, string _driveLetter
            , string _diskType, string _diskPath, string _unmountType, string _diskSize
            , string _volatileType, string _mountStartType)
        {
            int result = 0;

            try
            {
                if (File.Exists(_installPath))
                {
                    string strArgs;

                    DateTime now = DateTime.Now;
                    // The local time is zero-padded to fixed widths (four digits for the year, two
                    // for each other field), giving one log file name per second. Two runs within
                    // the same second share a name.
                    string strDate = String.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}"
                        , now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);

                    string logFile = "fwpfsetup_InstallLog_" + strDate + ".txt";
                    string installLog = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentSystemRootTempPath + "\\" + logFile);
                    // An empty drive letter or "*" leaves /DriveLetter out entirely; any other
                    // value is passed as given. Only _srcPath and _diskPath are quoted. The other
                    // values are inserted bare, so a space in one of them would split that
                    // argument.
                    if (String.IsNullOrEmpty(_driveLetter) || _driveLetter.CompareTo("*") == 0)
                    {
                        strArgs = "/install /srcPath:\"" + _srcPath + "\" /DiskType:" + _diskType + " /DiskPath:\"" + _diskPath + "\" /UnmountType:" + _unmountType + " /DiskSize:" + _diskSize + " /VolatileType:" + _volatileType + " /MountStartType:" + _mountStartType
                            + " /trace /LogFile:" + installLog + " /LogLevel:3";
                    }
                    else
                    {
                        strArgs = "/install /srcPath:\"" + _srcPath + "\" /DriveLetter:" + _driveLetter + " /DiskType:" + _diskType + " /DiskPath:\"" + _diskPath + "\" /UnmountType:" + _unmountType + " /DiskSize:" + _diskSize + " /VolatileType:" + _volatileType + " /MountStartType:" + _mountStartType
                            + " /trace /LogFile:" + installLog + " /LogLevel:3";
                    }

                    // The child's exit code is returned as is; 0x2710 from RunProgram means the
                    // process could not be started.
                    result = RunProgram(_installPath, strArgs);
                }
                else
                {
                    // -100 is used only when the setup executable is missing, so it is distinct
                    // from any code the child itself returns.
                    result = -100;
                    App.logger.WriteLog(App.LogLevels.Debug, "Install SELNELIX files not exist. Path = " + _installPath);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                result = -10000;
            }

            return result;
        }

        public static int UpdateFWPF(string _updatePath)
        {
            int result = 0;

            try
            {
                if (File.Exists(_updatePath))
                {
                    DateTime now = DateTime.Now;
                    string strDate = String.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}"
                        , now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);

                    string logFile = "fwpfsetup_UpdateLog_" + strDate + ".txt";
                    string updateLog = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentSystemRootTempPath + "\\" + logFile);
                    // Same timestamped log naming as InstallFWPF, in a separate "UpdateLog" file,
                    // with only /update and the trace options.
                    string strArgs = "/update"
                        + " /trace /LogFile:" + updateLog + " /LogLevel:3";

                    result = RunProgram(_updatePath, strArgs);
                }
                else
                {
                    App.logger.WriteLog(App.LogLevels.Debug, "Update SELNELIX files not exist. Path = " + _updatePath);
                    result = -100;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                result = -10000;
            }

            return result;
        }

        // System.Version object
        public static Version ConvertToVersion(string _data)
        {
            int major = 0;
            int minor = 0;
            int build = 0;
            int revision = 0;

            try
            {
                var strver = _data.Split('.');

                major = strver.Length > 0 ? Convert.ToInt32(strver[0]) : 0;
                minor = strver.Length > 1 ? Convert.ToInt32(strver[1]) : 0;
                build = strver.Length > 2 ? Convert.ToInt32(strver[2]) : 0;
                revision = strver.Length > 3 ? Convert.ToInt32(strver[3]) : 0;
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                revision = build = minor = major = 0;
            }

            return new Version(major, minor, build, revision);
        }

        // Version of: LocalMachine\SYSTEM\CurrentControlSet\Services\PsgDrive
        public static bool IsOldVersion(int versionNumber)
        {
            bool result = true;
            if (Utilities.ConvertToVersion(Utilities.GetRegistryValueSZ(TextDefine.LocalMachinePassageDrivePath, "Version")).Minor > versionNumber)
            {
                result = false;
            }

            return result;
        }

        //Get the value of the specified registry key.
        // _subkey : subkey
        // _name : valuename
        // Return: registry value
        public static string GetRegistryValueSZ(string _subkey, string _name)
        {
            string result = null;
            Microsoft.Win32.RegistryKey rkey = null;

            try
            {
                // Opens the key read-only under HKLM. A missing key or value returns null. A value
                // that is not a string, such as a DWORD, makes the cast throw; that is logged and
                // also gives null.
                rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_subkey, false);
                if (rkey != null)
                {
                    result = (string)rkey.GetValue(_name, null);

                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
            // The key is closed outside the try, so the handle is released on both the success and
            // the exception path.
            if (rkey != null)
            {
                rkey.Close();
                rkey = null;
            }

            return result;
        }

        // Ecistence check of the specified registry key.
        public static bool IsExistRegistry(string _subkey)
        {
            bool result = false;
            try
            {
                // OpenSubKey returns null for a missing key, so the Close call throws and the
                // catch turns that into false. Any other failure, such as denied access, is also
                // reported as a missing key.
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_subkey).Close();
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
            }
            return result;
        }

        // Uninstaller VDisk
        public static int UninstallVDisk(bool _force)
        {
            int result = 0;

            try
            {
                if (IsExistRegistry(TextDefine.LocalMachineFWPVDisk_Uninst))
                {
                    // Uninstaller VDisk
                    string uninString = GetRegistryValueSZ(TextDefine.LocalMachineFWPVDisk_Uninst, "UninstallString");
                    // The whole string is lowercased, so the arguments passed on are lowercase
                    // too. A missing UninstallString counts as one without setup.exe.
                    uninString = (uninString ?? String.Empty).ToLower();

                    // The first "setup.exe" splits the command: everything through its nine
                    // characters is the executable, the rest is the arguments. For example,
                    // "\"c:\\x\\setup.exe\" /remove" gives exe c:\x\setup.exe and, once the
                    // closing quote and the leading spaces are dropped, args /remove.
                    int start = uninString.IndexOf("setup.exe");
                    if (start < 0)
                    {
                        // 1 is returned when no setup.exe is found. The forced cleanup below still
                        // runs in that case.
                        result = 1;
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format(" UninstallVDisk Error Return code({0})", result));
                    }
                    else
                    {
                        // Uninstaller exe path
                        string exe = uninString.Substring(0, start + 9).TrimStart('"');
                        // uninstaller args
                        string args = uninString.Substring(start + 9);
                        if (uninString.StartsWith("\"") && args.StartsWith("\""))
                            args = args.Substring(1);
                        args = args.TrimStart(' ');

                        App.logger.WriteLog(App.LogLevels.Debug, "exe : " + exe);
                        App.logger.WriteLog(App.LogLevels.Debug, "args : " + args);

                        // A missing executable or a nonzero exit from it is only logged, and
                        // result stays 0.
                        if (File.Exists(exe))
                        {
                            App.logger.WriteLog(App.LogLevels.Debug, exe + " is exist.");

                            // Execute Unintaller
                            if (RunProgram(exe, args) != 0)
                            {
                                App.logger.WriteLog(App.LogLevels.Debug, String.Format(" UninstallVDisk Error Return code({0})", result));
                            }
                        }
                        else
                        {
                            App.logger.WriteLog(App.LogLevels.Debug, " exe file not found. path = " + exe);
                        }
                    }
                }

                // With _force, the uninstall key, the product keys and the VDisk folder are
                // removed whether or not the uninstaller ran or succeeded.
                if (_force == true)
                {
                    // Delete the uninstall registry
                    if (IsExistRegistry(TextDefine.LocalMachineFWPVDisk_Uninst) == true)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, TextDefine.LocalMachineFWPVDisk_Uninst + " is exist.");
                        // With true, DeleteSubKeyTree throws if the key has gone missing since the
                        // check. That exception ends in 0x2710 and skips the steps that follow.
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(TextDefine.LocalMachineFWPVDisk_Uninst, true);
                    }

                    // Delete the FWPVDisk registry
                    if (IsExistRegistry(TextDefine.LocalMachineFWPVDisk) == true)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, TextDefine.LocalMachineFWPVDisk + " is exist.");
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(TextDefine.LocalMachineFWPVDisk, true);
                    }

                    // Delete the FWPVDiskSvc registry
                    if (IsExistRegistry(TextDefine.LocalMachineFWPVDiskSvc) == true)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, TextDefine.LocalMachineFWPVDiskSvc + " is exist.");
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(TextDefine.LocalMachineFWPVDiskSvc, true);
                    }

                    // Delete the VDisk directory
                    string vdiskDir = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramFilePath + "\\" + TextDefine.PassageDriveVDiskPath);
                    if (Directory.Exists(vdiskDir))
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, vdiskDir + " is exist.");
                        try
                        {
                            Directory.Delete(vdiskDir, true);
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                            // MoveFileEx with a null destination and DelayUntilReboot registers
                            // the folder for deletion at the next restart. Its bool result is not
                            // checked.
                            Win32Api.MoveFileEx(vdiskDir, null, Win32Api.MoveFileFlags.DelayUntilReboot);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                result = 0x2710;
            }

            return result;
        }

        // Uninstall the PsgdFlt
        public static int UninstallPsgdFlt(string _pathInstallDir, string _bitDir, bool _force)
        {
            int result = 0;

            try
            {
                bool installed = false;

                // Uninstall psgdflt filter driver
                // Check driver is install
                ServiceController[] scDrivers = null;

                // Same psgdflt lookup as IsInstalled_psgdflt, but failures are swallowed without
                // logging and leave installed false.
                try
                {
                    scDrivers = ServiceController.GetDevices();
                    installed = scDrivers.Where(sc => string.Compare(sc.ServiceName, "psgdflt", true) == 0).Count() > 0;
                }
                catch
                {
                }

                if (scDrivers != null)
                {
                    foreach (ServiceController sc in scDrivers)
                    {
                        sc.Close();
                    }
                }

                if (installed == true)
                {
                    // PsgdFlt is Exist.
                    // Uninstallation of PsgdFlt
                    string inf = _pathInstallDir + ".old\\" + _bitDir + "\\psgdflt.inf";
                    if (!File.Exists(inf))
                    {
                        inf = _pathInstallDir + "\\" + _bitDir + "\\psgdflt.inf";
                    }

                    if (File.Exists(inf))
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, inf + " is exist.");
                        ProcessStartInfo startInfo = new ProcessStartInfo("rundll32.exe")
                        {
                            Arguments = $"syssetup, SetupInfObjectInstallAction DefaultUninstall 128 {inf}",
                            UseShellExecute = false,
                            WindowStyle = ProcessWindowStyle.Hidden,
                        };

                        Process process = Process.Start(startInfo);
                        // The uninstall process's exit code is not read, so a launched uninstall
                        // always leaves result at 0.
                        process.WaitForExit();
                    }
                    else
                    {
                        // 1 means the driver is present but neither INF exists. A driver that is
                        // not installed leaves the result at 0.
                        result = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                result = 0x2710;
            }

            // Forced cleanup runs even after a failure or exception above, and it never changes
            // the returned result.
            if (_force)
            {
                // Remove PsgdFlt files
                try
                {
                    string[] targetfile = new string[]
                    {
                        Environment.ExpandEnvironmentVariables("%SystemRoot%\\System32\\drivers\\psgdflt.sys"),
                        _pathInstallDir + "\\" + _bitDir + "\\psgdflt.cat",
                        _pathInstallDir + "\\" + _bitDir + "\\psgdflt.inf",
                        _pathInstallDir + "\\" + _bitDir + "\\psgdflt.sys",
                        _pathInstallDir + "\\" + _bitDir + "\\psgdfltu.dll",
                        _pathInstallDir + ".old\\" + _bitDir + "\\psgdflt.cat",
                        _pathInstallDir + ".old\\" + _bitDir + "\\psgdflt.inf",
                        _pathInstallDir + ".old\\" + _bitDir + "\\psgdflt.sys",
                        _pathInstallDir + ".old\\" + _bitDir + "\\psgdfltu.dll",
                    };

                    foreach (string _file in targetfile)
                    {
                        if (File.Exists(_file))
                        {
                            // One attempt with a 1000 ms wait after a failure. The return value is
                            // only logged, and the loop moves on to the next file either way.
                            int ret = Utilities.DeleteFile(_file, 1, 1000);
                            App.logger.WriteLog(App.LogLevels.Debug, String.Format("{0} is exist. result={1}", _file, ret));
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                }

                // Delete the PsgdFlt registry
                try
                {
                    if (Utilities.IsExistRegistry(TextDefine.LocalMachineServiceFilterPath) == true)
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, TextDefine.LocalMachineServiceFilterPath + " is exist.");
                        // Removes the filter driver's registry key and everything below it. This
                        // runs after the file deletions, in its own try, so a file failure does
                        // not prevent it.
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(TextDefine.LocalMachineServiceFilterPath, true);
                    }
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                }

            }

            return result;
        }
    }
}
