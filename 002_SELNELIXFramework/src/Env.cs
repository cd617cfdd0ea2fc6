/*
 * Holds process-wide settings for the framework. The static constructor resolves the current user,
 * a shared data directory and a per-user directory: a System subfolder for the system account,
 * otherwise a folder named by the user's SID. It then reads settings.ini to set SystemLogLevel.
 * Log reads SystemLogLevel, User, DataDir and CurrentUserDataDir from here, so the first use of
 * any Env member runs this setup. OverwriteLogLevel is separate: it reads and writes a LogLevel
 * value under a local-machine registry key on each access, and Env does not copy it into
 * SystemLogLevel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32;

namespace SELNELIXFramework
{
    /// <summary>
    /// SystemLogLevel starts at None in Load and is raised only by a LogLevel entry in the [System]
    /// section. It is publicly settable, and Log reads it on every call.
    /// </summary>
    public static class Env
    {
        /// <summary>
        /// システムのログレベル
        /// </summary>
        static public LogLevels SystemLogLevel { get; set; }

        /// <summary>
        /// ログレベルの上書き
        /// </summary>
        static public LogLevels? OverwriteLogLevel
        {
            // Each get opens the registry again; nothing is cached.
            get { return GetterOverwriteLogLevel(); }
            // Writing null deletes the stored value; writes only take place when the process runs
            // as the system account.
            set { SetterOverwriteLogLevel(value); }
        }

        /// <summary>
        /// 共通データ格納ディレクトリ
        /// </summary>
        static public string DataDir { get; private set; }

        /// <summary>
        /// ユーザ毎のデータ格納ディレクトリ
        /// </summary>
        static public string CurrentUserDataDir { get; private set; }

        /// <summary>
        /// ユーザ情報
        /// </summary>
        static public User User { get; private set; }

        /// <summary>
        /// スタティックコンストラクタ
        /// </summary>
        static Env()
        {
            // User must exist first, because the directory choice below depends on User.IsSystem
            // and User.Sid.
            User = new User();

            // DataDir holds settings.ini and, for the system account, the Log folder.
            DataDir = Environment.ExpandEnvironmentVariables(PROGRAMDATA);

            if (User.IsSystem)
            {
                CurrentUserDataDir = Environment.ExpandEnvironmentVariables(PROGRAMDATA + @"\System");
            }
            else
            {
                // The SID is appended after expansion. If User.Load failed and Sid is null, the
                // concatenation adds nothing and the path ends at \Users\.
                CurrentUserDataDir = Environment.ExpandEnvironmentVariables(PROGRAMDATA + @"\Users\") + User.Sid;
            }

            // Loading failures are swallowed so the type still initialises; SystemLogLevel keeps
            // whatever Load had set by then.
            try
            {
                Load();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// レジストリキー
        /// </summary>
        public const string REG_SOFTWARE = @"Software\ZENTAVIK\Flex Work Place\SELNELIXFramework";

        /// <summary>
        /// データ格納ディレクトリ
        /// </summary>
        public const string PROGRAMDATA = @"%ProgramData%\ZENTAVIK\Flex Work Place\SELNELIXFramework";

        /// <summary>
        /// 設定の取得
        /// </summary>
        /// <returns></returns>
        private static int Load()
        {
            // Trims whitespace and strips one pair of surrounding double quotes, so "Debug"
            // becomes Debug. A lone quote character or an empty pair both become an empty string,
            // because both start and end with a quote but are shorter than 3.
            string trim(string v)
            {
                string _v = v.Trim();

                if (_v.StartsWith("\"") && _v.EndsWith("\""))
                {
                    if (_v.Length >= 3)
                    {
                        _v = _v.Substring(1, (_v.Length - 2));
                    }
                    else
                    {
                        _v = "";
                    }
                }

                return _v;
            }

            var result = 0;
            var path = DataDir + @"\settings.ini";

            // Reset first, so a missing file, a file without a LogLevel key or a read failure
            // leaves logging off.
            SystemLogLevel = LogLevels.None;

            try
            {
                if (File.Exists(path))
                {
                    var settings = new Dictionary<string, string>();

                    using (var sr = new StreamReader(path))
                    {
                        // section is 1 inside [System] and 0 before the first header or in any
                        // other section; only section 1 lines are collected.
                        int section = 0;

                        while (!sr.EndOfStream)
                        {
                            var line = sr.ReadLine();

                            if (line == null)
                            {
                                break;
                            }

                            line = line.Trim();

                            // Blank lines are skipped, as are comment lines starting with #, // or
                            // '.
                            if (line.Length > 0)
                            {
                                if (line.StartsWith("#"))
                                {
                                    continue;
                                }
                                if (line.StartsWith("//"))
                                {
                                    continue;
                                }
                                if (line.StartsWith("'"))
                                {
                                    continue;
                                }

                                // The header must be the whole trimmed line and is matched
                                // case-insensitively, so [system] counts but [ System ] does not.
                                if (line.StartsWith("[") && line.EndsWith("]"))
                                {
                                    if (string.Compare("[System]", line, true) == 0)
                                    {
                                        section = 1;
                                    }
                                    else
                                    {
                                        section = 0;
                                    }
                                    continue;
                                }

                                // These nested checks together mean section equals 1.
                                if (section >= 1)
                                {
                                    if (section <= 1)
                                    {
                                        if (section >= 1)
                                        {
                                            if (section <= 1)
                                            {
                                                string key = null;
                                                string value = null;

                                                // Splits at the first '=' only, so a value may
                                                // itself contain '='. A line without '=' gives one
                                                // part and is ignored. Example: LogLevel = "Debug"
                                                // yields key LogLevel and value Debug.
                                                var parts = line.Split(new char[] { '=' }, 2);
                                                if (parts.Length == 2)
                                                {
                                                    key = trim(parts[0]);
                                                    value = trim(parts[1]);
                                                }

                                                if (key != null)
                                                {
                                                    if (value != null)
                                                    {
                                                        switch (section)
                                                        {
                                                            default:
                                                                break;

                                                            case 1:
                                                                // Add throws on a key repeated with the same case.
                                                                // The outer catch then ends the whole read with
                                                                // SystemLogLevel still None.
                                                                settings.Add(key, value);
                                                                break;
                                                        }
                                                    }
                                                }
                                                continue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // システム
                    if (settings.Count > 0)
                    {
                        // Every key equal to LogLevel, ignoring case, is applied; other keys have
                        // no effect here.
                        foreach (var pair in settings)
                        {
                            if (string.Compare(pair.Key, "LogLevel", true) == 0)
                            {
                                try
                                {
                                    SystemLogLevel = LogLevels.Normal;

                                    var val = pair.Value.Trim();

                                    // Matching ignores case. Empty or None turns logging off, and
                                    // Normal, Debug or DeepDebug select that level. Any other text
                                    // falls back to Normal, so TRACE or verbose both give Normal.
                                    if (val.Length == 0 || string.Compare(val, "None", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.None;
                                    }
                                    else if (string.Compare(val, "Normal", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.Normal;
                                    }
                                    else if (string.Compare(val, "Debug", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.Debug;
                                    }
                                    else if (string.Compare(val, "DeepDebug", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.DeepDebug;
                                    }
                                    else
                                    {
                                        SystemLogLevel = LogLevels.Normal;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Write(LogLevels.DeepDebug, LogTypes.Exception, e.HResult, e.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// ログレベルを取得する(ローカルマシンレジストリ)
        /// </summary>
        /// <returns></returns>
        private static LogLevels? GetterOverwriteLogLevel()
        {
            // null means no override. It is returned when the key or value is missing, when the
            // stored number is negative, or when reading throws.
            var level = default(LogLevels?);

            RegistryKey softKey = null;
            try
            {
                softKey = Registry.LocalMachine.OpenSubKey(REG_SOFTWARE);
                if (softKey != null)
                {
                    // An absent value yields the default -1. The boxed int is cast straight to
                    // LogLevels, so a number above DeepDebug (3) comes back unchanged, while a
                    // non-DWORD value throws and is logged.
                    level = (LogLevels)softKey.GetValue("LogLevel", -1);
                    // -1 falls below None (0) and is therefore treated as absent.
                    if (level < LogLevels.None)
                    {
                        level = null;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevels.DeepDebug, LogTypes.Exception, e.HResult, e.Message);
            }
            // The key is closed outside the try, so it is released even when reading threw.
            if (softKey != null)
            {
                softKey.Close();
            }

            return level;
        }

        /// <summary>
        /// ログレベルを設定する(ローカルマシンレジストリ)
        /// </summary>
        /// <param name="level"></param>
        private static void SetterOverwriteLogLevel(LogLevels? level)
        {
            RegistryKey softKey = null;

            try
            {
                // USERsではエラーになるので、システムの場合に処理する
                //  canceled by SYSTEM
                // Error 5: アクセスが拒否されました。

                if (User.IsSystem == false)
                {
                    return;
                }

                // Opens the key for writing, creating it if it is missing.
                softKey = Registry.LocalMachine.CreateSubKey(REG_SOFTWARE, true);
                if (softKey != null)
                {
                    if (level == null)
                    {
                        // false means no exception when the value is already absent.
                        softKey.DeleteValue("LogLevel", false);
                    }
                    else
                    {
                        // A level equal to SystemLogLevel is not written unless a value is
                        // already stored, in which case that value is replaced.
                        if (level != SystemLogLevel || softKey.GetValue("LogLevel") != null)
                        {
                            // Stored as a DWORD holding the enum's number, the form the getter
                            // casts back; Debug is written as 2.
                            softKey.SetValue("LogLevel", (int)level, RegistryValueKind.DWord);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevels.DeepDebug, LogTypes.Exception, e.HResult, e.Message);
            }
            if (softKey != null)
            {
                softKey.Close();
            }
        }
    }
}
