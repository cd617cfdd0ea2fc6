/*
 * Starts the installer process. Static initializers create the logger and pick the UI language,
 * and the static constructor fills the product identity fields from Utility.GetProductInfo.
 * OnStartup loads settings.ini and then, if it exists, setup.ini from the exe's folder into the
 * shared static Params and flags, so a key present in both takes setup.ini's value. A
 * "/autoupdate" argument runs the updater; otherwise the install window is shown modally.
 * Whichever path runs, its result becomes the exit code given to Shutdown, or a fixed failure code
 * if an exception was thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// The installer's start. The values the install runs with come from settings.ini beside the
    /// exe; "/autoupdate" (psgdsvc starts setup.exe so) runs the updater instead of the window.
    /// </summary>
    public partial class App : Application
    {
        // 敷設先 (settings.ini / registry WorkspaceLocation)
        public const int DeployType_LocalHDD = 0;
        public const int DeployType_RAMDrive = 1;
        public const int DeployType_VirtualDisk = 2;

        // 揮発性 (VolatileType)
        public const int VolatileType_Inunification = 0;
        public const int VolatileType_Volatile = 1;

        // ワークスペースモード (WorkspaceModeType)
        public const int WorkspaceMode_Multi = 0;
        public const int WorkspaceMode_Single = 1;

        // 同期対象ストレージ (WorkspaceType)
        public const int WorkspaceTypeOneDrive = 0;
        public const int WorkspaceTypeWFolder = 1;
        public const int WorkspaceTypeBoxDrive = 2;
        public const int WorkspaceTypeNotUse = 3;

        /// <summary>
        /// The install parameters. GUI pages and the silent run read and commit them here.
        /// </summary>
        public class Parameters
        {
            public int WorkspaceLocation;
            public int WorkspaceType;
            public int WorkspaceModeType;
            public int VolatileType;
            public int RAMDiskSize;
            public int Silent;
            public int Reboot;
            public int ExplorerAccessRestriction;
            public int MountStartType;
            public bool ManagementFolderEnable;
            /// <summary>
            /// String fields start as empty rather than null, so each holds a value before any
            /// settings file is read.
            /// </summary>
            public string CorpId = "";
            public string ServerName = "";
            public string ShareName = "";
            public string GroupName = "";
            public string WorkspaceName = "";
            public string UninstallInfo = "";
            public string RAMDiskDriveLetter = "";
            public string DestinationDrive = "";
        }

        /// <summary>
        /// Values of the deployed settings.ini that the pages show.
        /// </summary>
        public class SettingInfo
        {
            public int ExplorerAccessRestriction;
        }

        public static bool EnableWriteLog = true;
        public static bool EnableDeepLog = false;

        public static PassageDriveSetupLog logger = new PassageDriveSetupLog(0);

        public static string id;
        public static string familyName;
        public static string shortName;
        public static string fullName;

        /// <summary>
        /// The exe's folder: settings.ini and psgduserdata.zip are taken from here.
        /// </summary>
        public static string ApplicationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Only LCID 1041 selects Japanese and only 2052 selects Chinese; every other UI culture
        /// gets English.
        /// </summary>
        public static Language Lang = (System.Globalization.CultureInfo.CurrentUICulture.LCID == 1041) ? Language.Japanese :
            (System.Globalization.CultureInfo.CurrentUICulture.LCID == 2052) ? Language.Chinese : Language.English;

        public static Parameters Params = new Parameters();
        public static SettingInfo settingInfo = new SettingInfo();

        public static bool PreInstall = false;
        public static bool isExistSetupFile = false;
        public static bool isExistCorpId = false;
        public static bool EnableInputScreen = false;

        /// <summary>
        /// Static field initializers, including logger and Lang, run before this body. The product
        /// fields are therefore set before OnStartup or any other member uses them.
        /// </summary>
        static App()
        {
            (id, familyName, shortName, fullName) = Utility.GetProductInfo();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            int exitCode = 0;

            try
            {
                logger.WriteLogTitle();

                // settings.ini is read first so that setup.ini, read second, overrides any key
                // both files hold. Keys absent from setup.ini keep the settings.ini value because
                // each read uses the current field as its default.
                LoadSetupFile(ApplicationPath + "\\settings.ini");
                // psgdsvc stages setup.ini beside setup.exe for /autoupdate; its values come last.
                if (File.Exists(ApplicationPath + "\\setup.ini")) LoadSetupFile(ApplicationPath + "\\setup.ini");

                // The switch may appear at any position among the arguments and is matched without
                // case, so "/AutoUpdate" also selects the updater. No window is created on this
                // path.
                if (e.Args.Any(arg => string.Compare(arg, "/autoupdate", true) == 0))
                {
                    logger.WriteLog(LogLevels.Debug, "  Start AutoUpdate");
                    exitCode = new PassageDriveUpdate().Update();
                    logger.WriteLog(LogLevels.Debug, string.Format("  AutoUpdate / ExitCode({0})", exitCode));
                }
                else
                {
                    // The window's exit code is taken after it closed; a window that failed to
                    // start exits with its InitStatus.
                    InstallGUIMain window = new InstallGUIMain();
                    if (window.InitStatus == 0)
                    {
                        window.ShowDialog();
                        exitCode = window.ExitCode;
                    }
                    else
                    {
                        window.Close();
                        exitCode = window.InitStatus;
                    }

                    // Reboot is checked whether the window was shown or failed to initialise.
                    if (window.Reboot)
                    {
                        Reboot();
                    }
                }
            }
            catch (Exception error)
            {
                // Any exception from either path is logged only at the DeepDebug level and
                // replaced by exit code 10000. The process therefore still reaches Shutdown.
                logger.WriteLog(LogLevels.DeepDebug, error.ToString());
                exitCode = 10000;
            }

            Shutdown(exitCode);
        }

        /// <summary>
        /// Reads the setup's settings.ini with the code's own INI functions. [System] and [Option]
        /// hold the product settings (as deployed under ProgramData); [Setup] holds what only the
        /// installer takes (CorpId, WorkspaceType, DestinationDrive, UninstallInfo, Silent, Reboot,
        /// EnableInputScreen, PreInstall). A missing file leaves every value as it is.
        /// </summary>
        public static void LoadSetupFile(string _path)
        {
            // This is set on every call. After OnStartup it is true when either settings.ini or
            // setup.ini existed.
            isExistSetupFile = File.Exists(_path);
            if (!isExistSetupFile)
            {
                return;
            }

            // Every read passes the field's current value as its default, so a key missing from
            // this file leaves what an earlier file set.
            Params.WorkspaceModeType = ReadInt("System", "WorkspaceModeType", Params.WorkspaceModeType, _path);
            Params.WorkspaceName = ReadString("System", "WorkspaceName", Params.WorkspaceName, _path);
            Params.WorkspaceLocation = ReadInt("System", "WorkspaceLocation", Params.WorkspaceLocation, _path);
            Params.VolatileType = ReadInt("System", "VolatileType", Params.VolatileType, _path);
            Params.RAMDiskSize = ReadInt("System", "RAMDiskSize", Params.RAMDiskSize, _path);
            Params.RAMDiskDriveLetter = ReadString("System", "RAMDiskDriveLetter", Params.RAMDiskDriveLetter, _path);
            Params.MountStartType = ReadInt("System", "MountStartType", Params.MountStartType, _path);
            // This key is read from [Init], not [System], and is copied into settingInfo so both
            // hold the same value.
            Params.ExplorerAccessRestriction = ReadInt("Init", "ExplorerAccessRestriction", Params.ExplorerAccessRestriction, _path);
            settingInfo.ExplorerAccessRestriction = Params.ExplorerAccessRestriction;
            // Unlike the fields above, this has no carried-over default. A file without LogLevel,
            // or with any value other than DeepDebug in any case, sets it to false, so setup.ini
            // can switch off what settings.ini turned on.
            EnableDeepLog = string.Compare(ReadString("System", "LogLevel", "", _path), "DeepDebug", true) == 0;

            Params.ServerName = ReadString("Option", "ServerName", Params.ServerName, _path);
            Params.ShareName = ReadString("Option", "ShareName", Params.ShareName, _path);
            Params.GroupName = ReadString("Option", "GroupName", Params.GroupName, _path);
            // True only when both ServerName and ShareName are non-empty after trimming; a server
            // without a share leaves it false.
            Params.ManagementFolderEnable = Params.ServerName.Length > 0 && Params.ShareName.Length > 0;

            Params.CorpId = ReadString("Setup", "CorpId", Params.CorpId, _path);
            Params.WorkspaceType = ReadInt("Setup", "WorkspaceType", Params.WorkspaceType, _path);
            Params.DestinationDrive = ReadString("Setup", "DestinationDrive", Params.DestinationDrive, _path);
            Params.UninstallInfo = ReadString("Setup", "UninstallInfo", Params.UninstallInfo, _path);
            Params.Silent = ReadInt("Setup", "Silent", Params.Silent, _path);
            Params.Reboot = ReadInt("Setup", "Reboot", Params.Reboot, _path);
            // Any non-zero integer turns these on. A 0, a missing key or text that does not parse
            // gives false, whatever an earlier file set.
            EnableInputScreen = ReadInt("Setup", "EnableInputScreen", 0, _path) != 0;
            PreInstall = ReadInt("Setup", "PreInstall", 0, _path) != 0;
            // Derived after the read and trim, so a CorpId of only spaces counts as absent.
            isExistCorpId = Params.CorpId.Length > 0;

            logger.WriteLog(LogLevels.Debug, string.Format("  Setup file={0} CorpId={1} Silent={2} WorkspaceLocation={3}", _path, Params.CorpId, Params.Silent, Params.WorkspaceLocation));
        }

        private static string ReadString(string _section, string _key, string _default, string _path)
        {
            // The buffer's capacity of 1024 characters is the size handed to the profile call.
            StringBuilder sb = new StringBuilder(1024);
            Utility.GetPrivateProfileString(_section, _key, _default, sb, (uint)sb.Capacity, _path);
            // Surrounding spaces are trimmed, so "  1  " reads as "1" and a blank value as "".
            return sb.ToString().Trim();
        }

        private static int ReadInt(string _section, string _key, int _default, string _path)
        {
            int value;
            // The default goes in as text, and the int default comes back when parsing fails:
            // "abc" or an empty value yields _default.
            return int.TryParse(ReadString(_section, _key, _default.ToString(), _path), out value) ? value : _default;
        }
    }
}
