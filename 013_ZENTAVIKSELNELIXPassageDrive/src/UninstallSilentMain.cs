/*
 * Runs the uninstall without any UI. The constructor creates a PassageDriveSetup and sets
 * InitStatus to 1 when that object reports a nonzero InitStatus. Uninstall must be called
 * afterwards; it stores the result as a process-style ExitCode.
 */
using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class UninstallSilentMain
    {
        public int InitStatus = 0;
        public int ExitCode = 0;
        private const int ExitCodeBase = 50;
        public bool Reboot = false;
        private PassageDriveSetup setup;

        public UninstallSilentMain()
        {
            try
            {
                setup = new PassageDriveSetup();
                if (setup.InitStatus != 0)
                {
                    InitStatus = 1;
                }
            }
            catch (Exception ex)
            {
                // If setup creation throws, setup stays null and InitStatus stays 0, so a later
                // Uninstall call lands in its catch and returns 200.
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
        }
        public void Uninstall()
        {
            // Completion status of silent uninstallation
            // result = 0 : Success
            // result > 0 : Failure
            try
            {
                ExitCode = setup.PassageDriveUninstall();

                // Positive failures are shifted by 50, e.g. a setup result of 3 becomes 53; zero
                // and negative results pass through unchanged.
                if (ExitCode > 0)
                {
                    // To distinguish them from the uinstaller GUI
                    ExitCode = ExitCodeBase + ExitCode;
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                ExitCode = 200;
            }
        }
    }
}
