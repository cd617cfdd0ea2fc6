/*
 * Exposes the settings as static read-only properties over one shared InstalledSettings instance
 * that is created and loaded on first access. Nearly every property reads through the private
 * settings accessor, which calls Load when no instance exists yet, so the first property read
 * decides when the settings file is parsed. OverwriteLogLevel uses the field directly and does not
 * trigger loading. The nested WindowsFileServer class keeps the file server name, share and group
 * in the machine-wide registry rather than in the settings file. It reads them on every access and
 * rebuilds its UNC directory paths when one is written through a setter. Reload replaces the
 * settings file and reloads the shared instance in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Collections.Concurrent;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class Settings
    {
        #region 基本項目
        /// <summary>
        /// The one shared instance; it stays null until Load or the first property read creates it.
        /// </summary>
        private static InstalledSettings _settings = null;
        /// <summary>
        /// Reading this goes through the lazy accessor, so it loads the settings if they were not
        /// loaded yet.
        /// </summary>
        public static PsgdErr InitStatus { get { if (settings != null) return settings.InitStatus; return PsgdErr.Unknown; } }

        public static bool SuppressionLog { get; set; }

        /// <summary>
        /// Suppression forces LogLevels.None without changing the loaded log level, so clearing the
        /// flag brings the loaded level back.
        /// </summary>
        public static LogLevels SystemLogLevel { get { return SuppressionLog ? LogLevels.None : settings.SystemLogLevel; } }

        /// <summary>
        /// Uses the field rather than the lazy accessor: before the first load it returns null and
        /// ignores assignments instead of loading settings.
        /// </summary>
        public static LogLevels? OverwriteLogLevel { get { return _settings?.OverwriteLogLevel; } set { if (_settings != null) _settings.OverwriteLogLevel = value; } }

        /// <summary>
        /// Lazy accessor behind nearly every property below; the first read creates the instance,
        /// applies defaults and loads the file through Load.
        /// </summary>
        private static InstalledSettings settings {
            get
            {
                if (_settings == null)
                {
                    Load();
                }
                return _settings;
            }
        }

        /// <summary>
        /// Exposes the shared instance as its base type, loading it first if needed.
        /// </summary>
        public static SettingsIniFile InstalledSettings { get { return Settings.settings; } } 

        public static Version VersionModules { get { return Settings.settings.VersionModules; } }

        public static Version VersionSettings { get { return Settings.settings.VersionSettings; } }

        public static VersionRange ConditionWindowsVersion { get { return settings.ConditionWindowsVersion; } }

        public static double ConditionWindowsRelease { get { return settings.ConditionWindowsRelease; } }

        public static VersionRange ConditionOneDriveVersion { get { return settings.ConditionOneDriveVersion; } }

        public static VersionRange ConditionBoxDriveVersion { get { return settings.ConditionBoxDriveVersion; } }


        public static bool? OneDrivePolicyFilesOnDemandEnabled { get { return settings.OneDrivePolicyFilesOnDemandEnabled; } }

        public static bool? OneDrivePolicyDisablePersonalSync { get { return settings.OneDrivePolicyDisablePersonalSync; } }

        public static bool? OneDrivePolicyAllowTenantListEnabled { get { return settings.OneDrivePolicyAllowTenantListEnabled; } }

        public static bool? OneDrivePolicyBlockTenantListEnabled { get { return settings.OneDrivePolicyBlockTenantListEnabled; } }

        public static List<string> OneDriveAllowTenantList { get { return settings.OneDriveAllowTenantList; } }

        public static List<string> OneDriveBlockTenantList { get { return settings.OneDriveBlockTenantList; } }

        public static Dictionary<string, bool> AutoPinFolderPathList { get { return settings.AutoPinFolderPathList; } }

        public static List<string> AutoPinFileList { get { return settings.AutoPinFileList; } }

        public static int SystemOneDriveCacheAutoRemoveTimespan { get { return settings.SystemOneDriveCacheAutoRemoveTimespan; } }

        public static int SystemOneDriveCacheRemainingTime { get { return settings.SystemOneDriveCacheRemainingTime; } }

        public static int SystemInitOneDriveCacheLogFlushCount { get { return settings.SystemInitOneDriveCacheLogFlushCount; } }

        public static bool SystemInitOneDriveCacheLogOnlyCached { get { return settings.SystemInitOneDriveCacheLogOnlyCached; } }

        public static int SystemPlateOneDriveCacheLogFlushCount { get { return settings.SystemPlateOneDriveCacheLogFlushCount; } }

        public static bool SystemProtectPolicy { get { return settings.SystemProtectPolicy; } }

        public static bool SystemProtectDriver { get { return settings.SystemProtectDriver; } }

        public static bool SystemProtectWatch { get { return settings.SystemProtectWatch; } }

        public static CachedFilesWatch SystemCachedFilesWatch { get { return settings.SystemCachedFilesWatch; } }

        public static CachedFileClearMode SystemCachedFileClearMode { get { return settings.SystemCachedFileClearMode; } }

        public static Pinned SystemPinned { get { return settings.SystemPinned; } }

        public static AutoPinned SystemAutoPinnedFile { get { return settings.SystemAutoPinnedFile; } }

        public static int SystemAutoPinExecuteInterval { get { return settings.SystemAutoPinExecuteInterval; } }

        public static bool SystemProtectAutoRemove { get { return settings.SystemProtectAutoRemove; } }

        public static bool System3DObjectsShellFolderEnabled { get { return settings.System3DObjectsShellFolderEnabled; } }

        public static int SystemUpdateCheckInterval { get { return settings.SystemUpdateCheckInterval; } }

        public static int SystemUpdateCheckStartInterval { get { return settings.SystemUpdateCheckStartInterval; } }

        public static int SystemLogUpInterval { get { return settings.SystemLogUpInterval; } }

        public static int SystemCacheLogUpInterval { get { return settings.SystemCacheLogUpInterval; } }

        public static int SystemCacheLogFlushTiming { get { return settings.SystemCacheLogFlushTiming; } }

        public static int SystemOneDriveWatcherBufferSize { get { return settings.SystemOneDriveWatcherBufferSize; } }

        /// <summary>
        /// Chosen by InstalledSettings.SetDefault from whether a file server is configured, and
        /// adjusted by its ConsistencyCheck.
        /// </summary>
        public static ModuleUpdateMode ModuleUpdateMode { get { return settings.ModuleUpdateMode; } }

        /// <summary>
        /// The file-server location lives under a WindowsFileServer subkey of the machine-wide
        /// registry key, not in the settings file, so its values are unaffected by a settings
        /// reload and are read fresh on each access.
        /// </summary>
        public static class WindowsFileServer
        {
            /// <summary>
            /// The only directory assignable from outside; an outside assignment lasts until
            /// SetDirs runs again after a setter call.
            /// </summary>
            public static XDir ClientsDir { get; set; }
            public static XDir GroupDir { get; private set; }
            public static XDir LogDir { get; private set; }
            public static XDir CacheLogDir { get; private set; }

            public static string ServerName
            {
                get
                {
                    return GetterString("ServerName");
                }
                set
                {
                    SetterString("ServerName", value);
                }

            }

            public static string ShareName
            {
                get
                {
                    return GetterString("ShareName");
                }
                set
                {
                    SetterString("ShareName", value);
                }

            }

            public static string GroupName
            {
                get
                {
                    return GetterString("GroupName");
                }
                set
                {
                    SetterString("GroupName", value);
                }

            }

            /// <summary>
            /// Reads never yield null, because a missing value reads as false, while assigning null
            /// deletes the value.
            /// </summary>
            public static bool? IsUpdating
            {
                get
                {
                    return GetterBool("IsUpdating");
                }
                set
                {
                    SetterBool("IsUpdating", value);
                }
            }

            /// <summary>
            /// Counts as enabled when either the server name or the share name is non-empty; each
            /// check reads the registry again.
            /// </summary>
            public static bool IsEnable { get { return !string.IsNullOrEmpty(ServerName) || !string.IsNullOrEmpty(ShareName); } }

            /// <summary>
            /// The directories are built the first time anything in this class is used, from
            /// whatever the registry holds at that moment.
            /// </summary>
            static WindowsFileServer()
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);
                SetDirs();
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null);

            }

            /// <summary>
            /// Builds UNC paths from the three registry values, each read again here. For
            /// ServerName fs01, ShareName share and GroupName grp this gives \\fs01\share\Clients\
            /// and \\fs01\share\grp\, with Log and CacheLog folders under the group folder.
            /// </summary>
            private static void SetDirs()
            {
                ClientsDir = new XDir(@"\\" + ServerName + @"\" + ShareName + @"\Clients");
                GroupDir = new XDir(@"\\" + ServerName + @"\" + ShareName + @"\" + GroupName);
                LogDir = new XDir(GroupDir.ExpandPathWithoutBackslash + @"\Log");
                CacheLogDir = new XDir(GroupDir.ExpandPathWithoutBackslash + @"\CacheLog");
            }

            /// <summary>
            /// Returns null when the key is missing, the value is missing or empty, or the read
            /// fails, including a value that is not a string and so fails the cast.
            /// </summary>
            private static string GetterString(string valueName)
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);
                string ret = null;

                try {
                    // Opened read-only; the using block closes the key even when the read throws.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive\" + "WindowsFileServer"))
                    {
                        try
                        {
                            if (key != null)
                            {
                                ret = (String)key.GetValue(valueName, "");
                                if(ret.Length <= 0)
                                {
                                    ret = null;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, "GetterString");
                            ret = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "GetterString");
                    ret = null;
                }

                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, ret);
                return ret;
            }

            /// <summary>
            /// Opens the existing subkey for writing without creating it, so nothing is stored when
            /// the key is absent. Null deletes the value, and a successful write is followed by
            /// SetDirs so the UNC paths match the new value.
            /// </summary>
            private static void SetterString(string valueName, string value)
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive\" + "WindowsFileServer", true))
                    {
                        try
                        {
                            if (key != null)
                            {
                                if (value != null)
                                {
                                    key.SetValue(valueName, value, RegistryValueKind.String);
                                }
                                else
                                {
                                    key.DeleteValue(valueName, false);
                                }

                                SetDirs();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, "SetterString");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetterString");
                }

                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null);
            }

            /// <summary>
            /// Any integer above zero reads as true, and a missing key or value reads as false. A
            /// read failure, such as a non-integer value failing the cast, is logged and also gives
            /// false.
            /// </summary>
            private static bool GetterBool(string valueName)
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);
                bool ret = false;

                try {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive\" + "WindowsFileServer"))
                    {
                        try
                        {
                            if (key != null)
                            {
                                if ((int)key.GetValue(valueName, 0) > 0)
                                {
                                    ret = true;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, "GetterBool");
                            ret = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "GetterBool");
                    ret = false;
                }

                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, ret.ToString());
                return ret;
            }

            /// <summary>
            /// Stores true as DWORD 1 and false as DWORD 0, and deletes the value for null; like
            /// SetterString, it never creates the subkey.
            /// </summary>
            private static void SetterBool(string valueName, bool? value)
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive\" + "WindowsFileServer", true))
                    {
                        try
                        {
                            if (key != null)
                            {
                                if (value != null)
                                {
                                    if (value == true)
                                    {
                                        key.SetValue(valueName, 1, RegistryValueKind.DWord);
                                    }
                                    else
                                    {
                                        key.SetValue(valueName, 0, RegistryValueKind.DWord);
                                    }
                                }
                                else
                                {
                                    key.DeleteValue(valueName, false);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, "SetterBool");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetterBool");
                }

                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null);
            }
        }
        #endregion

        #region PassageDrive機能
        // Drive機能
        public static int InitWorkspaceMaxDisplay { get { return settings.InitWorkspaceMaxDisplay; } }

        public static int InitWorkspaceMaxCreate { get { return settings.InitWorkspaceMaxCreate; } }

        public static string InitFont { get { return settings.InitFont; } }

        public static int InitUserdataNotMigrated { get { return settings.InitUserdataNotMigrated; } }

        /// <summary>
        /// Goes through the InstalledSettings override, so it is 0 whenever no ephemeral drive is
        /// in use.
        /// </summary>
        public static int InitExplorerAccessRestriction { get { return settings.InitExplorerAccessRestriction; } }

        public static ExplorerDisplayDriveMode InitExplorerDisplayDrive { get { return settings.InitExplorerDisplayDrive; } }

        public static int InitOnetimeWorkspaceNotAvailable { get { return settings.InitOnetimeWorkspaceNotAvailable; } }

        // Plateの設定

        public static bool PlateShow { get { return settings.PlateShow; } }

        public static int PlateItemMaxDisplay { get { return settings.PlateItemMaxDisplay; } }

        public static int PlateViewInterval { get { return settings.PlateViewInterval; } }

        public static int PlateWorkspaceInterval { get { return settings.PlateWorkspaceInterval; } }

        public static string PlateFont { get { return settings.PlateFont; } }

        public static int PlateWorkspaceMaxDisplay { get { return settings.PlateWorkspaceMaxDisplay; } }

        public static int PlateFileExistsCheckInterval { get { return settings.PlateFileExistsCheckInterval; } }

        public static int PlateUpdateMessageInterval { get { return settings.PlateUpdateMessageInterval; } }

        /// <summary>
        /// SetDefault seeds this with the installing user when no admin is configured, before the
        /// file is read.
        /// </summary>
        public static List<string> AdminUserList { get { return settings.AdminUserList; } }

        /// <summary>
        /// Includes the system root, ProgramData and profiles root added by SetDefault.
        /// </summary>
        public static List<XDir> WritableDirList { get { return settings.WritableDirList; } }

        public static bool OneDriveBackupProhibit { get { return settings.OneDriveBackupProhibit; } }

        public static bool WindowsTerminalHide { get { return settings.WindowsTerminalHide; } }

        /// <summary>
        /// Set to true by InstalledSettings.SetDefault for product id 700.
        /// </summary>
        public static bool IsOnetimeFixedPath { get { return settings.IsOnetimeFixedPath; } }
      

        #endregion

        #region 共通からPassageDriveへ移行される項目
        public static RemoteDesktopConnection SystemRemoteDesktopConnection { get { return settings.SystemRemoteDesktopConnection; } }

        public static long SystemRAMDiskSize { get { return settings.SystemRAMDiskSize; } }

        public static SyncFolderPathType SystemSyncFolderPathType { get { return settings.SystemSyncFolderPathType; } }

        public static bool SystemSpecifyErrorMessages { get { return settings.SystemSpecifyErrorMessages; } }

        public static string SystemFirstSignInMessage { get { return settings.SystemFirstSignInMessage; } }

        public static ErrorMessageSeverity SystemFirstSignInMessageSeverity { get { return settings.SystemFirstSignInMessageSeverity; } }

        public static string SystemOneDriveAccountMessage { get { return settings.SystemOneDriveAccountMessage; } }

        public static ErrorMessageSeverity SystemOneDriveAccountMessageSeverity { get { return settings.SystemOneDriveAccountMessageSeverity; } }


        /// <summary>
        /// ConsistencyCheck turns this off in Multi workspace mode.
        /// </summary>
        public static bool SystemFirstSignInReboot { get { return settings.SystemFirstSignInReboot; } }

        public static int SystemFirstSignInRebootTime { get { return settings.SystemFirstSignInRebootTime; } }

        public static int SystemFirstSignInRemoteStorageCheckInterval { get { return settings.SystemFirstSignInRemoteStorageCheckInterval; } }

        /// <summary>
        /// When unset, ConsistencyCheck picks a value from the environment default or the module
        /// version.
        /// </summary>
        public static BitLockerMode? SystemBitLockerSyncDrive { get { return settings.SystemBitLockerSyncDrive; } }
        #endregion

        #region リロード
        /// <summary>
        /// Creates the instance and applies defaults once, then reads the installed settings file
        /// over them. The guard flag keeps a nested Load call made during the read from starting a
        /// second read, and such a call returns Unknown. Calling this again later re-reads the file
        /// over the current values without resetting defaults.
        /// </summary>
        public static PsgdErr Load()
        {
            PsgdErr ret = PsgdErr.Unknown;
            if (_settings == null)
            {
                _settings = new InstalledSettings();
                _settings.SetDefault();
            }

            if (!isLoadProcessing)
            {
                isLoadProcessing = true;
                ret = settings.Load(null);
                isLoadProcessing = false;
            }

            return ret;
        }

        /// <summary>
        /// True only while settings.Load runs inside Load.
        /// </summary>
        private static bool isLoadProcessing = false;

        /// <summary>
        /// Touching settings first loads the instance if needed, so a reload before any read still
        /// starts from a loaded state.
        /// </summary>
        public static PsgdErr Reload(string updateSettingsFilePath = null)
        {
            return (settings.Reload(updateSettingsFilePath));
        }

        #endregion
    }

}
