using System;
using System.Diagnostics;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// What the uninstaller's App shares with the installer's (setup.csproj links this file): the
    /// language and log-level enums, which the linked install log uses too, and the restart.
    /// </summary>
    public partial class App
    {
        public enum Language
        {
            Japanese = 0,
            English,
            Chinese,
        }

        /// <summary>
        /// None is the level PassageDriveSetupLog never writes.
        /// </summary>
        public enum LogLevels
        {
            None,
            Debug,
            DeepDebug,
        }

        /// <summary>
        /// Restarts Windows with Shutdown.exe.
        /// </summary>
        private static void Reboot()
        {
            try
            {
                ProcessStartInfo psiShutdown = new ProcessStartInfo();
                psiShutdown.FileName = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\Shutdown.exe");
                psiShutdown.Arguments = "-r -t 0 -d p:4:2 -f";
                psiShutdown.CreateNoWindow = true;
                psiShutdown.UseShellExecute = false;
                psiShutdown.WindowStyle = ProcessWindowStyle.Hidden;
                logger.WriteLog(LogLevels.Debug, "  Execute Shutdown");
                Process.Start(psiShutdown);
            }
            catch (Exception error)
            {
                logger.WriteLog(LogLevels.DeepDebug, error.ToString());
            }
        }
    }
}
