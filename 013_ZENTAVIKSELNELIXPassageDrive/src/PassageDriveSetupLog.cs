/*
 * Writes an install or uninstall log to a timestamped text file in the system temp folder. The
 * constructor fixes the file path once, so every write from one instance goes to the same file.
 * Each call opens the file in append mode, writes, and closes it again. WriteLogTitle adds a
 * banner with the assembly version, and WriteLog adds timestamped lines. Both honour the App
 * logging flags and return 10000 if writing fails.
 */
using System;
using System.Reflection;
using System.IO;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class PassageDriveSetupLog
    {
        /// <summary>
        /// 0 selects install naming and banner, and any other value selects uninstall.
        /// </summary>
        private int SetupMode = -1;

        private String AsmVer = "";
        private String LogPath = "";
        private String LogFileName = "";

        public PassageDriveSetupLog(int _SetupMode)
        {
            try
            {
                // 非管理者権限では環境変数のTEMPは読めないので Windowsから直で指定
                SetupMode = _SetupMode;

                Assembly asm = Assembly.GetExecutingAssembly();
                AsmVer = asm.GetName().Version.ToString();

                DateTime dt = DateTime.Now;
                // Builds a 14-digit, zero-padded local time with one-second resolution, so hour 9
                // becomes "09" and two instances created in the same second share one file name.
                String timestr = String.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}",
                                       dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
                // The trailing backslash lets LogFileName be appended to the path directly.
                LogPath = System.Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentSystemRootTempPath + "\\");
                if (SetupMode == 0)
                {
                    LogFileName = "PassageDrive_InstallLog_" + timestr + ".txt";
                }
                else
                {
                    LogFileName = "PassageDrive_UninstallLog_" + timestr + ".txt";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gated only by EnableWriteLog, with no level check, and returns 0 when logging is off.
        /// </summary>
        public int WriteLogTitle()
        {
            int rc = 0;
            StreamWriter sw = null;

            if (App.EnableWriteLog == false)
            {
                return rc;
            }
            try
            {
                // Append mode creates the file on the first write and keeps the banner and later
                // lines together across separate calls.
                sw = new StreamWriter(LogPath + LogFileName, true);
                if (sw != null)
                {
                    if (SetupMode == 0)
                    {
                        sw.WriteLine("");
                        sw.WriteLine("--------------------------------------------------");
                        sw.WriteLine("  Passage Drive Installer    Ver." + AsmVer);
                        sw.WriteLine("      Example Leasing Company");
                        sw.WriteLine("--------------------------------------------------");
                        sw.WriteLine("");
                    }
                    else
                    {
                        sw.WriteLine("");
                        sw.WriteLine("--------------------------------------------------");
                        sw.WriteLine("  Passage Drive Uninstaller    Ver." + AsmVer);
                        sw.WriteLine("      Example Leasing Company");
                        sw.WriteLine("--------------------------------------------------");
                        sw.WriteLine("");
                    }
                }
            }
            catch
            {
                rc = 10000;
            }

            // The writer is closed on both the success and failure paths, and is null only if
            // opening the file threw.
            if (sw != null)
            {
                sw.Close();
            }

            return rc;
        }

        /// <summary>
        /// None is never written, Debug needs EnableWriteLog, DeepDebug needs EnableDeepLog, and
        /// any other level is always written.
        /// </summary>
        public int WriteLog(App.LogLevels level, String _Message)
        {
            int rc = 0;
            StreamWriter sw = null;

            if (level == App.LogLevels.None)
            {
                return rc;
            }

            if (level == App.LogLevels.Debug)
            {
                if (App.EnableWriteLog == false)
                {
                    return rc;
                }
            }
            if (level == App.LogLevels.DeepDebug)
            {
                if (App.EnableDeepLog == false)
                {
                    return rc;
                }
            }
            try
            {
                DateTime dt = DateTime.Now;
                // Uses the same second-resolution format as the file name and puts a comma before
                // the message, so lines written within one second share the same stamp.
                String timestr = String.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}",
                                       dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);

                sw = new StreamWriter(LogPath + LogFileName, true);
                if (sw != null)
                {
                    sw.WriteLine(timestr + "," + _Message);
                }
            }
            catch
            {
                rc = 10000;
            }

            if (sw != null)
            {
                sw.Close();
            }

            return rc;
        }
    }
}
