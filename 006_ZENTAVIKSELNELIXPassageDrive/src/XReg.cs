/*
 * Wraps one subkey path under a given hive and offers existence checks, key creation and deletion,
 * and getting, setting and deleting DWORD and string values. Each call opens the key anew and
 * closes it, so no handle is held between calls. Failures never throw: writers return 99, readers
 * return the supplied default, and the existence check returns false. Only entry and exit are
 * logged, not the exceptions.
 */
using Microsoft.Win32;
using System;
using System.Security.AccessControl;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class XReg
    {
        /// <summary>
        /// The hive is supplied by the caller and is never disposed here.
        /// </summary>
        RegistryKey Hive { get; }
        string SubKey { get; }

        public XReg(RegistryKey hive, string subKey)
        {
            Hive = hive;
            SubKey = subKey;
        }

        public bool IsExists
        {
            get
            {
                return GetExists();
            }
        }

        bool GetExists()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetExists");
            bool exists = false;
            try
            {
                // OpenSubKey returns null for a missing key, so Close throws and the catch reports
                // false; an access error or a null SubKey ends the same way.
                Hive.OpenSubKey(SubKey).Close();
                exists = true;
            }
            catch
            {
                exists = false;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, $"exists:{exists}", "GetExists");
            return exists;
        }

        public int CreateKey()
        {
            int res = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "CreateKey");
            try
            {
                // Opens the key if it exists or creates it, using a read-only handle since it is
                // closed at once.
                Hive.CreateSubKey(SubKey, false).Close();
            }
            catch
            {
                res = 99;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, res, null, "CreateKey");
            return res;
        }

        public int DeleteKey()
        {
            int res = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "DeleteKey");
            try
            {
                // Passing false makes a missing key succeed with 0.
                Hive.DeleteSubKeyTree(SubKey, false);
            }
            catch
            {
                res = 99;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, res, null, "DeleteKey");
            return res;
        }

        public int SetDWord(string valName, int valDWord)
        {
            int res = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetDWord");
            try
            {
                // CreateSubKey creates any missing part of the path, so setting a value also
                // creates the key.
                using (RegistryKey rk = Hive.CreateSubKey(SubKey))
                {
                    rk.SetValue(valName, valDWord, RegistryValueKind.DWord);
                }
            }
            catch
            {
                res = 99;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, res, null, "SetDWord");
            return res;
        }

        public int SetString(string valName, string valString)
        {
            int res = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetString");
            try
            {
                using (RegistryKey rk = Hive.CreateSubKey(SubKey))
                {
                    rk.SetValue(valName, valString, RegistryValueKind.String);
                }
            }
            catch
            {
                res = 99;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, res, null, "SetString");
            return res;
        }

        /// <summary>
        /// Falls back to defaultVal in three cases: a missing key (rk is null, so GetValue throws),
        /// a missing value, or a value that is not a boxed int, such as a string or a QWORD stored
        /// as long.
        /// </summary>
        public int GetDWord(string valName, int defaultVal = -1)
        {
            int val = defaultVal;
            int res = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetDWord");
            try
            {
                using (RegistryKey rk = Hive.OpenSubKey(SubKey))
                {
                    // DoNotExpandEnvironmentNames returns an expandable string with its %NAME%
                    // references intact.
                    val = (int)rk.GetValue(valName, defaultVal, RegistryValueOptions.DoNotExpandEnvironmentNames);
                }
            }
            catch
            {
                res = 1;
                val = defaultVal;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, res, null, "GetDWord");
            return val;
        }

        public string GetString(string valName, string defaultVal = null)
        {
            string val = defaultVal;
            int res = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetString");
            try
            {
                using (RegistryKey rk = Hive.OpenSubKey(SubKey))
                {
                    // A DWORD or multi-string value fails the string cast and yields defaultVal.
                    val = (string)rk.GetValue(valName, defaultVal, RegistryValueOptions.DoNotExpandEnvironmentNames);
                }
            }
            catch
            {
                res = 1;
                val = defaultVal;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, res, null, "GetString");
            return val;
        }

        public int DeleteValue(string valName)
        {
            int res = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "DeleteValue");
            try
            {
                // CreateSubKey is used here too, so deleting from a missing key first creates it
                // empty; passing false lets a missing value succeed.
                using (RegistryKey rk = Hive.CreateSubKey(SubKey))
                {
                    rk.DeleteValue(valName, false);
                }
            }
            catch
            {
                res = 99;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, res, null, "DeleteValue");
            return res;
        }
    }
}
