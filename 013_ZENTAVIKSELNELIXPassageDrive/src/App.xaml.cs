using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// The uninstaller's start. "/silent" runs UninstallSilentMain without a window; otherwise
    /// UninstallGUIMain is shown. The uninstall password hash is the one the installer stored.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The parameters PassageDriveSetup reads; the uninstaller sets Silent (command line) and
        /// Reboot (2: restart now, set by the last page's ENDNOW).
        /// </summary>
        public class Parameters
        {
            public int Silent;
            public int Reboot;
            public string CorpId = "";
            public string ServerName = "";
            public string ShareName = "";
            public string GroupName = "";
        }

        public static bool EnableWriteLog = true;
        public static bool EnableDeepLog = false;

        // Any mode other than 0 names an uninstall log.
        public static PassageDriveSetupLog logger = new PassageDriveSetupLog(1);

        public static string id = TextDefine.id;
        public static string familyName = TextDefine.familyName;
        public static string shortName = TextDefine.shortName;
        public static string fullName = TextDefine.fullName;

        /// <summary>
        /// The exe's folder.
        /// </summary>
        public static string ApplicationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static Parameters Params = new Parameters();

        /// <summary>
        /// SHA-256 (lowercase hex) of the uninstall password, as the installer wrote it; empty when
        /// none was set, and then no password is asked.
        /// </summary>
        public static string UninstallInfo = LoadUninstallInfo();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            int exitCode = 0;

            try
            {
                logger.WriteLogTitle();

                if (e.Args.Any(arg => string.Compare(arg, "/silent", true) == 0))
                {
                    Params.Silent = 1;
                }
                logger.WriteLog(LogLevels.Debug, string.Format("  Start Uninstall / Silent({0})", Params.Silent));

                if (Params.Silent != 0)
                {
                    UninstallSilentMain silent = new UninstallSilentMain();
                    if (silent.InitStatus == 0)
                    {
                        silent.Uninstall();
                        exitCode = silent.ExitCode;
                    }
                    else
                    {
                        exitCode = silent.InitStatus;
                    }
                }
                else
                {
                    // The window's exit code is taken after it closed; a window that failed to
                    // start exits with its InitStatus.
                    UninstallGUIMain window = new UninstallGUIMain();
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
                }

                logger.WriteLog(LogLevels.Debug, string.Format("  End Uninstall / ExitCode({0}) Reboot({1})", exitCode, Params.Reboot));

                if (Params.Reboot == 2)
                {
                    Reboot();
                }
            }
            catch (Exception error)
            {
                logger.WriteLog(LogLevels.DeepDebug, error.ToString());
                exitCode = 10000;
            }

            Shutdown(exitCode);
        }

        /// <summary>
        /// Reads HKLM SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive "UninstallInfo". A missing key
        /// or value gives "".
        /// </summary>
        public static string LoadUninstallInfo()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachinePassageDrivePath, false))
                {
                    if (key != null)
                    {
                        return Convert.ToString(key.GetValue(TextDefine.UninstallInfo, ""));
                    }
                }
            }
            catch (Exception error)
            {
                logger.WriteLog(LogLevels.DeepDebug, error.ToString());
            }
            return "";
        }
    }
}
