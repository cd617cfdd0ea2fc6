/*
 * Handles activation data and the system changes activation makes. DecryptActivateFile decrypts
 * the activation file into a temporary plain file, parses it with ReadIni into section and key
 * maps, and builds an ActivateInfo, deleting the plain file again whatever happens.
 * UpdateActivateRegistry writes the values of the ActivateInfo property to HKLM, so the caller
 * must assign that property first. DeleteDeactivateRegistry and ChangeShortcutName undo or switch
 * single pieces. Each public method logs its start and end and catches its own exceptions,
 * reporting failure as a null, a return code of 1, or only a log entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// The contents of an activation file (.DAT): the values a normal install writes, which a
    /// pre-install leaves out until activation.
    /// </summary>
    public class ActivateInfo
    {
        public string CorpID { get; set; }
        public int WorkspaceLocation { get; set; }
        public int WorkspaceType { get; set; }
        public int WorkspaceModeType { get; set; }
        public string WorkspaceName { get; set; }
        public int VolatileType { get; set; }
        public int MountStartType { get; set; }
        public int RAMDiskSize { get; set; }
        public string RAMDiskDriveLetter { get; set; }
        public string GroupName { get; set; }
        public string ServerName { get; set; }
        public string ShareName { get; set; }
        /// <summary>
        /// Deactivation password hash (psgdactivate compares it as HKLM DeactivateInfo).
        /// </summary>
        public string DeactivateInfo { get; set; }
    }

    /// <summary>
    /// Activation file and the registry values activation sets (used by psgdactivate and psgdsvc).
    /// The activation file is a setup file ([Setup] / [System] / [Option], as the installer reads it)
    /// encrypted with SupportSafetyFile.
    /// </summary>
    public class ActivateControl
    {
        /// <summary>
        /// This key is written only when both ServerName and ShareName are present.
        /// </summary>
        private const string REG_WINDOWSFILESERVER = Env.REG_SOFTWARE + @"\WindowsFileServer";
        /// <summary>
        /// The environment variable is expanded in ChangeShortcutName.
        /// </summary>
        private const string SHORTCUT_FOLDER = @"%ProgramData%\Microsoft\Windows\Start Menu\Programs";

        /// <summary>
        /// Path of the activation file.
        /// </summary>
        public string ActivateFilePath { get; set; }

        /// <summary>
        /// Decrypted contents (null until DecryptActivateFile succeeds).
        /// </summary>
        public ActivateInfo ActivateInfo { get; set; }

        public ActivateControl(string activateFilePath)
        {
            ActivateFilePath = activateFilePath;
        }

        /// <summary>
        /// Decrypts the activation file and reads its values. Returns null when the file is missing,
        /// cannot be decrypted or holds no CorpId.
        /// </summary>
        public ActivateInfo DecryptActivateFile()
        {
            Log.Write(LogLevels.Info, LogTypes.Start, 0, ActivateFilePath, "DecryptActivateFile");
            ActivateInfo info = null;
            string plainPath = null;
            try
            {
                if (File.Exists(ActivateFilePath))
                {
                    // A temporary file is made only when the activation file exists, and the
                    // finally block deletes it on every path, so the decrypted text does not
                    // outlive the call.
                    plainPath = Path.GetTempFileName();
                    PsgdErr err = new SupportSafetyFile().Decrypt(ActivateFilePath, plainPath, SafetyFileType.Settings);
                    // Only Success_Start counts as success; any other code is logged and the
                    // method returns null.
                    if (err == PsgdErr.Success_Start)
                    {
                        var values = ReadIni(plainPath);
                        string corpId = GetValue(values, "Setup", "CorpId");
                        // A file that decrypts but has an empty or missing CorpId still gives
                        // null.
                        if (!string.IsNullOrEmpty(corpId))
                        {
                            // Missing or non-numeric integers become 0 through GetInt, and missing
                            // strings stay null.
                            info = new ActivateInfo()
                            {
                                CorpID = corpId,
                                WorkspaceType = GetInt(values, "Setup", "WorkspaceType"),
                                DeactivateInfo = GetValue(values, "Setup", "DeactivateInfo"),
                                WorkspaceLocation = GetInt(values, "System", "WorkspaceLocation"),
                                WorkspaceModeType = GetInt(values, "System", "WorkspaceModeType"),
                                WorkspaceName = GetValue(values, "System", "WorkspaceName"),
                                VolatileType = GetInt(values, "System", "VolatileType"),
                                MountStartType = GetInt(values, "System", "MountStartType"),
                                RAMDiskSize = GetInt(values, "System", "RAMDiskSize"),
                                RAMDiskDriveLetter = GetValue(values, "System", "RAMDiskDriveLetter"),
                                GroupName = GetValue(values, "Option", "GroupName"),
                                ServerName = GetValue(values, "Option", "ServerName"),
                                ShareName = GetValue(values, "Option", "ShareName"),
                            };
                        }
                    }
                    else
                    {
                        Log.Write(LogLevels.Info, LogTypes.Error, (int)err, "Decrypt failed", "DecryptActivateFile");
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "DecryptActivateFile");
                info = null;
            }
            finally
            {
                // A failure to delete the plain file is only logged, so it never replaces the
                // result already built.
                try
                {
                    if (plainPath != null && File.Exists(plainPath))
                    {
                        File.Delete(plainPath);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "DecryptActivateFile");
                }
            }
            // The end log records 1 for a null result and 0 otherwise.
            Log.Write(LogLevels.Info, LogTypes.End, info == null ? 1 : 0, null, "DecryptActivateFile");
            return info;
        }

        /// <summary>
        /// Checks the drive letter of the file: "X:" (D to Z, colon optional) or "*" (automatic).
        /// Without an ephemeral drive (Local) the letter is returned as it is, a missing one as "*";
        /// otherwise an unusable letter gives null.
        /// </summary>
        public string ConfirmParameterDriveLetter(string driveLetter, int workspaceLocation)
        {
            // With a Local workspace the letter is returned untrimmed and unchecked: "" gives "*"
            // and " e " stays " e ".
            if (workspaceLocation == (int)WorkspaceLocationType.Local)
            {
                return string.IsNullOrWhiteSpace(driveLetter) ? "*" : driveLetter;
            }
            string letter = driveLetter?.Trim();
            if (letter == "*")
            {
                return letter;
            }
            // One letter with an optional colon after trimming becomes upper case with a colon: "
            // e " gives "E:" and "F:" gives "F:", while "C:", "EF" or null give null.
            if (letter != null && Regex.IsMatch(letter, "^[D-Za-z]:?$"))
            {
                return letter.Substring(0, 1).ToUpper() + ":";
            }
            return null;
        }

        /// <summary>
        /// Writes the activation values to HKLM as a normal install does. 0 on success.
        /// </summary>
        public int UpdateActivateRegistry(string language)
        {
            int ret = 0;
            Log.Write(LogLevels.Info, LogTypes.Start, 0, null, "UpdateActivateRegistry");
            try
            {
                // CreateSubKey opens the key or creates it. A null ActivateInfo throws here, and
                // the catch turns that into a return of 1.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Env.REG_SOFTWARE))
                {
                    key.SetValue("CorpId", ActivateInfo.CorpID ?? "");
                    // Integers are stored as DWORD values.
                    key.SetValue("WorkspaceLocation", ActivateInfo.WorkspaceLocation, RegistryValueKind.DWord);
                    key.SetValue("WorkspaceType", ActivateInfo.WorkspaceType, RegistryValueKind.DWord);
                    key.SetValue("WorkspaceModeType", ActivateInfo.WorkspaceModeType, RegistryValueKind.DWord);
                    key.SetValue("WorkspaceName", ActivateInfo.WorkspaceName ?? "", RegistryValueKind.String);
                    key.SetValue("VolatileType", ActivateInfo.VolatileType, RegistryValueKind.DWord);
                    key.SetValue("GroupName", ActivateInfo.GroupName ?? "");
                    // Language and DeactivateInfo are written only when non-empty, so any value
                    // already in the registry stays otherwise.
                    if (!string.IsNullOrEmpty(language))
                    {
                        key.SetValue("Language", language);
                    }
                    if (!string.IsNullOrEmpty(ActivateInfo.DeactivateInfo))
                    {
                        key.SetValue("DeactivateInfo", ActivateInfo.DeactivateInfo);
                    }
                }
                // Both values must be non-empty; GroupName is then written to this key as well.
                if (!string.IsNullOrEmpty(ActivateInfo.ServerName) && !string.IsNullOrEmpty(ActivateInfo.ShareName))
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REG_WINDOWSFILESERVER))
                    {
                        key.SetValue("ServerName", ActivateInfo.ServerName);
                        key.SetValue("ShareName", ActivateInfo.ShareName);
                        key.SetValue("GroupName", ActivateInfo.GroupName ?? "");
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "UpdateActivateRegistry");
                // Values written before the failure are not removed.
                ret = 1;
            }
            Log.Write(LogLevels.Info, LogTypes.End, ret, null, "UpdateActivateRegistry");
            return ret;
        }

        /// <summary>
        /// Removes the deactivation password (HKLM DeactivateInfo). 0 on success.
        /// </summary>
        public int DeleteDeactivateRegistry()
        {
            int ret = 0;
            Log.Write(LogLevels.Info, LogTypes.Start, 0, null, "DeleteDeactivateRegistry");
            try
            {
                // A missing key gives null and nothing is done. DeleteValue with false does not
                // throw when the value is absent, so both cases return 0.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Env.REG_SOFTWARE, true))
                {
                    key?.DeleteValue("DeactivateInfo", false);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "DeleteDeactivateRegistry");
                ret = 1;
            }
            Log.Write(LogLevels.Info, LogTypes.End, ret, null, "DeleteDeactivateRegistry");
            return ret;
        }

        /// <summary>
        /// Renames the Start menu shortcut of psgdactivate (the one a pre-install makes) between its
        /// activation name (isEnable: true, not activated) and its deactivation name.
        /// </summary>
        public void ChangeShortcutName(bool isEnable)
        {
            Log.Write(LogLevels.Info, LogTypes.Start, 0, isEnable.ToString(), "ChangeShortcutName");
            try
            {
                string folder = Environment.ExpandEnvironmentVariables(SHORTCUT_FOLDER + @"\" + Env.ProductShortName);
                // One pair per shortcut language: index 0 is the activation name and index 1 the
                // deactivation name.
                var names = new[]
                {
                    new[] { "Activate Tool.lnk", "Deactivate Tool.lnk" },
                    new[] { "アクティベートツール.lnk", "ディアクティベートツール.lnk" },
                };
                foreach (var pair in names)
                {
                    // With isEnable false, "Activate Tool.lnk" is renamed to "Deactivate
                    // Tool.lnk"; with true, the other way round.
                    string from = Path.Combine(folder, isEnable ? pair[1] : pair[0]);
                    string to = Path.Combine(folder, isEnable ? pair[0] : pair[1]);
                    // A pair is skipped when its source is missing or its target already exists,
                    // so a repeated call changes nothing.
                    if (File.Exists(from) && !File.Exists(to))
                    {
                        File.Move(from, to);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged; the caller gets no result.
                Log.WriteException(e.HResult, e, "ChangeShortcutName");
            }
            Log.Write(LogLevels.Info, LogTypes.End, 0, null, "ChangeShortcutName");
        }

        /// <summary>
        /// Reads an INI file into section -> key -> value (names compared without case).
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
        {
            // Section and key names are compared without case, so [setup] and [Setup] are the
            // same.
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with ";" or "#" are skipped.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    // A section that appears again continues filling the same dictionary.
                    if (!sections.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections.Add(name, current);
                    }
                    continue;
                }
                int pos = line.IndexOf('=');
                // Lines before any section, lines without "=", and lines starting with "=" are
                // ignored. The value is everything after the first "=", so "a=b=c" gives key "a"
                // and value "b=c".
                if (current != null && pos > 0)
                {
                    // A later duplicate key overwrites the earlier value.
                    current[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                }
            }
            return sections;
        }

        private static string GetValue(Dictionary<string, Dictionary<string, string>> values, string section, string key)
        {
            // Null when either the section or the key is missing.
            if (values.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value))
            {
                return value;
            }
            return null;
        }

        private static int GetInt(Dictionary<string, Dictionary<string, string>> values, string section, string key)
        {
            // TryParse leaves 0 on failure, so a missing key or a value such as "abc" reads as 0.
            int.TryParse(GetValue(values, section, key), out int value);
            return value;
        }
    }
}
