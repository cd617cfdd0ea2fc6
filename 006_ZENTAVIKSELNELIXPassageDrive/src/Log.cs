using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    // Where several names share a value, the name with the number is the one ToString() gives
    // (it is placed where Enum.ToString() looks it up). Keep that when adding names.
    /// <summary>
    /// Order matters: a message is kept when its level is not above the configured one.
    /// The configured level (settings.ini LogLevel) is always one of the first names.
    /// </summary>
    public enum LogLevels
    {
        None = 0,
        Info = Normal,
        Information = Normal,
        Level1 = Normal,
        FrequentlyUsed = Normal,
        LOG_INFO = Normal,
        LOG_WARNING = Normal,
        LogLevelInformation = Normal,
        Error = Normal,
        MustCheck = Normal,
        Normal = 1,
        Forefront = Normal,
        DEBUG = Debug,
        Level2 = Debug,
        InnerStartAndFinish = Debug,
        LOG_DETAIL = Debug,
        Debug = 2,
        Middle = Debug,
        DebugL2 = DeepDebug,
        DeepDebug = 3,
        ForTroubleInvestigation = DeepDebug,
        High = DeepDebug,
    }

    public enum LogTypes
    {
        Start = Enter,
        ProcIn = Enter,
        IN = Enter,
        In = Enter,
        MethodStart = Enter,
        ProcessStart = Enter,
        BEGIN = Enter,
        Method = Enter,
        Enter = 0,
        ERROR = Error,
        Error = 1,
        Info = Information,
        Inform = Information,
        Message = Information,
        BASIC = Information,
        MethodInternal = Information,
        Normal = Information,
        Information = 2,
        Nomal = Information,
        Exception = 3,
        End = Exit,
        ProcOut = Exit,
        OUT = Exit,
        Out = Exit,
        MethodEnd = Exit,
        ProcessExit = Exit,
        Exit = 4,
        Finish = Exit,
        END = Exit,
        Domain = 5,
        Retry = 6,
        Return = 7,
        ReturnCode = Return,
        ReturnValue = Return,
        MethodArguments = 8,
        Warning = 9,
    }

    /// <summary>
    /// Appends lines to daily files in the Log folder: the system account writes
    /// Env.DataDir\Log\s_yyyyMMdd.txt, other users Env.CurrentUserDataDir\Log\u_yyyyMMdd.txt
    /// (psgdsvc collects these). Debug and DeepDebug lines go to the dbg files. The level comes
    /// from Settings.SystemLogLevel. Write swallows every failure, so a logging error never
    /// reaches its caller.
    /// </summary>
    public class Log
    {
        public static void Write(LogLevels LogLevel, LogTypes LogType, int Result = 0, string Message = null, [CallerMemberName] string callerMemberName = "")
        {
            try
            {
                var configuredLevel = Settings.SystemLogLevel;

                if (configuredLevel == LogLevels.None)
                {
                    return;
                }

                // Higher values are more verbose. With Debug configured, Normal and Debug messages
                // are kept and DeepDebug is dropped.
                if (LogLevel <= configuredLevel)
                {
                    var processname = Process.GetCurrentProcess().ProcessName;

                    // Fields are process,caller,type,status,message. Commas inside message are not
                    // escaped.
                    string msg = processname + "," + callerMemberName + "," + LogType.ToString() + "," + Result.ToString() + "," + Message;

                    var now = DateTime.Now;
                    var date = now.ToString("yyyyMMdd");

                    var logpath = default(string);
                    var logname = default(string);

                    if (Env.User.IsSystem)
                    {
                        logpath = Env.DataDir.ExpandPathWithoutBackslash;
                        logname = "s_";
                    }
                    else
                    {
                        logpath = Env.CurrentUserDataDir.ExpandPathWithoutBackslash;
                        logname = "u_";
                    }

                    logpath += @"\Log\";
                    if (Directory.Exists(logpath) == false)
                    {
                        Directory.CreateDirectory(logpath);
                    }

                    if (LogLevel < LogLevels.Debug)
                    {
                        // Normal messages also go to the dbg file when debugging is on, so the dbg
                        // file holds the full stream.
                        SELNELIXFramework.Log.WriteLogFile(now, logpath + logname + date + ".txt", msg);

                        if (configuredLevel >= LogLevels.Debug)
                        {
                            SELNELIXFramework.Log.WriteLogFile(now, logpath + "dbg" + logname + date + ".txt", msg);
                        }
                    }
                    else
                    {
                        SELNELIXFramework.Log.WriteLogFile(now, logpath + "dbg" + logname + date + ".txt", msg);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A bool status is written as 1 (true) or 0 (false).
        /// </summary>
        public static void Write(LogLevels LogLevel, LogTypes LogType, bool Result, string Message = null, [CallerMemberName] string callerMemberName = "")
        {
            Write(LogLevel, LogType, Convert.ToInt32(Result), Message, callerMemberName);
        }

        public static void Write(LogLevels LogLevel, LogTypes LogType, PsgdErr Result, string Message = null, [CallerMemberName] string callerMemberName = "")
        {
            Write(LogLevel, LogType, (int)Result, Message, callerMemberName);
        }

        /// <summary>
        /// Message only; the status is 0.
        /// </summary>
        public static void Write(LogLevels level, LogTypes type, string message, [CallerMemberName] string callerMemberName = "")
        {
            Write(level, type, 0, message, callerMemberName);
        }

        /// <summary>
        /// The form called with the named argument msg.
        /// </summary>
        public static void Write(LogLevels level, LogTypes type, int status, object msg, [CallerMemberName] string callerMemberName = "")
        {
            Write(level, type, status, msg?.ToString(), callerMemberName);
        }

        public static void WriteException(int status, Exception ex, [CallerMemberName] string callerMemberName = "")
        {
            var configuredLevel = Settings.SystemLogLevel;

            // Exceptions are recorded only at Debug or DeepDebug. DeepDebug records ToString with
            // the stack trace; Debug records only the message.
            if (configuredLevel == LogLevels.None || configuredLevel == LogLevels.Normal)
            {
                return;
            }

            // Logged at the configured level itself, so it always passes the level check in Write.
            Write(configuredLevel, LogTypes.Exception, status, (configuredLevel == LogLevels.DeepDebug) ? ex.ToString() : ex.Message, callerMemberName);
        }
    }
}
