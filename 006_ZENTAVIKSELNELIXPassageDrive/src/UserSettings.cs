/*
 * Stores per-user settings as key/value text in the "Settings" section of usersettings.ini, which
 * sits in the current user's data directory and is read and written through Utility's
 * profile-string helpers. Each public property maps one setting to a typed getter and setter.
 * Booleans are parsed from 0/1/True/False text. Integer pairs are stored as "(a,b)" text and pass
 * through the string helpers. Every helper leaves the file alone when the current user is the
 * system account, so reads then return null and writes do nothing. Errors are logged and turned
 * into null instead of being thrown, so callers treat null as "not set".
 */
using System;
using System.Collections.Generic;
using System.Text;
using Log = ZENTAVIK.SELNELIX.PassageDrive.Log;
using LogLevels = ZENTAVIK.SELNELIX.PassageDrive.LogLevels;
using LogTypes = ZENTAVIK.SELNELIX.PassageDrive.LogTypes;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// ユーザ設定クラス
    /// </summary>
    public static class UserSettings
    {
        #region パブリック プロパティ

        /// <summary>
        /// ユーザID
        /// </summary>
        public static string UserId
        {
            get
            {
                // On first access a missing ID is generated and saved inside GetUserId, so later
                // reads return the same value once that write has succeeded.
                return GetUserId();
            }
        }

        /// <summary>
        /// 文字盤を表示する?
        /// </summary>
        public static bool? ShowPlate
        {
            get
            {
                // Null means one of four things: the key is missing, its value is blank, its text
                // is not a recognised boolean, or the file could not be read.
                return GetBool("ShowPlate");
            }
            set
            {
                // Assigning null writes an empty value, which later reads as null.
                SetBool("ShowPlate", value);
            }
        }

        /// <summary>
        /// 文字盤のサイズ
        /// </summary>
        public static (int, int)? PlateSize
        {
            get
            {
                return GetTuple2("PlateSize");
            }
            set
            {
                // Assigning null leaves any stored value untouched, because SetTuple2 writes only
                // when a value is present.
                SetTuple2("PlateSize", value);
            }
        }

        /// <summary>
        /// 文字盤の位置
        /// </summary>
        public static (int, int)? PlateLocation
        {
            get
            {
                return GetTuple2("PlateLocation");
            }
            set
            {
                SetTuple2("PlateLocation", value);
            }
        }

        #endregion

        #region プライベート メソッド

        /// <summary>
        /// bool型の引数を返します。
        /// </summary>
        /// <param name="paramName">パラメータ名</param>
        /// <returns>bool型の値</returns>
        private static bool? GetBool(string paramName)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetBool");

            bool? result = null;

            string filePath = null;

            // When the current user is the system account, the file is not opened and the result
            // stays null.
            if (!Env.User.IsSystem)
            {
                try
                {
                    filePath = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + @"\usersettings.ini";

                    StringBuilder sb = new StringBuilder(1024);
                    // The empty default means a missing key leaves the buffer empty, and the blank
                    // check below treats that the same as an unset value.
                    Utility.GetPrivateProfileString("Settings", paramName, "", sb, (uint)sb.Capacity, filePath);
                    if (sb.ToString().Trim().Length > 0)
                    {
                        string valueString = sb.ToString().Trim();
                        // Comparison is case-insensitive and made after trimming: " true " and "1"
                        // give true, "FALSE" and "0" give false, and any other text such as "yes"
                        // leaves the result null.
                        if (string.Compare(valueString, "0", true) == 0 ||
                            string.Compare(valueString, "False", true) == 0)
                        {
                            result = false;
                        }
                        else if (string.Compare(valueString, "1", true) == 0 ||
                            string.Compare(valueString, "True", true) == 0)
                        {
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "GetBool");
                    // A read failure is reported as unset, not as false.
                    result = null;
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, result?.ToString(), "GetBool");
            return result;
        }

        /// <summary>
        /// ユーザ設定に値を書き込みます。
        /// </summary>
        /// <param name="paramName">パラメータ名</param>
        /// <param name="paramValue">値</param>
        private static void SetBool(string paramName, bool? paramValue)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetBool");
            string filePath = null;

            if (!Env.User.IsSystem)
            {
                try
                {
                    filePath = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + @"\usersettings.ini";

                    // Null is written as empty text, and GetBool treats blank text as unset, so
                    // writing null reads back as null.
                    string writeValue = "";
                    if (paramValue.HasValue)
                    {
                        // bool.ToString yields "True" or "False", and GetBool accepts both.
                        writeValue = paramValue.ToString();
                    }

                    Utility.WritePrivateProfileString("Settings", paramName, writeValue, filePath);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "SetBool");
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetBool");
        }

        /// <summary>
        /// string型の引数を返します。
        /// </summary>
        /// <param name="paramName">パラメータ名</param>
        /// <returns>string型の値</returns>
        private static string GetString(string paramName)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetString");

            string result = null;

            string filePath = null;

            if (!Env.User.IsSystem)
            {
                try
                {
                    filePath = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + @"\usersettings.ini";

                    StringBuilder sb = new StringBuilder(1024);
                    Utility.GetPrivateProfileString("Settings", paramName, "", sb, (uint)sb.Capacity, filePath);
                    if (sb.ToString().Trim().Length > 0)
                    {
                        // Unlike GetBool, this returns the untrimmed text; the trimmed form is
                        // used only for the emptiness test.
                        result = sb.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "GetString");
                    result = null;
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, result, "GetString");
            return result;
        }

        /// <summary>
        /// ユーザ設定に値を書き込みます。
        /// </summary>
        /// <param name="paramName">パラメータ名</param>
        /// <param name="paramValue">値</param>
        private static void SetString(string paramName, string paramValue)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetString");
            string filePath = null;

            if (!Env.User.IsSystem)
            {
                try
                {
                    filePath = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + @"\usersettings.ini";

                    Utility.WritePrivateProfileString("Settings", paramName, paramValue, filePath);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "SetString");
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetString");
        }

        /// <summary>
        /// ユーザIDを返します。
        /// </summary>
        /// <returns>ユーザID</returns>
        private static string GetUserId()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetUserId");

            string result = null;

            string filePath = null;

            if (!Env.User.IsSystem)
            {
                try
                {
                    filePath = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + @"\usersettings.ini";

                    StringBuilder sb = new StringBuilder(1024);
                    Utility.GetPrivateProfileString("Settings", "UserId", "", sb, (uint)sb.Capacity, filePath);
                    if (sb.ToString().Trim().Length > 0)
                    {
                        result = sb.ToString();
                    }

                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "GetUserId");
                    result = null;
                }

                // This one check covers a missing key, a blank value and a failed read.
                if (result == null || result.Trim().Length <= 0)
                {
                    // Format "D" gives 32 hexadecimal digits in five hyphen-separated groups,
                    // which are lowercased here.
                    result = Guid.NewGuid().ToString("D").ToLower();
                    // If the new ID cannot be saved, null is returned instead. Without this, every
                    // call would hand out a different ID while the file stays empty.
                    if (SetUserId(result) != 0)
                    {
                        result = null;
                    }
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, result, "GetUserId");
            return result;
        }

        /// <summary>
        /// ユーザIDを設定します。
        /// </summary>
        /// <param name="userId">ユーザID</param>
        /// <returns>
        /// 戻り値    説明<br />
        /// 0         : 正常終了<br />
        /// それ以外   : 失敗
        /// </returns>
        private static int SetUserId(string userId)
        {
            // 0 is also returned for the system account, where nothing is written.
            int result = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetUserId");

            string filePath = null;

            if (!Env.User.IsSystem)
            {
                try
                {
                    filePath = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + @"\usersettings.ini";

                    if (!Utility.WritePrivateProfileString("Settings", "UserId", userId, filePath))
                    {
                        // 2 means the write call reported failure; 1 below means it threw.
                        result = 2;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "SetUserId");
                    result = 1;
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, result, null, "SetUserId");
            return result;
        }

        /// <summary>
        /// 2つのInt32タプルを返します。
        /// </summary>
        /// <param name="paramName">パラメータ名</param>
        /// <returns>Item1: 1つ目のInt32 Item2: 2つ目のInt32</returns>
        private static (int, int)? GetTuple2(string paramName)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetTuple2");

            (int, int)? result = null;

            // Null here covers an unset key, a failed read and the system account alike.
            string valueString = GetString(paramName);

            if (valueString != null)
            {
                try
                {
                    // For example, stored "(640,480)" becomes "640,480", which splits into "640"
                    // and "480" and yields (640, 480).
                    valueString = valueString.TrimStart('(').TrimEnd(')');
                    string[] values = valueString.Split(',');
                    // Any other count of parts, such as "(1,2,3)" or "5", leaves the result null.
                    // Non-numeric or out-of-range parts throw inside the try, are logged, and also
                    // give null.
                    if (values != null && values.Length == 2)
                    {
                        int value1 = System.Convert.ToInt32(values[0]);
                        int value2 = System.Convert.ToInt32(values[1]);
                        result = (value1, value2);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "GetTuple2");
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "GetTuple2");
            return result;
        }

        /// <summary>
        /// 2つのInt32タプルを書き込みます。
        /// </summary>
        /// <param name="paramName">パラメータ名</param>
        /// <param name="paramValue">値</param>
        private static void SetTuple2(string paramName, (int, int)? paramValue)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetTuple2");

            if (paramValue.HasValue)
            {
                // This produces the "(a,b)" shape that GetTuple2 parses; for example, (100, -20)
                // is written as "(100,-20)".
                string valueString = "(" + paramValue.GetValueOrDefault().Item1 + "," + paramValue.GetValueOrDefault().Item2 + ")";
                SetString(paramName, valueString);
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetTuple2");
        }
        #endregion
    }
}
