/*
 * Writes one comma-separated line per call to a daily text file, filtered by Env.SystemLogLevel.
 * Write builds the line from the process name, calling member, type, status and message, and picks
 * the system or per-user Log folder. It hands the line to WriteLogFile, which prefixes the time
 * and appends it without the caller waiting. WriteException turns an exception into a Write call
 * at the current system level.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;

namespace SELNELIXFramework
{
    public class Log
    {
        public static void Write(LogLevels level, LogTypes type, int status = 0, string message = null, [CallerMemberName] string callerMemberName = "")
        {
            try
            {
                var systemLevel = Env.SystemLogLevel;

                if (systemLevel == LogLevels.None)
                {
                    return;
                }

                // Lower values are more important: at system level Debug, Normal and Debug entries
                // pass and DeepDebug entries are dropped.
                if (level <= systemLevel)
                {
                    var processname = Process.GetCurrentProcess().ProcessName;

                    string msg = processname + "," + callerMemberName + "," + type.ToString() + "," + status.ToString() + "," + message;
                    
                    var now = DateTime.Now;
                    var date = now.ToString("yyyyMMdd");

                    var logpath = default(string);
                    var logname = default(string);

                    if (Env.User.IsSystem)
                    {
                        logpath = Env.DataDir;
                        logname = "s_";
                    }
                    else
                    {
                        logpath = Env.CurrentUserDataDir;
                        logname = "u_";
                    }

                    logpath += @"\Log\";
                    if (Directory.Exists(logpath) == false)
                    {
                        Directory.CreateDirectory(logpath);
                    }

                    // ログ出力
                    if (level < LogLevels.Debug)
                    {
                        // Normal entries go to the main s_ or u_ file named by date. Once the
                        // system level is Debug or higher they are copied into the dbg file as
                        // well, so that file holds the full sequence.
                        WriteLogFile(now, logpath + logname + date + ".txt", msg);

                        if (systemLevel >= LogLevels.Debug)
                        {
                            WriteLogFile(now, logpath + "dbg" + logname + date + ".txt", msg);
                        }
                    }
                    else
                    {
                        // Debug and DeepDebug entries go only to the dbg file.
                        WriteLogFile(now, logpath + "dbg" + logname + date + ".txt", msg);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The caller does not wait for the write to finish. Any failure to open or write the file
        /// drops the line without notice.
        /// </summary>
        public async static void WriteLogFile(DateTime logDate, string filePath, string message)
        {
            try
            {
                using (StreamWriter log = new StreamWriter(filePath, true, Encoding.UTF8))
                {
                    try
                    {
                        string data = logDate.ToString("HH:mm:ss.fff") + "," + message;

                        await log.WriteLineAsync(data);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        public static void WriteException(int status, Exception ex, [CallerMemberName] string callerMemberName = "")
        {
            var systemLevel = Env.SystemLogLevel;

            if (systemLevel == LogLevels.None || systemLevel == LogLevels.Normal)
            {
                return;
            }

            // Logging at the system level itself always passes Write's filter. DeepDebug records
            // the full ToString with the stack trace; Debug records only the message.
            Write(systemLevel, LogTypes.Exception, status, (systemLevel == LogLevels.DeepDebug) ? ex.ToString() : ex.Message, callerMemberName);
        }
    }
}
