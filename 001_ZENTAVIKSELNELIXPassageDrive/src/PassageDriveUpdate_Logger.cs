/*
 * Writes a plain-text update log. The constructor fixes one timestamped file path and the assembly
 * version, and each write call then appends to that file by opening a new StreamWriter and closing
 * it again. Nothing is written unless a folder was given and App.EnableWriteLog is true, and I/O
 * errors are swallowed so logging does not interrupt the caller.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class PassageDriveUpdate_Logger
    {
        private String AsmVer = "";
        private String LogPath = "";

        /// <summary>
        /// The file name embeds _dt as yyyyMMddHHmmss, so runs started in different seconds get
        /// separate files. A null or empty _path leaves LogPath empty, which turns every later
        /// write into a no-op.
        /// </summary>
        public PassageDriveUpdate_Logger(String _path, DateTime _dt)
        {
            try
            {
                String _dateTime = _dt.ToString("yyyyMMddHHmmss");

                if (_path != null && _path.Length > 0)
                {
                    LogPath = _path + "\\PassageDrive_UpdateLog_" + _dateTime + ".txt";
                }

                Assembly assembly = Assembly.GetExecutingAssembly();
                AsmVer = assembly.GetName().Version.ToString();
            }
            catch { }
        }

        public void WriteLogTitle()
        {
            StreamWriter streamWriter = null;

            if (LogPath == null || LogPath.Length <= 0 || App.EnableWriteLog != true)
            {
                return;
            }

            try
            {
                // Append mode keeps earlier entries, and the writer is closed right after, so each
                // call holds the file only briefly.
                streamWriter = new StreamWriter(LogPath, true);
                if (streamWriter != null)
                {
                    streamWriter.WriteLine("");
                    streamWriter.WriteLine("--------------------------------------------------");
                    streamWriter.WriteLine("  Passage Drive Updater    Ver." + AsmVer);
                    streamWriter.WriteLine("      Example Device Services Corporation");
                    streamWriter.WriteLine("--------------------------------------------------");
                    streamWriter.WriteLine("");
                }
            }
            catch { }

            if (streamWriter != null)
                streamWriter.Close();
        }

        public void WriteLog(App.LogLevels level, String _msg)
        {
            StreamWriter streamWriter = null;

            if (LogPath == null || LogPath.Length <= 0)
            {
                return;
            }

            if (App.EnableWriteLog != true)
            {
                return;
            }

            if (level == App.LogLevels.Debug && App.EnableWriteLog != true)
            {
                return;
            }
            // DeepDebug lines need App.EnableDeepLog as well as EnableWriteLog.
            if (level == App.LogLevels.DeepDebug && App.EnableDeepLog != true)
            {
                return;
            }

            try
            {
                String _dateTime = DateTime.Now.ToString("HH:mm:ss");

                streamWriter = new StreamWriter(LogPath, true);
                if (streamWriter != null)
                {
                    streamWriter.WriteLine(_dateTime + "," + _msg);
                }
            }
            catch { }

            if (streamWriter != null)
                streamWriter.Close();
        }
    }
}
