/*
 * Static helpers that prepare, install and remove a virtual-disk product. They delete files and
 * folders with retries, unpack an embedded zip resource into a temp folder, run a setup program
 * with built argument lists, uninstall the psgdflt filter driver through rundll32, and read or
 * delete HKLM registry keys. Most int-returning methods use 0 for success, small positive values
 * for a specific failed step and 10000 for a caught exception. InstallFWPF and UpdateFWPF instead
 * use -100 and -10000 and otherwise pass on the setup program's exit code. ExpandMediaImage calls
 * DeleteMediaImage, which calls DeleteFile and DeleteDirectory, so the retry count and wait given
 * at the top flow down unchanged. Failures are mostly caught, logged through App.logger and turned
 * into codes rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class Utilities
    {
        /// <summary>
        /// Returns 0 when the file is absent afterwards, including when it never existed. It
        /// returns 1 when the file still exists after all attempts, and 10000 if clearing
        /// attributes or the existence checks throw. The read-only bit is cleared first because
        /// File.Delete refuses read-only files.
        /// </summary>
        public static int DeleteFile(String _file, int _retryDelete, int _retryDeleteWait)
        {
            int _ret = 0;

            try
            {
                if (System.IO.File.Exists(_file) == true)
                {
                    System.IO.FileAttributes _attr;
                    _attr = System.IO.File.GetAttributes(_file);
                    //読み取り属性の削除
                    _attr = _attr & ~System.IO.FileAttributes.ReadOnly;
                    System.IO.File.SetAttributes(_file, _attr);

                    // ファイルを削除する
                    for (int i = 0; i < _retryDelete; i++)
                    {
                        try
                        {
                            System.IO.File.Delete(_file);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // A failed attempt is only logged, so the loop goes on to the next
                            // try.
                            App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                        }

                        // The pause follows every failed attempt, the last one too. With
                        // _retryDelete 3 and _retryDeleteWait 1000, three failures cost about 3
                        // seconds before giving up. A _retryDelete of 0 makes no attempt, so an
                        // existing file yields 1.
                        Thread.Sleep(_retryDeleteWait);
                    }

                    // ファイルが存在しないこと
                    if (System.IO.File.Exists(_file) == true)
                    {
                        _ret = 1;
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format("Target file has not been deleted. File Path ={0}, Return code({1})", _file, _ret));
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                _ret = 10000;
            }

            return _ret;
        }

        /// <summary>
        /// Works like DeleteFile for a whole tree. Read-only bits are cleared recursively first,
        /// then Directory.Delete with recursive true is retried. The result is 0 when the folder is
        /// absent afterwards, 1 when it survived every attempt, and 10000 for an exception outside
        /// the retry loop.
        /// </summary>
        public static int DeleteDirectory(String _dir, int retryDelete, int retryDeleteWait)
        {
            int _ret = 0;

            try
            {
                if (System.IO.Directory.Exists(_dir) == true)
                {
                    // Directory.Delete fails on read-only entries inside the tree, so the bits
                    // must be cleared on every level before the first attempt.
                    RemoveReadonlyAttribute(_dir);

                    // ディレクトリを削除する
                    for (int i = 0; i < retryDelete; i++)
                    {
                        try
                        {
                            System.IO.Directory.Delete(_dir, true);
                            break;
                        }
                        catch (Exception ex)
                        {
                            App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                        }

                        Thread.Sleep(retryDeleteWait);
                    }

                    // ディレクトリが存在しないこと
                    if (System.IO.Directory.Exists(_dir) == true)
                    {
                        _ret = 1;
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format("Target directory has not been deleted. Directory Path ={0}, Return code({1})", _dir, _ret));
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                _ret = 10000;
            }

            return _ret;
        }

        /// <summary>
        /// A missing folder is skipped silently, and the recursive worker below does the clearing.
        /// </summary>
        public static void RemoveReadonlyAttribute(String _path)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(_path);
                if (dir.Exists == true)
                    _RemoveReadonlyAttribute(dir);
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
        }

        /// <summary>
        /// Clears ReadOnly on this folder, its files and, recursively, its subfolders. An exception
        /// ends the work for the current folder only. Because each recursive call has its own
        /// catch, the parent keeps going with its remaining subfolders.
        /// </summary>
        public static void _RemoveReadonlyAttribute(DirectoryInfo _parent)
        {
            try
            {
                _parent.Attributes &= ~FileAttributes.ReadOnly;
                foreach (FileInfo _f in _parent.GetFiles())
                {
                    _f.Attributes &= ~FileAttributes.ReadOnly;
                }
                foreach (DirectoryInfo _d in _parent.GetDirectories())
                {
                    _RemoveReadonlyAttribute(_d);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
        }

        /// <summary>
        /// The extracted folder is still attempted when the zip could not be deleted. The result is
        /// 1 if the zip survives, and 2 only if the zip went away but the folder survived, so with
        /// both failing the caller sees 1.
        /// </summary>
        public static int DeleteMediaImage(String _pathTemp, int retryDelete, int retryDeleteWait)
        {
            int _ret = 0;

            try
            {
                // Mediaディレクトリが存在するならば、削除する
                if (DeleteFile(_pathTemp + @"\" + TextDefine.MediaZipFileName, retryDelete, retryDeleteWait) != 0)
                {
                    _ret = 1;
                    App.logger.WriteLog(App.LogLevels.Debug, String.Format("Failed to delete the installation image file. File Path ={0}, Return code({1})", _pathTemp, _ret));
                }
                if (DeleteDirectory(_pathTemp + @"\" + TextDefine.MediaFolderName, retryDelete, retryDeleteWait) != 0 && _ret == 0)
                {
                    _ret = 2;
                    App.logger.WriteLog(App.LogLevels.Debug, String.Format("Failed to delete the installation image directory. Directory Path ={0}, Return code({1})", _pathTemp, _ret));
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                _ret = 10000;
            }

            return _ret;
        }

        /// <summary>
        /// Steps run in a fixed order, each only if the earlier ones succeeded. First any previous
        /// zip and folder are removed (1 on failure), then _pathTemp is made to exist (2). Next the
        /// embedded resource is copied into the zip file (4 when the resource is missing), and
        /// finally the zip is extracted into _pathTemp. Clearing old content first matters because
        /// ZipFile.ExtractToDirectory throws when a target file already exists, which would surface
        /// here as 10000.
        /// </summary>
        public static int ExpandMediaImage(bool _isPDImage, String _pathTemp, int retryDelete, int retryDeleteWait)
        {
            int _ret = 0;

            _isPDImage = true; // 環境によってここがtrueにならないことがあるので強制的にtrueにする

            try
            {
                //--------------------------------------
                // ディレクトリが存在するならば削除する
                //--------------------------------------
                if (DeleteMediaImage(_pathTemp, retryDelete, retryDeleteWait) != 0)
                {
                    _ret = 1;
                    App.logger.WriteLog(App.LogLevels.Debug, "Failed to delete the previous media image");
                }

                if (_ret == 0)
                {
                    if (Directory.Exists(_pathTemp) != true)
                    {
                        Directory.CreateDirectory(_pathTemp);
                    }

                    // A second check stops the run with code 2 if the folder is still absent after
                    // the create call.
                    if (Directory.Exists(_pathTemp) != true)
                    {
                        _ret = 2;
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format("Target directory does not exist. Path ={0}, Return code({1})", _pathTemp, _ret));
                    }
                }

                if (_ret == 0)
                {
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

                    FileStream fileStream = null;
                    BinaryWriter binaryWriter = null;

                    // FileMode.Create creates the zip or truncates an old one, and closing the
                    // BinaryWriter below also closes this FileStream.
                    fileStream = new FileStream(_pathTemp + @"\" + TextDefine.MediaZipFileName, FileMode.Create);
                    binaryWriter = new BinaryWriter(fileStream);
                    if (binaryWriter != null)
                    {
                        Stream stream = assembly.GetManifestResourceStream(TextDefine.MediaResourceName);
                        if (stream != null)
                        {
                            int len = 1024;
                            byte[] buff = new byte[1024 + 1];
                            // Copies in 1024-byte chunks. The loop ends on a zero read, or after
                            // writing a read shorter than 1024 bytes, which it treats as the last
                            // chunk. For example, if each read fills the buffer, a 2500-byte
                            // resource is written as 1024, 1024 and 452 bytes, and the loop then
                            // stops.
                            while (len >= 1024)
                            {
                                len = stream.Read(buff, 0, 1024);
                                if (len <= 0)
                                    break;
                                binaryWriter.Write(buff, 0, len);
                            }
                            stream.Close();
                        }
                        else
                        {
                            _ret = 4;
                            App.logger.WriteLog(App.LogLevels.Debug, String.Format("Executable file resource does not exist. Return code({0})", _ret));
                        }
                        binaryWriter.Close();
                    }
                    else
                    {
                        _ret = 3;
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format("Media.zip not found. Return code({0})", _ret));
                    }
                }

                if (_ret == 0)
                {
                    // Extraction targets the same folder, so the zip stays in _pathTemp next to
                    // its extracted entries.
                    ZipFile.ExtractToDirectory(_pathTemp + @"\" + TextDefine.MediaZipFileName, _pathTemp);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                _ret = 10000;
            }

            return _ret;
        }

        /// <summary>
        /// Removes the whole temp folder, including the zip and the extracted media, with the same
        /// retry settings. It returns 1 if the folder remains.
        /// </summary>
        public static int DeleteTemporaryDir(String _pathTemp, int retryDelete, int retryDeleteWait)
        {
            int _ret = 0;

            try
            {
                if (DeleteDirectory(_pathTemp, retryDelete, retryDeleteWait) != 0)
                {
                    _ret = 1;
                    App.logger.WriteLog(App.LogLevels.Debug, String.Format(" DeleteTemporaryDir Error ：Return code({0})", _ret));
                };
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                _ret = 10000;
            }

            return _ret;
        }

        /// <summary>
        /// Runs in two independent phases. If the psgdflt device service is registered, the
        /// DefaultUninstall section of psgdflt.inf under _pathInstallDir\_bitDir is executed
        /// through rundll32 and awaited. Then the file at the expanded
        /// TextDefine.EnvironmentDriverPath is deleted whatever the first phase did. Only an
        /// exception in the first phase sets the result, to 10000, and the deletion result is not
        /// checked.
        /// </summary>
        public static int UnregistrationDriver(String _pathInstallDir, int _retryDelete, int _retryDeleteWait, String _bitDir)
        {
            int _ret = 0;

            // アンインストール
            try
            {
                if (IsInstalled_psgdflt() == true)
                {
                    // Run psgdflt.inf Uninstall
                    string _infPath = _pathInstallDir + @"\" + _bitDir + @"\psgdflt.inf";
                    string _args = @"syssetup, SetupInfObjectInstallAction DefaultUninstall 128 " + _infPath;
                    ProcessStartInfo _cmd = new ProcessStartInfo();
                    _cmd.FileName = "rundll32.exe";
                    _cmd.Arguments = _args;
                    _cmd.UseShellExecute = false;
                    _cmd.WindowStyle = ProcessWindowStyle.Hidden;
                    Process _proc = Process.Start(_cmd);
                    // Blocks until rundll32 has finished before the file deletion below starts.
                    // The process exit code is not read.
                    _proc.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                _ret = 10000;
            }

            // pd.exeを削除する
            try
            {
                String _path = System.Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentDriverPath);

                DeleteFile(_path, _retryDelete, _retryDeleteWait);
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }

            return _ret;
        }

        /// <summary>
        /// ServiceController.GetDevices lists driver services, and the name is matched
        /// case-insensitively, so PSGDFLT also counts. An error reads as not installed, and each
        /// returned controller is closed afterwards to release its handle.
        /// </summary>
        public static bool IsInstalled_psgdflt()
        {
            bool _ret = false;

            ServiceController[] _scTable = null;
            try
            {
                // psgdflt.sys STATE を取得する
                _scTable = ServiceController.GetDevices();

                _ret = _scTable.Where((sc) => string.Compare(sc.ServiceName, "psgdflt", true) == 0).Count() > 0;
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
            if (_scTable != null)
            {
                foreach (ServiceController sc in _scTable)
                {
                    sc.Close();
                }
            }

            return _ret;
        }

        /// <summary>
        /// Starts _exe without the shell and without a window, blocks until it exits and returns
        /// its exit code. If starting it throws, for example because the file is missing, it
        /// returns 10000.
        /// </summary>
        public static int RunProgram(String _exe, String _args)
        {
            int _ret = 0;

            try
            {
                ProcessStartInfo _cmd = new ProcessStartInfo();
                _cmd.FileName = _exe;
                _cmd.Arguments = _args;
                _cmd.UseShellExecute = false;
                _cmd.WindowStyle = ProcessWindowStyle.Normal;
                _cmd.CreateNoWindow = true;
                App.logger.WriteLog(App.LogLevels.Debug, "Execute " + _exe + " " + _args);
                Process _proc = Process.Start(_cmd);
                _proc.WaitForExit();
                _ret = _proc.ExitCode;
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                _ret = 10000;
            }

            return _ret;
        }


        /// <summary>
        /// Runs the setup program at _installPath with an /install command line built from the
        /// remaining arguments and returns its exit code. A result of -100 means the program file
        /// does not exist, and -10000 that building the arguments threw. The setup program writes
        /// its own log to a timestamped fwpfsetup_InstallLog file under the expanded system temp
        /// path.
        /// </summary>
        public static int InstallFWPF(String _installPath, String _srcPath, String _driveLetter, String _diskType, String _diskPath, String _unmountType, String _diskSize, String _volatileType, String _mountStartType)
        {
            int _ret = 0;

            try
            {
                if (File.Exists(_installPath) == true)
                {
                    DateTime _now = DateTime.Now;
                    // Zero padding gives a fixed 14-digit year-to-second stamp, so month 3 becomes
                    // 03, and each run in a different second gets its own log file.
                    string _date = string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}", _now.Year, _now.Month, _now.Day, _now.Hour, _now.Minute, _now.Second);
                    String _logFile = "fwpfsetup_InstallLog_" + _date + ".txt";
                    String _logFilePath = System.Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentSystemRootTempPath + @"\" + _logFile);

                    // "*", null or empty picks the highest free letter.
                    if (String.IsNullOrEmpty(_driveLetter) || _driveLetter.CompareTo("*") == 0)
                    {
                        // On error this helper returns null, which string concatenation then turns
                        // into an empty /DriveLetter: value.
                        _driveLetter = GetLastUnuseDriveLetter();
                    }

                    // Path values are wrapped in quotes so spaces stay inside one argument. The
                    // other values are passed as given, without checks.
                    String _args =
                        "/install" +
                        " /id:PassageDrive" +
                        " /srcPath:\"" + _srcPath + "\"" +
                        " /DriveLetter:" + _driveLetter +
                        " /DiskUse:100" +
                        " /DiskType:" + _diskType +
                        " /DiskPath:\"" + _diskPath + "\"" +
                        " /UnmountType:" + _unmountType +
                        " /DiskSize:" + _diskSize +
                        " /VolatileType:" + _volatileType +
                        " /MountStartType:" + _mountStartType +
                        " /trace" +
                        " /LogFile:" + _logFilePath +
                        " /LogLevel:3"
                    ;

                    // The setup program's exit code becomes the result, so any value it returns, 0
                    // included, passes straight to the caller.
                    _ret = RunProgram(_installPath, _args);
                }
                else
                {
                    _ret = -100;
                    App.logger.WriteLog(App.LogLevels.Debug, "Install SELNELIX files not exist. Path = " + _installPath);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                _ret = -10000;
            }

            return _ret;
        }

        /// <summary>
        /// Follows the same pattern as InstallFWPF, with an /update command line that names only
        /// the product id, disk use, tracing and a timestamped fwpfsetup_UpdateLog file. The return
        /// codes mean the same.
        /// </summary>
        public static int UpdateFWPF(String _updatePath)
        {
            int _ret = 0;

            try
            {
                if (File.Exists(_updatePath) == true)
                {
                    DateTime _now = DateTime.Now;
                    string _date = string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}", _now.Year, _now.Month, _now.Day, _now.Hour, _now.Minute, _now.Second);
                    String _logFile = "fwpfsetup_UpdateLog_" + _date + ".txt";
                    String _logFilePath = System.Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentSystemRootTempPath + @"\" + _logFile);

                    String _args =
                        "/update" +
                        " /id:PassageDrive" +
                        " /DiskUse:100" +
                        " /trace" +
                        " /LogFile:" + _logFilePath +
                        " /LogLevel:3"
                    ;

                    _ret = RunProgram(_updatePath, _args);
                }
                else
                {
                    App.logger.WriteLog(App.LogLevels.Debug, "Update SELNELIX files not exist. Path = " + _updatePath);
                    _ret = -100;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                _ret = -10000;
            }

            return _ret;
        }


        public static Version ConvertToVersion(string _data)
        {
            Version _v = null;

            int _ver1 = 0;
            int _ver2 = 0;
            int _ver3 = 0;
            int _ver4 = 0;

            try
            {
                string[] _verList = _data.Split('.');
                _ver1 = (_verList.Length > 0) ? Convert.ToInt32(_verList[0]) : 0;
                _ver2 = (_verList.Length > 1) ? Convert.ToInt32(_verList[1]) : 0;
                _ver3 = (_verList.Length > 2) ? Convert.ToInt32(_verList[2]) : 0;
                _ver4 = (_verList.Length > 3) ? Convert.ToInt32(_verList[3]) : 0;
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                _ver4 = _ver3 = _ver2 = _ver1 = 0;
            }
            _v = new Version(_ver1, _ver2, _ver3, _ver4);

            return _v;
        }

        public static bool IsOldVersion(int versionNumber)
        {
            string _writeVersion = GetRegistryValueSZ(TextDefine.LocalMachinePassageDrivePath, "Version");
            Version _targetver = ConvertToVersion(_writeVersion);

            if (_targetver.Minor > versionNumber)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Reads a value from an HKLM subkey opened read-only. It returns null when the key or
        /// value is absent, and also when the value is not a string, because the cast then throws
        /// and is caught. The key is closed on both paths.
        /// </summary>
        public static String GetRegistryValueSZ(String _subkey, String _name)
        {
            String _ret = null;
            RegistryKey _regKey = null;

            try
            {
                _regKey = Registry.LocalMachine.OpenSubKey(_subkey, false);
                if (_regKey != null)
                {
                    _ret = (String)_regKey.GetValue(_name, null);
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
            if (_regKey != null)
            {
                _regKey.Close();
                _regKey = null;
            }

            return _ret;
        }

        /// <summary>
        /// OpenSubKey returns null for a missing key, so the Close call throws and the catch turns
        /// that into false. An existing key is opened, closed at once and gives true. A missing key
        /// is therefore also logged at Debug level.
        /// </summary>
        public static bool IsExistRegistry(String _subkey)
        {
            bool _ret = false;

            try
            {
                RegistryKey _registryKey = Registry.LocalMachine.OpenSubKey(_subkey);
                _registryKey.Close();
                _ret = true;
            }
            catch (Exception ex)
            {
                _ret = false;
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
            }

            return _ret;
        }

        /// <summary>
        /// When the product's uninstall entry exists, its UninstallString is split into program and
        /// arguments and run. The uninstaller's exit code is only logged, so the method still
        /// returns 0 if it failed. With _force set, the uninstall entry, the product key and the
        /// service key are then deleted from HKLM, and the program folder is removed, whether or
        /// not the uninstaller ran. An exception outside the inner catch gives 10000.
        /// </summary>
        public static int UninstallVDisk(bool _force)
        {
            int _ret = 0;

            try
            {
                if (IsExistRegistry(TextDefine.LocalMachineFWPVDisk_Uninst))
                {
                    String _uninstallString = GetRegistryValueSZ(TextDefine.LocalMachineFWPVDisk_Uninst, "UninstallString");

                    // Lower-casing makes the setup.exe search case-insensitive, and the arguments
                    // are lower-cased along with it.
                    _uninstallString = (_uninstallString ?? String.Empty).ToLower();
                    int _pos = _uninstallString.IndexOf("setup.exe");
                    if (_pos < 0)
                    {
                        _ret = 1;
                        App.logger.WriteLog(App.LogLevels.Debug, String.Format(" UninstallVDisk Error Return code({0})", _ret));
                    }
                    else
                    {
                        // Example: a stored value of "C:\App\Setup.exe" /X lower-cases to
                        // "c:\app\setup.exe" /x. The program part then runs through setup.exe with
                        // the opening quote trimmed, giving c:\app\setup.exe. The remainder starts
                        // with the closing quote, which the next lines drop together with the
                        // space, leaving /x.
                        string _exe = _uninstallString.Substring(0, _pos + ("setup.exe").Length).TrimStart('"');
                        string _args = _uninstallString.Substring(_pos+ + ("setup.exe").Length);
                        // The closing quote is dropped only when the string opened with one, so an
                        // unquoted path keeps its arguments as they are.
                        if (_uninstallString.StartsWith("\"") && _args.StartsWith("\""))
                            _args = _args.Substring(1);
                        _args = _args.TrimStart(' ');

                        App.logger.WriteLog(App.LogLevels.Debug, "exe : " + _exe);
                        App.logger.WriteLog(App.LogLevels.Debug, "args : " + _args);

                        // A missing uninstaller is only logged, so the forced cleanup below can
                        // still remove the leftovers.
                        if (File.Exists(_exe))
                        {
                            App.logger.WriteLog(App.LogLevels.Debug, _exe + " is exist.");

                            int _result = RunProgram(_exe, _args);
                            if (_result != 0)
                            {
                                App.logger.WriteLog(App.LogLevels.Debug, String.Format(" UninstallVDisk Error Return code({0})", _result));
                            }
                        }
                        else
                        {
                            App.logger.WriteLog(App.LogLevels.Debug, " exe file not found. path = " + _exe);
                        }
                    }
                }

                if (_force)
                {
                    if (IsExistRegistry(TextDefine.LocalMachineFWPVDisk_Uninst))
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, TextDefine.LocalMachineFWPVDisk_Uninst + " is exist.");
                        // DeleteSubKeyTree with true throws on a missing key, hence each existence
                        // check first.
                        Registry.LocalMachine.DeleteSubKeyTree(TextDefine.LocalMachineFWPVDisk_Uninst, true);
                    }

                    if (IsExistRegistry(TextDefine.LocalMachineFWPVDisk))
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, TextDefine.LocalMachineFWPVDisk + " is exist.");
                        Registry.LocalMachine.DeleteSubKeyTree(TextDefine.LocalMachineFWPVDisk, true);
                    }

                    if (IsExistRegistry(TextDefine.LocalMachineFWPVDiskSvc))
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, TextDefine.LocalMachineFWPVDiskSvc + " is exist.");
                        Registry.LocalMachine.DeleteSubKeyTree(TextDefine.LocalMachineFWPVDiskSvc, true);
                    }

                    String _programFile = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramFilePath + @"\" + TextDefine.PassageDriveVDiskPath);
                    if (Directory.Exists(_programFile))
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, _programFile + " is exist.");
                        try
                        {
				            Directory.Delete(_programFile, true);
                        }
			            catch (Exception ex)
			            {
				            App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                            // If the folder cannot be deleted now, MoveFileEx with a null
                            // destination and DelayUntilReboot asks Windows to delete the path at
                            // the next restart. Its return value is not checked.
                            Win32Api.MoveFileEx(_programFile, null, Win32Api.MoveFileFlags.DelayUntilReboot);
			            }

                    }
                }

            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                _ret = 10000;
            }

            return _ret;
        }

        /// <summary>
        /// Uninstalls the psgdflt driver through its INF when the device service is registered.
        /// With _force set, it then deletes the driver files and the service registry key, even if
        /// the uninstall step failed or threw. It returns 1 when the service exists but no INF is
        /// found in either folder, 10000 on an exception in the uninstall step, and 0 otherwise.
        /// The forced cleanup does not change the result.
        /// </summary>
        public static int UninstallPsgdFlt(String _pathInstallDir, String _bitDir, bool _force)
        {
            int _ret = 0;

            // アンインストール
            try
            {
                bool _isInstalled = false;
                ServiceController[] _scTable = null;

                try
                {
                    // psgdflt.sys STATE を取得する
                    _scTable = ServiceController.GetDevices();
                    // This is the same case-insensitive check as IsInstalled_psgdflt, but an error
                    // here is dropped without logging and simply reads as not installed.
                    _isInstalled = _scTable.Where((sc) => string.Compare(sc.ServiceName, "psgdflt", true) == 0).Count() > 0;
                }
                catch { }
                if (_scTable != null)
                {
                    foreach (ServiceController sc in _scTable)
                    {
                        sc.Close();
                    }
                }


                if (_isInstalled)
                {
                    // Run psgdflt.inf Uninstall
                    string _infPath = _pathInstallDir + ".old" + @"\" + _bitDir + @"\psgdflt.inf";

                    // The copy under the .old sibling folder is preferred, and the main folder is
                    // only the fallback. For example, with _pathInstallDir C:\Dir and _bitDir B,
                    // C:\Dir.old\B\psgdflt.inf is tried before C:\Dir\B\psgdflt.inf.
                    if (File.Exists(_infPath) == false)
                    {
                        _infPath = _pathInstallDir + @"\" + _bitDir + @"\psgdflt.inf";
                    }

                    if (File.Exists(_infPath))
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, _infPath + " is exist.");

                        string _args = @"syssetup, SetupInfObjectInstallAction DefaultUninstall 128 " + _infPath;
                        ProcessStartInfo _cmd = new ProcessStartInfo();
                        _cmd.FileName = "rundll32.exe";
                        _cmd.Arguments = _args;
                        _cmd.UseShellExecute = false;
                        _cmd.WindowStyle = ProcessWindowStyle.Hidden;
                        Process _proc = Process.Start(_cmd);
                        _proc.WaitForExit();
                    }
                    else
                    {
                        _ret = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                _ret = 10000;
            }

            if (_force)
            {
                // ファイルの削除
                try
                {
                    // Covers the installed system driver plus the driver package files in both the
                    // main and the .old folder. Each existing file gets one delete attempt, and
                    // the 1000 ms pause follows only a failed attempt.
                    string[] _driverFiles = {
                            System.Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\drivers\psgdflt.sys"),
                            _pathInstallDir + @"\" + _bitDir + @"\psgdflt.cat",
                            _pathInstallDir + @"\" + _bitDir + @"\psgdflt.inf",
                            _pathInstallDir + @"\" + _bitDir + @"\psgdflt.sys",
                            _pathInstallDir + @"\" + _bitDir + @"\psgdfltu.dll",
                            _pathInstallDir + ".old" + @"\" + _bitDir + @"\psgdflt.cat",
                            _pathInstallDir + ".old" + @"\" + _bitDir + @"\psgdflt.inf",
                            _pathInstallDir + ".old" + @"\" + _bitDir + @"\psgdflt.sys",
                            _pathInstallDir + ".old" + @"\" + _bitDir + @"\psgdfltu.dll"
                        };
                    foreach (string _driverFile in _driverFiles)
                    {
                        if (File.Exists(_driverFile))
                        {
                            int _result = DeleteFile(_driverFile, 1, 1000);
                            // The per-file result is only logged, so one locked file does not stop
                            // the remaining deletions.
                            App.logger.WriteLog(App.LogLevels.Debug, String.Format("{0} is exist. result={1}", _driverFile, _result));
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                }

                try
                {
                    // Removes the driver's service key. DeleteSubKeyTree with true would throw on
                    // a missing key, hence the check.
                    if (IsExistRegistry(TextDefine.LocalMachineServiceFilterPath))
                    {
                        App.logger.WriteLog(App.LogLevels.Debug, TextDefine.LocalMachineServiceFilterPath + " is exist.");
                        Registry.LocalMachine.DeleteSubKeyTree(TextDefine.LocalMachineServiceFilterPath, true);
                    }

                }
                catch (Exception ex)
                {
                    App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
                }
            }

            return _ret;
        }

        /// <summary>
        /// Scans D: through Z:, offsets 3 to 25 from A, and returns the highest letter not reported
        /// by Directory.GetLogicalDrives. For example, with C:, D: and Z: in use the result is Y:.
        /// If all of D: to Z: are taken it still returns Z:, and on an exception it returns null.
        /// </summary>
        public static string GetLastUnuseDriveLetter()
        {
            string _ret = null;

            try
            {
                String[] _list = Directory.GetLogicalDrives();
                List<String> _unUseList = new List<string>();
                for (int i = 0; i < _list.Length; i++)
                {
                    // GetLogicalDrives returns entries such as C:\, and trimming the backslash
                    // makes them comparable with the built form C:.
                    _list[i] = _list[i].TrimEnd('\\');
                }

                for (int _ch = 3; _ch < 26; _ch++)
                {
                    string DriveLetter = ((char)('A' + _ch)).ToString() + ":";
                    // The comparison ignores case, so a lower-case entry still marks the letter as
                    // used.
                    string _usedDrive = _list.FirstOrDefault((a) => string.Compare(a, DriveLetter, true) == 0);
                    if (_usedDrive == null)
                    {
                        _unUseList.Add(DriveLetter);
                    }
                }
                
                if (_unUseList.Count > 0)
                {
                    _ret = _unUseList.Last();
                }
                else
                {
                    _ret = "Z:";
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.Debug, ex.ToString());
            }
            return _ret;
        }
   }

}
