/*
 * Holds the program's configuration as typed properties and fills them from an INI-style text
 * file. Construction either applies built-in defaults through InitializeDefault or, given a path,
 * resets to those defaults with SetDefault and then calls Load. Load reads the file once and sorts
 * its lines into per-section key/value dictionaries and line lists. It then walks each collection
 * and converts the values, keeping the prior value whenever a value is missing, out of range or
 * unparsable, and records the outcome in InitStatus. The static GetVersions reads only the two
 * version keys without building an instance, and ToString and Dump render the current values as
 * text or log entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SELNELIXFramework.InterProcess;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Properties with protected setters are changed only by this class and its subclasses, through
    /// InitializeDefault and Load. SettingsIniPath, SystemLogLevel and
    /// SystemRemoteDesktopConnection have public setters, so callers can change them after loading,
    /// and a later Load may overwrite them again.
    /// </summary>
    public class SettingsIniFile
    {
        /// <summary>
        /// Starts as Unknown and becomes LoadDefault once InitializeDefault runs. Each Load call
        /// then replaces it with its own return value, so after construction with a path it holds
        /// Load's result rather than LoadDefault.
        /// </summary>
        public PsgdErr InitStatus { get; protected set; } = PsgdErr.Unknown;

        /// <summary>
        /// Load uses this path when called without an argument. A non-blank argument to Load
        /// replaces it before the existence check, so the new path stays set even when that file
        /// turns out to be missing.
        /// </summary>
        public string SettingsIniPath { get; set; }

        public Version VersionModules { get; protected set; }
        /// <summary>
        /// Read from the Settings key of [Version] under the same rules as VersionModules.
        /// </summary>
        public Version VersionSettings { get; protected set; }

        public VersionRange ConditionWindowsVersion { get; protected set; }
        public double ConditionWindowsRelease { get; protected set; }
        /// <summary>
        /// Parsed the same way as ConditionWindowsVersion, from the OneDriveVersion key.
        /// </summary>
        public VersionRange ConditionOneDriveVersion { get; protected set; }
        /// <summary>
        /// Parsed from the BoxDriveVersion key in the same low-high form. Its default bounds have
        /// three components, while the other ranges use four.
        /// </summary>
        public VersionRange ConditionBoxDriveVersion { get; protected set; }

        /// <summary>
        /// Each OneDrivePolicy flag is tri-state. Null means the key was absent or held something
        /// other than 0, 1, True or False (compared case-insensitively), so callers can tell a
        /// missing setting from an explicit false.
        /// </summary>
        public bool? OneDrivePolicyFilesOnDemandEnabled { get; protected set; }
        public bool? OneDrivePolicyDisablePersonalSync { get; protected set; }
        public bool? OneDrivePolicyAllowTenantListEnabled { get; protected set; }
        public bool? OneDrivePolicyBlockTenantListEnabled { get; protected set; }
        /// <summary>
        /// Both tenant lists are null unless the matching list section had at least one non-comment
        /// line. Entries keep file order and duplicates are not removed.
        /// </summary>
        public List<string> OneDriveAllowTenantList { get; protected set; }
        public List<string> OneDriveBlockTenantList { get; protected set; }

        /// <summary>
        /// Maps each folder path from [AutoPinFolderPath] to whether its subfolders are included.
        /// It is null when that section is empty or absent, and the first occurrence of a path
        /// wins.
        /// </summary>
        public Dictionary<string, bool> AutoPinFolderPathList { get; protected set; }

        /// <summary>
        /// Holds the entries of [AutoPinFile], with exact-text duplicates dropped. It is null when
        /// the section is empty or absent.
        /// </summary>
        public List<string> AutoPinFileList { get; protected set; }

        /// <summary>
        /// The LogLevel key in [System] maps to None, Normal, Debug or DeepDebug, and an empty
        /// value means None. The public setter lets a caller raise or lower the level after
        /// loading.
        /// </summary>
        public LogLevels SystemLogLevel { get; set; }
        /// <summary>
        /// When OneDriveCacheRemainingTime is absent from the file, Load copies this value into
        /// SystemOneDriveCacheRemainingTime after all [System] keys are read, so by default the two
        /// values match.
        /// </summary>
        public int SystemOneDriveCacheAutoRemoveTimespan { get; protected set; }
        public int SystemOneDriveCacheRemainingTime { get; protected set; }
        public int SystemInitOneDriveCacheLogFlushCount { get; protected set; }
        public bool SystemInitOneDriveCacheLogOnlyCached { get; protected set; }
        public int SystemPlateOneDriveCacheLogFlushCount { get; protected set; }
        /// <summary>
        /// The three protect flags and SystemProtectAutoRemove default to true. They can only be
        /// turned off, by naming them in the ProtectDisabled key.
        /// </summary>
        public bool SystemProtectPolicy { get; protected set; }
        public bool SystemProtectDriver { get; protected set; }
        public bool SystemProtectWatch { get; protected set; }
        /// <summary>
        /// Set from the numeric SystemCachedFilesWatch key, which must equal the integer value of
        /// UnMonitored or Monitored. Any other number keeps the current value.
        /// </summary>
        public CachedFilesWatch SystemCachedFilesWatch { get; protected set; }
        public CachedFileClearMode SystemCachedFileClearMode { get; protected set; }
        public Pinned SystemPinned { get; protected set; }
        /// <summary>
        /// Forced to Disabled after parsing whenever [AutoPinFile] or [AutoPinFolderPath] produced
        /// no entries, whatever AutoPinnedEnabled said.
        /// </summary>
        public AutoPinned SystemAutoPinnedFile { get; protected set; }
        public int SystemAutoPinExecuteInterval { get; protected set; }
        public bool SystemProtectAutoRemove { get; protected set; }
        public bool System3DObjectsShellFolderEnabled { get; protected set; }
        public int SystemUpdateCheckInterval { get; protected set; }
        public int SystemUpdateCheckStartInterval { get; protected set; }
        public int SystemLogUpInterval { get; protected set; }
        public int SystemCacheLogUpInterval { get; protected set; }
        public int SystemCacheLogFlushTiming { get; protected set; }
        public int SystemOneDriveWatcherBufferSize { get; protected set; }
        public ModuleUpdateMode ModuleUpdateMode { get; protected set; }
        /// <summary>
        /// A non-numeric RAMDiskSize becomes 0 rather than keeping the default 256. Negative
        /// numbers are accepted as written, unlike most integer settings here.
        /// </summary>
        public int SystemRAMDiskSize { get; protected set; }
        /// <summary>
        /// The file key for this setting is PermitRemoteDesktopConnection. The public setter lets
        /// callers change it after loading.
        /// </summary>
        public RemoteDesktopConnection SystemRemoteDesktopConnection { get; set; }
        public SyncFolderPathType SystemSyncFolderPathType { get; protected set; }

        /// <summary>
        /// Only the literal values 0 and 1 change this flag. True or False leave it as it was.
        /// </summary>
        public bool SystemSpecifyErrorMessages { get; protected set; }
        /// <summary>
        /// An empty value in the file keeps the prior text, which is the empty string after
        /// defaults.
        /// </summary>
        public string SystemFirstSignInMessage { get; protected set; }
        public ErrorMessageSeverity SystemFirstSignInMessageSeverity { get; protected set; }
        public string SystemOneDriveAccountMessage { get; protected set; }
        public ErrorMessageSeverity SystemOneDriveAccountMessageSeverity { get; protected set; }
        /// <summary>
        /// Like SystemSpecifyErrorMessages, this flag changes only for 0 or 1.
        /// </summary>
        public bool SystemFirstSignInReboot { get; protected set; }
        public int SystemFirstSignInRebootTime { get; protected set; }
        public int SystemFirstSignInRemoteStorageCheckInterval { get; protected set; }
        /// <summary>
        /// Null unless BitLockerSyncDrive parses as a BitLockerMode name or number. A failed parse
        /// sets it back to null rather than to a fixed mode.
        /// </summary>
        public BitLockerMode? SystemBitLockerSyncDrive { get; protected set; }

        /// <summary>
        /// WorkspaceMaxDisplay and WorkspaceMaxCreate in [Init] accept only values above zero. Zero
        /// or a negative number keeps the default of 50.
        /// </summary>
        public int InitWorkspaceMaxDisplay { get; protected set; }
        public int InitWorkspaceMaxCreate { get; protected set; }
        /// <summary>
        /// Null means no font was given. An empty Font value also resets it to null.
        /// </summary>
        public string InitFont { get; protected set; }
        /// <summary>
        /// Read with Convert.ToInt32 and no range check, so any integer, including a negative one,
        /// is stored.
        /// </summary>
        public int InitUserdataNotMigrated { get; protected set; }
        public virtual int InitExplorerAccessRestriction { get; protected set; }
        /// <summary>
        /// Parsed from ExplorerDisplayDrive by enum name or number. A failed parse keeps HideAll or
        /// whatever an earlier Load stored.
        /// </summary>
        public ExplorerDisplayDriveMode InitExplorerDisplayDrive { get; protected set; }
        public int InitOnetimeWorkspaceNotAvailable { get; protected set; }

        /// <summary>
        /// Show in [Plate] accepts 0, 1, True or False, compared case-insensitively. Anything else
        /// keeps the current value.
        /// </summary>
        public bool PlateShow { get; protected set; }
        /// <summary>
        /// ItemMaxDisplay, ViewInterval, WorkspaceMaxDisplay and FileExistsCheckInterval require
        /// values above zero. WorkspaceInterval and UpdateMessageInterval also accept zero.
        /// </summary>
        public int PlateItemMaxDisplay { get; protected set; }
        public int PlateViewInterval { get; protected set; }
        public int PlateWorkspaceInterval { get; protected set; }
        public string PlateFont { get; protected set; }
        public int PlateWorkspaceMaxDisplay { get; protected set; }
        public int PlateFileExistsCheckInterval { get; protected set; }
        public int PlateUpdateMessageInterval { get; protected set; }

        /// <summary>
        /// Holds the raw lines of [AdminUserList], trimmed and unquoted, or null when that section
        /// has none.
        /// </summary>
        public List<string> AdminUserList { get; protected set; }
        /// <summary>
        /// Holds XDir entries built only from lines that begin with a letter followed by a colon,
        /// such as D:\Work. Other lines in [WritableDirList] are dropped.
        /// </summary>
        public List<XDir> WritableDirList { get; protected set; }

        /// <summary>
        /// Set from an integer: any value above zero means true, and zero or a negative value means
        /// false. Non-numeric text such as True throws, is logged and keeps the current value.
        /// </summary>
        public bool OneDriveBackupProhibit { get; protected set; }
        public bool WindowsTerminalHide { get; protected set; }

        /// <summary>
        /// Null means the key was absent. An empty value in [Option] stores the empty string, so
        /// the two cases stay distinguishable.
        /// </summary>
        public string OptionServerName { get; protected set; }
        public string OptionShareName { get; protected set; }
        public string OptionGroupName { get; protected set; }

        /// <summary>
        /// InitializeDefault does not reset these nullable workspace settings. A failed enum parse
        /// sets them to null, and when a key is missing they keep whatever an earlier Load on this
        /// instance stored.
        /// </summary>
        public WorkspaceModeType? SystemWorkspaceModeType { get; protected set; }
        public string SystemWorkspaceName { get; protected set; }
        public WorkspaceLocationType? SystemWorkspaceLocation { get; protected set; }
        public VolatileType? SystemVolatileType { get; protected set; }
        public string SystemRAMDiskDriveLetter { get; protected set; }
        public MountStartType? SystemMountStartType { get; protected set; }


        /// <summary>
        /// Gives a usable instance without touching the disk; InitStatus ends as LoadDefault.
        /// </summary>
        public SettingsIniFile()
        {
            InitializeDefault();
        }

        /// <summary>
        /// A blank or null path skips file access and applies defaults only. Otherwise InitStatus
        /// reports Load's outcome; for example, a missing file gives SettingFilePathNotFound while
        /// every property still holds its default.
        /// </summary>
        public SettingsIniFile(string settingFilePath)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, settingFilePath, "Settings");

            if (!string.IsNullOrWhiteSpace(settingFilePath))
            {
                // The reset has to come first because Load overwrites only properties whose keys
                // appear and parse, so every absent key must already hold its default.
                SetDefault();

                // The return value is not checked here; callers read InitStatus instead.
                Load(settingFilePath);
            }
            else
            {
                InitializeDefault();
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "Settings");
        }


        /// <summary>
        /// Virtual and called from both constructors, so an override runs before the derived
        /// class's own constructor body and cannot rely on anything that body sets. It assigns each
        /// default directly and ends by marking InitStatus as LoadDefault.
        /// </summary>
        protected virtual void InitializeDefault()
        {
            VersionModules = new Version("1.0.0.0");
            VersionSettings = new Version("1.0.0.0");

            // These wide bounds stay in place unless the file supplies a low-high pair for the
            // matching key.
            ConditionWindowsVersion = new VersionRange("0.0.0.0", "999.999.999.999");
            ConditionWindowsRelease = 0;
            ConditionOneDriveVersion = new VersionRange("0.0.0.0", "999.999.999.999");
            ConditionBoxDriveVersion = new VersionRange("0.0.0", "999.999.999");

            OneDrivePolicyFilesOnDemandEnabled = null;
            OneDrivePolicyDisablePersonalSync = null;
            OneDrivePolicyAllowTenantListEnabled = null;
            OneDrivePolicyBlockTenantListEnabled = null;

            // Each value below is overwritten during Load only when its key appears in the file
            // with an acceptable value.
            SystemLogLevel = LogLevels.Normal;
            SystemOneDriveCacheAutoRemoveTimespan = 180;
            // Copied from the timespan default so the two start equal. Load repeats this copy
            // after parsing when the file omits the remaining-time key.
            SystemOneDriveCacheRemainingTime = SystemOneDriveCacheAutoRemoveTimespan;
            SystemInitOneDriveCacheLogFlushCount = 10000;
            SystemInitOneDriveCacheLogOnlyCached = true;
            SystemPlateOneDriveCacheLogFlushCount = 50;
            SystemProtectPolicy = true;
            SystemProtectDriver = true;
            SystemProtectWatch = true;
            SystemCachedFilesWatch = CachedFilesWatch.Monitored;

            // Load also falls back to this value when CachedFileClearMode fails to parse.
            SystemCachedFileClearMode = CachedFileClearMode.Singin;
            SystemPinned = Pinned.Disabled;
            SystemAutoPinExecuteInterval = 300;
            SystemAutoPinnedFile = AutoPinned.Disabled;
            SystemProtectAutoRemove = true;
            System3DObjectsShellFolderEnabled = true;
            SystemUpdateCheckInterval = 3600;
            SystemUpdateCheckStartInterval = 300;
            SystemLogUpInterval = 3600;
            SystemCacheLogUpInterval = 3600;
            SystemOneDriveWatcherBufferSize = 0;
            SystemCacheLogFlushTiming = 0;
            SystemRAMDiskSize = 256;
            SystemRemoteDesktopConnection = RemoteDesktopConnection.Prohibit;
            ModuleUpdateMode = ModuleUpdateMode.OnlineDownloadAndAutoUpdate;

            SystemSpecifyErrorMessages = false;
            SystemFirstSignInMessage = "";
            SystemFirstSignInMessageSeverity = ErrorMessageSeverity.Error;
            SystemOneDriveAccountMessage = "";
            SystemOneDriveAccountMessageSeverity = ErrorMessageSeverity.Error;
            SystemFirstSignInReboot = false;
            SystemFirstSignInRebootTime = 60;
            SystemFirstSignInRemoteStorageCheckInterval = 5;
            SystemSyncFolderPathType = SyncFolderPathType.Legacy;
            SystemBitLockerSyncDrive = null;

            InitWorkspaceMaxDisplay = 50;
            InitWorkspaceMaxCreate = 50;
            InitFont = null;
            InitUserdataNotMigrated = 2;
            InitExplorerAccessRestriction = 0;
            InitExplorerDisplayDrive = ExplorerDisplayDriveMode.HideAll;
            InitOnetimeWorkspaceNotAvailable = 0;

            PlateShow = true;
            PlateItemMaxDisplay = 50;
            PlateViewInterval = 3;
            PlateWorkspaceInterval = 30;
            PlateWorkspaceMaxDisplay = 50;
            PlateFont = null;
            PlateFileExistsCheckInterval = 10;
            PlateUpdateMessageInterval = 600;

            // The list settings start as null, not empty. Load creates a list only when its
            // section has entries, so consumers must handle null.
            AdminUserList = null;
            OneDriveAllowTenantList = null;
            OneDriveBlockTenantList = null;
            AutoPinFolderPathList = null;
            AutoPinFileList = null;
            WritableDirList = null;
            OneDriveBackupProhibit = true;
            WindowsTerminalHide = true;

            // Option names start as null; Load stores the empty string when a key is present but
            // blank.
            OptionServerName = null;
            OptionShareName = null;
            OptionGroupName = null;

            // Set last, so the status reflects a completed reset; an exception partway through
            // would leave the previous status in place.
            InitStatus = PsgdErr.LoadDefault;
        }


        /// <summary>
        /// Wraps InitializeDefault so that a failure is logged and reported as Exception_SetDefault
        /// instead of being thrown. On success it returns LoadDefault, the same value
        /// InitializeDefault stores in InitStatus.
        /// </summary>
        public virtual PsgdErr SetDefault()
        {
            PsgdErr rv = PsgdErr.LoadDefault;

            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetDefault");

            try
            {
                InitializeDefault();
            }
            catch (Exception ex)
            {
                // The exception is logged before the result code is replaced, so the underlying
                // cause is kept in the log.
                Log.WriteException(ex.HResult, ex, "SetDefault");

                rv = PsgdErr.Exception_SetDefault;
                Log.Write(
                        LogLevels.Normal
                        , LogTypes.Error
                        , (int)rv
                        , "Set Default Setting file failed"
                        , "SetDefault"
                    );
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)rv, null, "SetDefault");

            return rv;
        }


        /// <summary>
        /// Parses in two stages: first every line of the file is sorted into a dictionary or list
        /// for its section, then each collection is applied to the properties. Values that are
        /// missing, out of range or unparsable leave the current value, so the instance is normally
        /// reset with SetDefault first. The result is Success_Start, SettingFilePathNotFound for a
        /// missing file, SettingFileNotFound if the path check throws, or Exception_SettingFileLoad
        /// if reading or applying fails. InitStatus always receives it.
        /// </summary>
        public virtual PsgdErr Load(string settingFilePath = null)
        {
            // Trims whitespace, then strips one pair of surrounding double quotes. "abc" becomes
            // abc, a bare pair "" becomes empty, and a lone quote character, which both starts and
            // ends with a quote, also becomes empty. Inner quotes stay, so "a"b" becomes a"b.
            string trim(string v)
            {
                string trimmed = v.Trim();

                if (trimmed.StartsWith("\"") && trimmed.EndsWith("\""))
                {
                    if (trimmed.Length >= 3)
                    {
                        trimmed = trimmed.Substring(1, trimmed.Length - 2);
                    }
                    else
                    {
                        trimmed = "";
                    }
                }

                return trimmed;
            }

            // Success_Start stays the result unless the path check changes it; the parse block
            // below runs only while it is unchanged.
            PsgdErr rv = PsgdErr.Success_Start;

            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Load");

            try
            {
                // A blank argument keeps the previously set SettingsIniPath, so a caller can set
                // that property and call Load() with no argument.
                if (!string.IsNullOrWhiteSpace(settingFilePath))
                {
                    SettingsIniPath = settingFilePath;
                }

                // File.Exists returns false for a null or empty path, so a Load with no path set
                // anywhere also ends here with SettingFilePathNotFound.
                if (!File.Exists(SettingsIniPath))
                {
                    rv = PsgdErr.SettingFilePathNotFound;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Load");
                // Any exception from the path check is reported as SettingFileNotFound, a
                // different code from the plain missing-file case.
                rv = PsgdErr.SettingFileNotFound;
            }

            // When the path check failed, parsing is skipped entirely and every property keeps the
            // value it had.
            if (rv == PsgdErr.Success_Start)
            {
                try
                {
                    // Each section gets its own dictionary, so the same key name in two sections,
                    // such as WorkspaceMaxDisplay in [Init] and [Plate], stays apart. The
                    // dictionaries use the default case-sensitive comparer, while the lookups
                    // below compare key names case-insensitively.
                    Dictionary<string, string> versions = new Dictionary<string, string>();
                    Dictionary<string, string> conditions = new Dictionary<string, string>();
                    Dictionary<string, string> onedrivePolicies = new Dictionary<string, string>();
                    Dictionary<string, string> systems = new Dictionary<string, string>();
                    Dictionary<string, string> inits = new Dictionary<string, string>();
                    Dictionary<string, string> plates = new Dictionary<string, string>();
                    Dictionary<string, string> options = new Dictionary<string, string>();
                    // List sections collect their raw lines here first; the public lists are built
                    // from them only after the whole file has been read.
                    List<string> tmpAdminUserList = new List<string>();
                    List<string> tmpAllowTenantList = new List<string>();
                    List<string> tmpBlockTenantList = new List<string>();
                    List<string> tmpAutoPinFileList = new List<string>();
                    List<string> tmpAutoPinFolderPathList = new List<string>();
                    List<string> tmpWritableDirList = new List<string>();

                    // StreamReader honours a byte-order mark and otherwise reads UTF-8. The using
                    // block closes the file even when parsing throws.
                    using (StreamReader sr = new StreamReader(SettingsIniPath))
                    {
                        // Lines before the first recognised header, or after an unrecognised one,
                        // are ignored while this stays UnKnown.
                        SettingsSection settingsSection = SettingsSection.UnKnown;

                        while (true)
                        {
                            // EndOfStream is checked before each read, and the null check guards
                            // the read itself; either one ends the loop.
                            if (sr.EndOfStream) break;
                            string line = sr.ReadLine();
                            if (line == null) break;
                            // Trimming first lets headers, comments and keys be indented.
                            line = line.Trim();

                            // Only whole-line comments are recognised, by a leading #, // or '.
                            // Text after a value on the same line, as in LogLevel=Debug # note,
                            // becomes part of the value.
                            if (line.Length == 0) continue;
                            if (line.StartsWith("#")) continue;
                            if (line.StartsWith("//")) continue;
                            if (line.StartsWith("'")) continue;

                            // A header must be the whole trimmed line and match
                            // case-insensitively. [system] is accepted, but [ System ] with inner
                            // spaces is not and switches the state to UnKnown.
                            if (line.StartsWith("[") && line.EndsWith("]"))
                            {
                                if (string.Compare("[Version]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.Version;
                                    continue;
                                }

                                if (string.Compare("[Condition]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.Condition;
                                    continue;
                                }

                                if (string.Compare("[OneDrivePolicy]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.OneDrivePolicy;
                                    continue;
                                }

                                if (string.Compare("[System]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.System;
                                    continue;
                                }

                                if (string.Compare("[Init]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.Init;
                                    continue;
                                }

                                if (string.Compare("[Plate]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.Plate;
                                    continue;
                                }

                                if (string.Compare("[Option]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.Option;
                                    continue;
                                }

                                if (string.Compare("[AdminUserList]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.AdminUserList;
                                    continue;
                                }

                                if (string.Compare("[OneDriveAllowTenantList]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.OneDriveAllowTenantList;
                                    continue;
                                }

                                if (string.Compare("[OneDriveBlockTenantList]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.OneDriveBlockTenantList;
                                    continue;
                                }

                                if (string.Compare("[AutoPinFile]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.AutoPinFile;
                                    continue;
                                }

                                if (string.Compare("[AutoPinFolderPath]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.AutoPinFolderPath;
                                    continue;
                                }

                                if (string.Compare("[WritableDirList]", line, true) == 0)
                                {
                                    settingsSection = SettingsSection.WritableDirList;
                                    continue;
                                }

                                // An unrecognised header stops collection until the next known
                                // header, so its keys cannot leak into the previous section.
                                settingsSection = SettingsSection.UnKnown;
                                continue;
                            }

                            // Key and list lines that appear under no recognised header are
                            // dropped here.
                            if (settingsSection == SettingsSection.UnKnown)
                            {
                                continue;
                            }

                            // The key/value sections share one split path; list sections skip this
                            // block and are handled line by line below.
                            if (
                                        settingsSection == SettingsSection.Version
                                    || settingsSection == SettingsSection.Condition
                                    || settingsSection == SettingsSection.OneDrivePolicy
                                    || settingsSection == SettingsSection.System
                                    || settingsSection == SettingsSection.Init
                                    || settingsSection == SettingsSection.Plate
                                    || settingsSection == SettingsSection.Option
                                )
                            {
                                string key = null;
                                string value = null;

                                // Splits at the first equals sign only, so Name=a=b gives key Name
                                // and value a=b. A line without an equals sign yields one part and
                                // is skipped.
                                string[] kv = line.Split(new char[] { '=' }, 2);
                                if (kv.Length == 2)
                                {
                                    key = trim(kv[0]);
                                    value = trim(kv[1]);
                                }

                                // Key and value are null together only when the line had no equals
                                // sign. An empty key or value, as in =x or Name=, is still stored.
                                if (key == null) continue;
                                if (value == null) continue;

                                // Dictionary.Add throws on a key repeated with the same case in
                                // one section. The outer catch then returns
                                // Exception_SettingFileLoad before any value from the file has
                                // been applied.
                                if (settingsSection == SettingsSection.Version)
                                {
                                    versions.Add(key, value);
                                    continue;
                                }

                                if (settingsSection == SettingsSection.Condition)
                                {
                                    conditions.Add(key, value);
                                    continue;
                                }

                                if (settingsSection == SettingsSection.OneDrivePolicy)
                                {
                                    onedrivePolicies.Add(key, value);
                                    continue;
                                }

                                if (settingsSection == SettingsSection.System)
                                {
                                    systems.Add(key, value);
                                    continue;
                                }

                                if (settingsSection == SettingsSection.Init)
                                {
                                    inits.Add(key, value);
                                    continue;
                                }

                                if (settingsSection == SettingsSection.Plate)
                                {
                                    plates.Add(key, value);
                                    continue;
                                }

                                if (settingsSection == SettingsSection.Option)
                                {
                                    options.Add(key, value);
                                    continue;
                                }
                            }

                            // List sections take every non-comment line whole, including any that
                            // contain an equals sign, after trim has removed whitespace and one
                            // pair of quotes.
                            if (settingsSection == SettingsSection.AdminUserList)
                            {
                                tmpAdminUserList.Add(trim(line));
                                continue;
                            }

                            if (settingsSection == SettingsSection.OneDriveAllowTenantList)
                            {
                                tmpAllowTenantList.Add(trim(line));
                                continue;
                            }

                            if (settingsSection == SettingsSection.OneDriveBlockTenantList)
                            {
                                tmpBlockTenantList.Add(trim(line));
                                continue;
                            }

                            if (settingsSection == SettingsSection.WritableDirList)
                            {
                                tmpWritableDirList.Add(trim(line));
                                continue;
                            }

                            if (settingsSection == SettingsSection.AutoPinFile)
                            {
                                tmpAutoPinFileList.Add(trim(line));
                                continue;
                            }

                            if(settingsSection == SettingsSection.AutoPinFolderPath)
                            {
                                tmpAutoPinFolderPathList.Add(trim(line));
                                continue;
                            }
                        }
                    }

                    // Each known key is applied inside its own try, so one bad value is logged and
                    // the rest of the section is still processed. Unknown keys are ignored.
                    if (versions?.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> kv in versions)
                        {
                            // Version needs two to four numeric parts, so text such as 1 or 1.x
                            // throws, is logged, and VersionModules stays unchanged.
                            if (string.Compare(kv.Key, "Modules", true) == 0)
                            {
                                try
                                {
                                    VersionModules = new Version(kv.Value);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "Settings", true) == 0)
                            {
                                try
                                {
                                    VersionSettings = new Version(kv.Value);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }
                        }
                    }

                    if (conditions?.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> kv in conditions)
                        {
                            if (string.Compare(kv.Key, "WindowsVersion", true) == 0)
                            {
                                try
                                {
                                    // Split at the first hyphen into lower and upper bounds, each
                                    // trimmed. Any exception raised while building the range is
                                    // logged and the previous range is kept.
                                    string[] s = kv.Value.Split(new char[] { '-' }, 2);
                                    if (s != null && s.Length == 2)
                                    {
                                        ConditionWindowsVersion = new VersionRange(s[0].Trim(), s[1].Trim());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "WindowsRelease", true) == 0)
                            {
                                try
                                {
                                    // The current culture decides which decimal separator is
                                    // accepted. A failure is logged and the old value kept.
                                    ConditionWindowsRelease = Convert.ToDouble(kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "OneDriveVersion", true) == 0)
                            {
                                try
                                {
                                    // Uses the same low-high parsing as WindowsVersion.
                                    string[] s = kv.Value.Split(new char[] { '-' }, 2);
                                    if (s != null && s.Length == 2)
                                    {
                                        ConditionOneDriveVersion = new VersionRange(s[0].Trim(), s[1].Trim());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "BoxDriveVersion", true) == 0)
                            {
                                try
                                {
                                    string[] s = kv.Value.Split(new char[] { '-' }, 2);
                                    if (s != null && s.Length == 2)
                                    {
                                        ConditionBoxDriveVersion = new VersionRange(s[0].Trim(), s[1].Trim());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }
                        }
                    }

                    if (onedrivePolicies?.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> kv in onedrivePolicies)
                        {
                            // 0 or False sets false and 1 or True sets true, case-insensitively.
                            // Any other text leaves the property null or at the value an earlier
                            // Load set; the three policy keys below follow the same rule.
                            if (string.Compare(kv.Key, "FilesOnDemandEnabled", true) == 0)
                            {
                                try
                                {
                                    if (string.Compare(kv.Value, "0", true) == 0 || string.Compare(kv.Value, "False", true) == 0)
                                    {
                                        OneDrivePolicyFilesOnDemandEnabled = false;
                                    }
                                    else
                                    if (string.Compare(kv.Value, "1", true) == 0 || string.Compare(kv.Value, "True", true) == 0)
                                    {
                                        OneDrivePolicyFilesOnDemandEnabled = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "DisablePersonalSync", true) == 0)
                            {
                                try
                                {
                                    if (string.Compare(kv.Value, "0", true) == 0 || string.Compare(kv.Value, "False", true) == 0)
                                    {
                                        OneDrivePolicyDisablePersonalSync = false;
                                    }
                                    else
                                    if (string.Compare(kv.Value, "1", true) == 0 || string.Compare(kv.Value, "True", true) == 0)
                                    {
                                        OneDrivePolicyDisablePersonalSync = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "AllowTenantListEnabled", true) == 0)
                            {
                                try
                                {
                                    if (string.Compare(kv.Value, "0", true) == 0 || string.Compare(kv.Value, "False", true) == 0)
                                    {
                                        OneDrivePolicyAllowTenantListEnabled = false;
                                    }
                                    else
                                    if (string.Compare(kv.Value, "1", true) == 0 || string.Compare(kv.Value, "True", true) == 0)
                                    {
                                        OneDrivePolicyAllowTenantListEnabled = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "BlockTenantListEnabled", true) == 0)
                            {
                                try
                                {
                                    if (string.Compare(kv.Value, "0", true) == 0 || string.Compare(kv.Value, "False", true) == 0)
                                    {
                                        OneDrivePolicyBlockTenantListEnabled = false;
                                    }
                                    else
                                    if (string.Compare(kv.Value, "1", true) == 0 || string.Compare(kv.Value, "True", true) == 0)
                                    {
                                        OneDrivePolicyBlockTenantListEnabled = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                       }
                    }

                    // Records whether the file set OneDriveCacheRemainingTime, so the copy from
                    // the timespan after the loop happens only when it did not, whichever key came
                    // first.
                    bool bOneDriveCacheRemainingTime = false;
                    if (systems?.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> kv in systems)
                        {
                            if (string.Compare(kv.Key, "LogLevel", true) == 0)
                            {
                                try
                                {
                                    // Resets to Normal before matching, so an unknown name such as
                                    // Verbose ends as Normal rather than keeping an earlier level.
                                    SystemLogLevel = LogLevels.Normal;

                                    string tmp = kv.Value.Trim();
                                    // An empty value, as in LogLevel=, turns logging off.
                                    if (tmp.Length == 0 || string.Compare(tmp, "None", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.None;
                                    }
                                    else if (string.Compare(tmp, "Normal", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.Normal;
                                    }
                                    else if (string.Compare(tmp, "Debug", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.Debug;
                                    }
                                    else if (string.Compare(tmp, "DeepDebug", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.DeepDebug;
                                    }
                                    else
                                    {
                                        SystemLogLevel = LogLevels.Normal;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            // Lists protections to turn off, separated by commas and matched
                            // case-insensitively with surrounding spaces ignored. For example,
                            // Policy, Watch clears SystemProtectPolicy, SystemProtectWatch and
                            // SystemProtectAutoRemove and leaves SystemProtectDriver true. Unknown
                            // names are ignored, and nothing here sets a flag back to true.
                            if (string.Compare(kv.Key, "ProtectDisabled", true) == 0)
                            {
                                string[] commands = null;
                                try
                                {
                                    commands = kv.Value.Trim().Split(',');
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }

                                if (commands != null && commands.Length > 0)
                                {
                                    foreach (string v in commands)
                                    {
                                        string cmd = v.Trim();
                                        if (string.Compare(cmd, "Policy", true) == 0)
                                        {
                                            SystemProtectPolicy = false;
                                        }
                                        if (string.Compare(cmd, "Driver", true) == 0)
                                        {
                                            SystemProtectDriver = false;
                                        }
                                        // Watch also turns off auto-remove, so when this key
                                        // disables watching, SystemProtectAutoRemove becomes false
                                        // as well.
                                        if (string.Compare(cmd, "Watch", true) == 0)
                                        {
                                            SystemProtectWatch = false;
                                            SystemProtectAutoRemove = false;
                                        }
                                        if (string.Compare(cmd, "AutoRemove", true) == 0)
                                        {
                                            SystemProtectAutoRemove = false;
                                        }
                                    }
                                }

                                continue;
                            }

                            if (string.Compare(kv.Key, "OneDriveCacheAutoRemoveTimespan", true) == 0)
                            {
                                try
                                {
                                    // Zero is accepted and negative numbers are ignored.
                                    // Non-numeric text or a number outside the int range throws
                                    // and is logged, keeping the current value. The other
                                    // non-negative integer keys below follow the same pattern.
                                    int n = Convert.ToInt32(kv.Value.Trim()); 
                                    if (n >= 0)
                                    {
                                        SystemOneDriveCacheAutoRemoveTimespan = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "OneDriveCacheRemainingTime", true) == 0)
                            {
                                try
                                {
                                    // The flag is set only for a valid non-negative value, so a
                                    // bad value here falls back to the timespan copy after the
                                    // loop rather than keeping 180. For example,
                                    // OneDriveCacheAutoRemoveTimespan=60 with
                                    // OneDriveCacheRemainingTime=abc yields 60 for both.
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemOneDriveCacheRemainingTime = n;
                                        bOneDriveCacheRemainingTime = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "InitOneDriveCacheLogFlushCount", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemInitOneDriveCacheLogFlushCount = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "InitOneDriveCacheLogOnlyCached", true) == 0)
                            {
                                try
                                {
                                    // kv.Value was already trimmed and unquoted when the line was
                                    // split, so it can be compared directly.
                                    if (string.Compare(kv.Value, "0", true) == 0 || string.Compare(kv.Value, "False", true) == 0)
                                    {
                                        SystemInitOneDriveCacheLogOnlyCached = false;
                                    }
                                    else if (string.Compare(kv.Value, "1", true) == 0 || string.Compare(kv.Value, "True", true) == 0)
                                    {
                                        SystemInitOneDriveCacheLogOnlyCached = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "PlateOneDriveCacheLogFlushCount", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemPlateOneDriveCacheLogFlushCount = n;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "3DObjectsShellFolderEnabled", true) == 0)
                            {
                                try
                                {
                                    if (string.Compare(kv.Value, "0", true) == 0 || string.Compare(kv.Value, "False", true) == 0)
                                    {
                                        System3DObjectsShellFolderEnabled = false;
                                    }
                                    else if (string.Compare(kv.Value, "1", true) == 0 || string.Compare(kv.Value, "True", true) == 0)
                                    {
                                        System3DObjectsShellFolderEnabled = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "ModuleUpdateMode", true) == 0)
                            {
                                try
                                {
                                    // Only 0, 1 and 2 map to a mode; non-numeric text throws and
                                    // is logged.
                                    switch(Convert.ToInt32(kv.Value.Trim()))
                                    {
                                        case 0: ModuleUpdateMode = ModuleUpdateMode.DownloadFromManagementFolderAndAutoUpdate; break;
                                        case 1: ModuleUpdateMode = ModuleUpdateMode.OnlineDownloadAndAutoUpdate; break;
                                        case 2: ModuleUpdateMode = ModuleUpdateMode.OnlineDownloadAndManualUpdate; break;
                                    }
                                    // else remains the default.
                                }
                                catch(Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "UpdateCheckInterval", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if(n >= 0)
                                    {
                                        SystemUpdateCheckInterval = n;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "UpdateCheckStartInterval", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemUpdateCheckStartInterval = n;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "LogUpInterval", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemLogUpInterval = n;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "CacheLogUpInterval", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemCacheLogUpInterval = n;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "OneDriveWatcherBufferSize", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemOneDriveWatcherBufferSize = n;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "RAMDiskSize", true) == 0)
                            {
                                try
                                {
                                    string s = kv.Value.Trim();
                                    // A TryParse failure stores 0 instead of keeping the current
                                    // size, and no lower bound is applied.
                                    SystemRAMDiskSize = int.TryParse(s, out int size) ? size : 0;
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "CacheLogFlushTiming", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemCacheLogFlushTiming = n;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "SystemCachedFilesWatch", true) == 0)
                            {
                                try
                                {
                                    // Unlike its neighbours, this key name carries the System
                                    // prefix. The number is compared with the enum's underlying
                                    // values, so only those two exact numbers change the setting.
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        if (n == (int)CachedFilesWatch.UnMonitored)
                                        {
                                            SystemCachedFilesWatch = CachedFilesWatch.UnMonitored;
                                        }
                                        else if(n == (int)CachedFilesWatch.Monitored)
                                        {
                                            SystemCachedFilesWatch = CachedFilesWatch.Monitored;
                                        }
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "CachedFileClearMode", true) == 0)
                            {
                                try
                                {
                                    // Enum.Parse accepts a case-sensitive member name or any
                                    // integer text, including one that matches no member. An
                                    // unknown name or an empty value throws and lands in the catch
                                    // below.
                                    SystemCachedFileClearMode = (CachedFileClearMode)Enum.Parse(typeof(CachedFileClearMode), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    SystemCachedFileClearMode = CachedFileClearMode.Singin;      //default mode, due to cover invalid settings.
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "OneDriveBackupProhibit", true) == 0)
                            {
                                try
                                {
                                    // Uses int.Parse rather than the 0/1/True/False matching used
                                    // elsewhere, so True throws and the current value, true after
                                    // defaults, stays.
                                    OneDriveBackupProhibit = int.Parse(kv.Value.Trim()) > 0 ? true : false ;
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "WindowsTerminalHide", true) == 0)
                            {
                                try
                                {
                                    // Follows the same integer rule as OneDriveBackupProhibit.
                                    WindowsTerminalHide = int.Parse(kv.Value.Trim()) > 0  ? true : false;
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "PinnedEnabled", true) == 0)
                            {
                                try
                                {
                                    // The catch does not touch the setting, so a bad value keeps
                                    // the current one, Disabled after defaults.
                                    SystemPinned = (Pinned)Enum.Parse(typeof(Pinned), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "AutoPinExecuteInterval", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemAutoPinExecuteInterval = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "AutoPinnedEnabled", true) == 0)
                            {
                                try
                                {
                                    // A successfully parsed value can still be forced back to
                                    // Disabled after parsing if either auto-pin list section is
                                    // empty.
                                    SystemAutoPinnedFile = (AutoPinned)Enum.Parse(typeof(AutoPinned), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "PermitRemoteDesktopConnection", true) == 0)
                            {
                                try
                                {
                                    // A bad value keeps the current mode, Prohibit after defaults,
                                    // because the catch does not assign it.
                                    SystemRemoteDesktopConnection = (RemoteDesktopConnection)Enum.Parse(typeof(RemoteDesktopConnection), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "SpecifyErrorMessages", true) == 0)
                            {
                                try
                                {
                                    string s = kv.Value.Trim();
                                    // Only 0 and 1 change the flag; any other text, including
                                    // True, leaves it as it was.
                                    if (string.Compare(kv.Value, "0", true) == 0)
                                    {
                                        SystemSpecifyErrorMessages = false;
                                    }
                                    else
                                    if (string.Compare(kv.Value, "1", true) == 0)
                                    {
                                        SystemSpecifyErrorMessages = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "First_Sign-in_Message", true) == 0)
                            {
                                try
                                {
                                    string s = kv.Value.Trim();
                                    // An empty value keeps the previous message rather than
                                    // clearing it.
                                    if (!string.IsNullOrEmpty(s))
                                    {
                                        SystemFirstSignInMessage = s;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "First_Sign-in_Message_Severity", true) == 0)
                            {
                                try
                                {
                                    // On failure the current severity, Error after defaults,
                                    // stays.
                                    SystemFirstSignInMessageSeverity = (ErrorMessageSeverity)Enum.Parse(typeof(ErrorMessageSeverity), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "OneDrive_Account_Message", true) == 0)
                            {
                                try
                                {
                                    string s = kv.Value.Trim();
                                    if (!string.IsNullOrEmpty(s))
                                    {
                                        SystemOneDriveAccountMessage = s;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "OneDrive_Account_Message_Severity", true) == 0)
                            {
                                try
                                {
                                    SystemOneDriveAccountMessageSeverity = (ErrorMessageSeverity)Enum.Parse(typeof(ErrorMessageSeverity), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "First_Sign-in_Reboot", true) == 0)
                            {
                                try
                                {
                                    string s = kv.Value.Trim();
                                    // Only 0 and 1 change the reboot flag.
                                    if (string.Compare(kv.Value, "0", true) == 0)
                                    {
                                        SystemFirstSignInReboot = false;
                                    }
                                    else
                                    if (string.Compare(kv.Value, "1", true) == 0)
                                    {
                                        SystemFirstSignInReboot = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "First_Sign-in_RebootTime", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemFirstSignInRebootTime = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "First_Sign-in_RemoteStorageCheckInterval", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        SystemFirstSignInRemoteStorageCheckInterval = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "SyncFolderPathType", true) == 0)
                            {
                                try
                                {
                                    SystemSyncFolderPathType = (SyncFolderPathType)Enum.Parse(typeof(SyncFolderPathType), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    SystemSyncFolderPathType = SyncFolderPathType.Legacy;      // Legacy mode selected due to cover invalid settings.
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "WorkspaceModeType", true) == 0)
                            {
                                try
                                {
                                    // A value that does not parse clears the setting to null, so
                                    // callers see the same state as for an absent key on a fresh
                                    // instance.
                                    SystemWorkspaceModeType = (WorkspaceModeType)Enum.Parse(typeof(WorkspaceModeType), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    SystemWorkspaceModeType = null;
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "WorkspaceName", true) == 0)
                            {
                                try
                                {
                                    // Stored trimmed even when empty, so WorkspaceName= sets the
                                    // empty string rather than null.
                                    SystemWorkspaceName = kv.Value.Trim();
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                    SystemWorkspaceName = null;
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "WorkspaceLocation", true) == 0)
                            {
                                try
                                {
                                    SystemWorkspaceLocation = (WorkspaceLocationType)Enum.Parse(typeof(WorkspaceLocationType), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    SystemWorkspaceLocation = null;
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "VolatileType", true) == 0)
                            {
                                try
                                {
                                    SystemVolatileType = (VolatileType)Enum.Parse(typeof(VolatileType), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    SystemVolatileType = null;
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "RAMDiskDriveLetter", true) == 0)
                            {
                                try
                                {
                                    // Stored as written after trimming, with no check on its
                                    // length or form.
                                    SystemRAMDiskDriveLetter = kv.Value.Trim();
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                    SystemRAMDiskDriveLetter = null;
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "MountStartType", true) == 0)
                            {
                                try
                                {
                                    SystemMountStartType = (MountStartType)Enum.Parse(typeof(MountStartType), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    SystemMountStartType = null;
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "BitLockerSyncDrive", true) == 0)
                            {
                                try
                                {
                                    SystemBitLockerSyncDrive = (BitLockerMode)Enum.Parse(typeof(BitLockerMode), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    SystemBitLockerSyncDrive = null;
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }
                        }
                    }

                    // Runs after all [System] keys, so the final timespan is the one copied,
                    // wherever it appeared. For example, with only
                    // OneDriveCacheAutoRemoveTimespan=120 both values end as 120; with neither
                    // key, both stay 180.
                    if (bOneDriveCacheRemainingTime == false)
                    {
                        SystemOneDriveCacheRemainingTime = SystemOneDriveCacheAutoRemoveTimespan;
                    }

                    if (inits?.Count > 0)
                    {
                        foreach(KeyValuePair<string, string> kv in inits)
                        {
                            if (string.Compare(kv.Key, "WorkspaceMaxDisplay", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    // Zero is rejected here, unlike the non-negative checks in
                                    // [System].
                                    if (n > 0)
                                    {
                                        InitWorkspaceMaxDisplay = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "WorkspaceMaxCreate", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n > 0)
                                    {
                                        InitWorkspaceMaxCreate = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "Font", true) == 0)
                            {
                                try
                                {
                                    // An empty Font clears any earlier font to null rather than
                                    // keeping it.
                                    string font = kv.Value.Trim();
                                    if (font.Length > 0)
                                    {
                                        InitFont = font;
                                    }
                                    else
                                    {
                                        InitFont = null;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "UserdataNotMigrated", true) == 0)
                            {
                                try
                                {
                                    // kv.Value is already trimmed, and any integer is stored with
                                    // no range check.
                                    InitUserdataNotMigrated = Convert.ToInt32(kv.Value);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            // This branch and the next two form an else-if chain. Only the last
                            // ends with continue, but nothing follows the chain in the loop body,
                            // so every branch moves on to the next key.
                            if (string.Compare(kv.Key, "ExplorerAccessRestriction", true) == 0)
                            {
                                try
                                {
                                    // Stored with no range check.
                                    InitExplorerAccessRestriction = Convert.ToInt32(kv.Value);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                            }
                            else if (string.Compare(kv.Key, "ExplorerDisplayDrive", true) == 0)
                            {
                                try
                                {
                                    InitExplorerDisplayDrive = (ExplorerDisplayDriveMode)Enum.Parse(typeof(ExplorerDisplayDriveMode), kv.Value.Trim());
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                            }
                            else if(string.Compare(kv.Key, "OnetimeWorkspaceNotAvailable", true) == 0)
                            {
                                try
                                {
                                    // Stored with no range check, like UserdataNotMigrated.
                                    InitOnetimeWorkspaceNotAvailable = Convert.ToInt32(kv.Value);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }
                        }
                    }

                    if (plates?.Count > 0)
                    {
                        foreach(KeyValuePair<string, string> kv in plates)
                        {
                            if (string.Compare(kv.Key, "Show", true) == 0)
                            {
                                try
                                {
                                    // Follows the same 0/1/True/False rule as the boolean keys in
                                    // [System].
                                    if (string.Compare(kv.Value, "0", true) == 0 || string.Compare(kv.Value, "False", true) == 0)
                                    {
                                        PlateShow = false;
                                    }
                                    else if (string.Compare(kv.Value, "1", true) == 0 || string.Compare(kv.Value, "True", true) == 0)
                                    {
                                        PlateShow = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "ItemMaxDisplay", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n > 0)
                                    {
                                        PlateItemMaxDisplay = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "ViewInterval", true) == 0)
                            {
                                try
                                {
                                    // Zero is rejected, so ViewInterval=0 keeps the default 3.
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n > 0)
                                    {
                                        PlateViewInterval = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "WorkspaceInterval", true) == 0)
                            {
                                try
                                {
                                    // Zero is accepted here, unlike ItemMaxDisplay and
                                    // ViewInterval.
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        PlateWorkspaceInterval = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "WorkspaceMaxDisplay", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n > 0)
                                    {
                                        PlateWorkspaceMaxDisplay = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "Font", true) == 0)
                            {
                                try
                                {
                                    string font = kv.Value.Trim();
                                    if (font.Length > 0)
                                    {
                                        PlateFont = font;
                                    }
                                    else
                                    {
                                        PlateFont = null;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "FileExistsCheckInterval", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n > 0)
                                    {
                                        PlateFileExistsCheckInterval = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "UpdateMessageInterval", true) == 0)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(kv.Value.Trim());
                                    if (n >= 0)
                                    {
                                        PlateUpdateMessageInterval = n;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }
                        }
                    }

                    if (options?.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> kv in options)
                        {
                            if (string.Compare(kv.Key, "ServerName", true) == 0)
                            {
                                try
                                {
                                    // A blank value stores the empty string, so an explicit empty
                                    // option differs from an absent one, which stays null.
                                    string s = kv.Value.Trim();
                                    if (s.Length > 0)
                                    {
                                        OptionServerName = s;
                                    }
                                    else
                                    {
                                        OptionServerName = "";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "ShareName", true) == 0)
                            {
                                try
                                {
                                    string s = kv.Value.Trim();
                                    if (s.Length > 0)
                                    {
                                        OptionShareName = s;
                                    }
                                    else
                                    {
                                        OptionShareName = "";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }

                            if (string.Compare(kv.Key, "GroupName", true) == 0)
                            {
                                try
                                {
                                    string s = kv.Value.Trim();
                                    if (s.Length > 0)
                                    {
                                        OptionGroupName = s;
                                    }
                                    else
                                    {
                                        OptionGroupName = "";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex, "Load");
                                }
                                continue;
                            }
                        }
                    }

                    // The public list is built only when entries exist, so an empty or missing
                    // section leaves AdminUserList at its current value, null after defaults. The
                    // two tenant lists below follow the same rule.
                    if(tmpAdminUserList != null && tmpAdminUserList.Count > 0)
                    {
                        AdminUserList = new List<string>();
                        foreach (string s in tmpAdminUserList)
                        {
                            AdminUserList.Add(s);
                        }
                    }

                    if (tmpAllowTenantList != null && tmpAllowTenantList.Count > 0)
                    {
                        OneDriveAllowTenantList = new List<string>();
                        foreach (string s in tmpAllowTenantList)
                        {
                            OneDriveAllowTenantList.Add(s);
                        }
                    }

                    if (tmpBlockTenantList != null && tmpBlockTenantList.Count > 0)
                    {
                        OneDriveBlockTenantList = new List<string>();
                        foreach (string s in tmpBlockTenantList)
                        {
                            OneDriveBlockTenantList.Add(s);
                        }
                    }

                    // Duplicates are removed by exact, case-sensitive text comparison, keeping the
                    // first occurrence in its position.
                    if (tmpAutoPinFileList != null && tmpAutoPinFileList.Count > 0)
                    {
                        AutoPinFileList = new List<string>();
                        foreach (string s in tmpAutoPinFileList)
                        {
                            if(!AutoPinFileList.Contains(s))
                            {
                                AutoPinFileList.Add(s);
                            }
                        }
                    }
                    else
                    {
                        // Auto-pinning needs both list sections. An empty [AutoPinFile] disables
                        // it here and an empty [AutoPinFolderPath] does so below, so a parsed
                        // AutoPinnedEnabled with files but no folder paths still ends as Disabled.
                        SystemAutoPinnedFile = AutoPinned.Disabled;
                    }

                    if (tmpAutoPinFolderPathList != null && tmpAutoPinFolderPathList.Count > 0)
                    {
                        AutoPinFolderPathList = new Dictionary<string, bool>();
                        foreach(string s in tmpAutoPinFolderPathList)
                        {
                            // Each line has the form path|flag and is split at the first vertical
                            // bar; only a flag of exactly 1 includes subfolders. Trimming removes
                            // NUL, CR, LF and tab but not spaces. So D:\Docs|1 includes
                            // subfolders, while D:\Docs | 1 stores the path with a trailing space
                            // and a false flag.
                            var parts = s.Split(new char[] { '|' }, 2);
                            string folderPath = parts[0].Trim(new char[] {(char)0,'\r','\n','\t' });
                            bool includeSubfolders = false;
                            if (parts.Length > 1)
                            {
                                includeSubfolders = parts[1].Trim(new char[] { (char)0, '\r', '\n', '\t' }) == "1" ? true : false;
                            }
                            // The first entry for a path wins. Later lines with the same path,
                            // even with a different flag, are skipped, and the comparison is
                            // case-sensitive.
                            if (!AutoPinFolderPathList.ContainsKey(folderPath))
                            {
                                AutoPinFolderPathList.Add(folderPath, includeSubfolders);
                            }
                        }
                    }
                    else
                    {
                        SystemAutoPinnedFile = AutoPinned.Disabled;
                    }
                    
                    if (tmpWritableDirList != null && tmpWritableDirList.Count > 0)
                    {
                        // Appends to an existing list instead of replacing it; after SetDefault
                        // the list is null, so a fresh one is made.
                        if (WritableDirList == null) WritableDirList = new List<XDir>();

                        foreach (string s in tmpWritableDirList)
                        {
                            // Keeps only drive-letter paths: at least two characters, a colon in
                            // second place and a letter A to Z first, in either case. For example,
                            // c:\temp is kept, while \\server\share and a bare C are dropped.
                            if (s.Length >= 2)
                            {
                                if (s[1] == ':')
                                {
                                    if ( ('A' <= s.ToUpper()[0]) && (s.ToUpper()[0] <= 'Z') )
                                    {
                                        WritableDirList.Add(new XDir(s));
                                    }
                                }
                            }
                        }
                    }

                    // Runs after every value has been applied, so an override can see the combined
                    // settings. Its result is not used here.
                    ConsistencyCheck();

                    // The dump is written at Debug level only when Settings.SystemLogLevel
                    // compares at or above Debug.
                    if (Settings.SystemLogLevel >= LogLevels.Debug)
                    {
                        Dump(LogLevels.Debug);
                    }


                }
                catch(Exception ex)
                {
                    // An error while parsing or applying leaves the properties partly updated:
                    // values applied before the failure stay, and the rest keep what they held.
                    Log.WriteException(ex.HResult, ex, "Load");
                    rv = PsgdErr.Exception_SettingFileLoad;
                    Log.Write(
                            LogLevels.Normal
                            , LogTypes.Error
                            , (int)rv
                            , "Failed to load the 'settings.ini'.Check the file format of the 'settings.ini"
                            , "Load"
                        );
                }
            }

            // Set on every path, including the missing-file case, so InitStatus always reflects
            // the last Load.
            InitStatus = rv;

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)rv, null, "Load");

            return rv;
        }


        /// <summary>
        /// A virtual hook with no checks of its own. Load calls it after applying the values and
        /// ignores what it returns.
        /// </summary>
        public virtual PsgdErr ConsistencyCheck()
        {
            return PsgdErr.Success_Start;
        }


        /// <summary>
        /// Reads only the Modules and Settings keys of [Version], without creating an instance or
        /// touching any properties. Both ref outputs are reset to null after the read on every path
        /// and are filled only when both values parse. The result is Success_Start,
        /// SettingFileNotExist, ReadSettingsFileError or VersionValueInvalid.
        /// </summary>
        public static PsgdErr GetVersions(string filePath, ref Version modulesVersion, ref Version settingsVersion)
        {
            // Applies the same quote-stripping rule as the helper inside Load.
            string trim(string v)
            {
                string trimmed = v.Trim();

                if (trimmed.StartsWith("\"") && trimmed.EndsWith("\""))
                {
                    if (trimmed.Length >= 3)
                    {
                        trimmed = trimmed.Substring(1, trimmed.Length - 2);
                    }
                    else
                    {
                        trimmed = "";
                    }
                }

                return trimmed;
            }

            PsgdErr rv = PsgdErr.Success_Start;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetVersions");

            string modV = null;
            // The values are held as text until the end, so the Version conversion happens once,
            // after the file is closed.
            string settV = null;
            try
            {
                // A missing file returns SettingFileNotExist without writing an error to the log.
                if(!File.Exists(filePath))
                {
                    rv = PsgdErr.SettingFileNotExist;
                }
                else
                {
                    using (StreamReader sr = new StreamReader(filePath))
                    {
                        // Tracks whether the current section is [Version]. It is recomputed at
                        // every header, so keys in a second [Version] block are read too and other
                        // sections are skipped.
                        bool bVersion = false;

                        while (true)
                        {
                            if (sr.EndOfStream) break;
                            string line = sr.ReadLine();
                            if (line == null) break;
                            line = line.Trim();

                            if (line.Length == 0) continue;
                            if (line.StartsWith("#")) continue;
                            if (line.StartsWith("//")) continue;
                            if (line.StartsWith("'")) continue;

                            if (line.StartsWith("[") && line.EndsWith("]"))
                            {
                                bVersion = (string.Compare("[Version]", line, true) == 0);
                                continue;
                            }

                            if (bVersion)
                            {
                                string key = null;
                                string value = null;
                                // Splits at the first equals sign, as in Load. No dictionary is
                                // used, so a repeated key overwrites the earlier value instead of
                                // failing.
                                string[] s = line.Split(new char[] { '=' }, 2);
                                if (s.Length == 2)
                                {
                                    key = trim(s[0]);
                                    value = trim(s[1]);
                                }

                                if (key != null && value != null)
                                {
                                    // Key names are compared case-insensitively.
                                    if (string.Compare(key, "modules", true) == 0)
                                    {
                                        modV = value;
                                    }
                                    if (string.Compare(key, "settings", true) == 0)
                                    {
                                        settV = value;
                                    }
                                }
                            }

                            // Stops reading once both values are non-empty, so a later line cannot
                            // replace them. For example, Modules=1.2 and Settings=3.0 near the top
                            // end the scan there, even if another [Version] block follows.
                            if (modV != null && modV.Length > 0 && settV != null && settV.Length > 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "GetVersions");
                // Any read failure gives ReadSettingsFileError and skips the conversion, leaving
                // both outputs null.
                rv = PsgdErr.ReadSettingsFileError;
            }
            // Cleared after the read on every path, so on any failure the caller receives nulls
            // rather than the values it passed in.
            modulesVersion = null;
            settingsVersion = null;

            if (rv == PsgdErr.Success_Start)
            {
                // A missing key or an empty value, as in Settings=, counts as invalid.
                if(string.IsNullOrEmpty(modV) || string.IsNullOrEmpty(settV))
                {
                    rv = PsgdErr.VersionValueInvalid;
                }
                else
                {
                    try
                    {
                        // If Modules parses but Settings does not, modulesVersion stays set while
                        // the result is VersionValueInvalid.
                        modulesVersion = new Version(modV);
                        settingsVersion = new Version(settV);
                    }
                    catch(Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "GetVersions");
                        rv = PsgdErr.VersionValueInvalid;
                    }
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)rv, null, "GetVersions");

            return rv;
        }


        /// <summary>
        /// Builds a multi-line text of the scalar settings, one name=value per line, with a null
        /// nullable value printed as empty. The lists, the options, ExplorerAccessRestriction and
        /// the nullable workspace settings are not included.
        /// </summary>
        public override string ToString()
        {
            return "Settings\n"
                    + $"    InitStatus={InitStatus}\n"
                    + $"    Modules={VersionModules}\n"
                    + $"    Settings={VersionSettings}\n"
                    + $"    WindowsVersion={ConditionWindowsVersion.ToString()}\n"
                    + $"    WindowsRelease={ConditionWindowsRelease}\n"
                    + $"    OneDriveVersion={ConditionOneDriveVersion.ToString()}\n"
                    + $"    BoxDriveVersion={ConditionBoxDriveVersion.ToString()}\n"
                    + $"    FilesOnDemandEnabled={OneDrivePolicyFilesOnDemandEnabled}\n"
                    + $"    DisablePersonalSync={OneDrivePolicyDisablePersonalSync}\n"
                    + $"    AllowTenantListEnabled={OneDrivePolicyAllowTenantListEnabled}\n"
                    + $"    BlockTenantListEnabled={OneDrivePolicyBlockTenantListEnabled}\n"
                    + $"    LogLevel={SystemLogLevel}\n"
                    + $"    OneDriveCacheAutoRemoveTimespan={SystemOneDriveCacheAutoRemoveTimespan}\n"
                    + $"    OneDriveCacheRemainingTime={SystemOneDriveCacheRemainingTime}\n"
                    + $"    InitOneDriveCacheLogFlushCount={SystemInitOneDriveCacheLogFlushCount}\n"
                    + $"    InitOneDriveCacheLogOnlyCached={SystemInitOneDriveCacheLogOnlyCached}\n"
                    + $"    OneDriveCacheLogFlushCount={SystemPlateOneDriveCacheLogFlushCount}\n"
                    + $"    ProtectPolicy={SystemProtectPolicy}\n"
                    + $"    ProtectDriver={SystemProtectDriver}\n"
                    + $"    ProtectWatch={SystemProtectWatch}\n"
                    + $"    CachedFilesWatch={SystemCachedFilesWatch}\n"
                    + $"    CachedFileClearMode={SystemCachedFileClearMode}\n"
                    + $"    PinnedEnabled={SystemPinned}\n"
                    + $"    AutoPinnedEnabled={SystemAutoPinnedFile}\n"
                    + $"    AutoPinExecuteInterval={SystemAutoPinExecuteInterval}\n"
                    + $"    ProtectAutoRemove={SystemProtectAutoRemove}\n"
                    + $"    3DObjectsShellFolderEnabled={System3DObjectsShellFolderEnabled}\n"
                    + $"    UpdateCheckInterval={SystemUpdateCheckInterval}\n"
                    + $"    UpdateCheckStartInterval={SystemUpdateCheckStartInterval}\n"
                    + $"    LogUpInterval={SystemLogUpInterval}\n"
                    + $"    CacheLogUpInterval={SystemCacheLogUpInterval}\n"
                    + $"    CacheLogFlushTiming={SystemCacheLogFlushTiming}\n"
                    + $"    OneDriveWatcherBufferSize={SystemOneDriveWatcherBufferSize}\n"
                    + $"    ModuleUpdateMode={ModuleUpdateMode}\n"
                    + $"    RAMDiskSize={SystemRAMDiskSize}\n"
                    + $"    PermitRemoteDesktopConnection={SystemRemoteDesktopConnection}\n"
                    + $"    SyncFolderPathType={SystemSyncFolderPathType}\n"
                    + $"    SpecifyErrorMessages={SystemSpecifyErrorMessages}\n"
                    + $"    First_Sign-in_Message={SystemFirstSignInMessage}\n"
                    + $"    First_Sign-in_MessageSeverity={SystemFirstSignInMessageSeverity}\n"
                    + $"    OneDriveAccountMessage={SystemOneDriveAccountMessage}\n"
                    + $"    OneDriveAccountMessageSeverity={SystemOneDriveAccountMessageSeverity}\n"
                    + $"    First_Sign-in_Reboot={SystemFirstSignInReboot}\n"
                    + $"    First_Sign-in_RebootTime={SystemFirstSignInRebootTime}\n"
                    + $"    First_Sign-in_RemoteStorageCheckInterval={SystemFirstSignInRemoteStorageCheckInterval}\n"
                    + $"    BitLockerSyncDrive={SystemBitLockerSyncDrive}\n"
                    + $"    InitWorkspaceMaxDisplay={InitWorkspaceMaxDisplay}\n"
                    + $"    WorkspaceMaxCreate={InitWorkspaceMaxCreate}\n"
                    + $"    InitFont={InitFont}\n"
                    + $"    UserdataNotMigrated={InitUserdataNotMigrated}\n"
                    + $"    ExplorerDisplayDrive={InitExplorerDisplayDrive}\n"
                    + $"    OnetimeWorkspaceNotAvailable={InitOnetimeWorkspaceNotAvailable}\n"
                    + $"    Show={PlateShow}\n"
                    + $"    ItemMaxDisplay={PlateItemMaxDisplay}\n"
                    + $"    ViewInterval={PlateViewInterval}\n"
                    + $"    WorkspaceInterval={PlateWorkspaceInterval}\n"
                    + $"    PlateFont={PlateFont}\n"
                    + $"    PlateWorkspaceMaxDisplay={PlateWorkspaceMaxDisplay}\n"
                    + $"    FileExistsCheckInterval={PlateFileExistsCheckInterval}\n"
                    + $"    UpdateMessageInterval={PlateUpdateMessageInterval}\n"
                    + $"    OneDriveBackupProhibit={OneDriveBackupProhibit}\n"
                    + $"    WindowsTerminalHide={WindowsTerminalHide}\n"
                    ;
        }

        /// <summary>
        /// Writes the settings path and then one log entry per setting at the given level, covering
        /// the same values as ToString, so the log shows what Load produced. Being virtual, it can
        /// be replaced or extended by a subclass.
        /// </summary>
        public virtual void Dump(LogLevels level = LogLevels.Debug)
        {
            // When SettingsIniPath is null, the concatenation gives SettingsPath= with nothing
            // after it.
            Log.Write(level, LogTypes.Information, 0, "SettingsPath=" + SettingsIniPath, "Dump");

            Log.Write(level, LogTypes.Information, 0, $"  InitStatus={InitStatus}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  Modules={VersionModules}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  Settings={VersionSettings}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  WindowsVersion={ConditionWindowsVersion.ToString()}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  WindowsRelease={ConditionWindowsRelease}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  OneDriveVersion={ConditionOneDriveVersion.ToString()}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  BoxDriveVersion={ConditionBoxDriveVersion.ToString()}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  FilesOnDemandEnabled={OneDrivePolicyFilesOnDemandEnabled}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  DisablePersonalSync={OneDrivePolicyDisablePersonalSync}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  AllowTenantListEnabled={OneDrivePolicyAllowTenantListEnabled}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  BlockTenantListEnabled={OneDrivePolicyBlockTenantListEnabled}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  LogLevel={SystemLogLevel}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  OneDriveCacheAutoRemoveTimespan={SystemOneDriveCacheAutoRemoveTimespan}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  OneDriveCacheRemainingTime={SystemOneDriveCacheRemainingTime}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  InitOneDriveCacheLogFlushCount={SystemInitOneDriveCacheLogFlushCount}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  InitOneDriveCacheLogOnlyCached={SystemInitOneDriveCacheLogOnlyCached}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  OneDriveCacheLogFlushCount={SystemPlateOneDriveCacheLogFlushCount}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  ProtectPolicy={SystemProtectPolicy}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  ProtectDriver={SystemProtectDriver}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  ProtectWatch={SystemProtectWatch}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  CachedFilesWatch={SystemCachedFilesWatch}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  CachedFileClearMode={SystemCachedFileClearMode}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  PinnedEnabled={SystemPinned}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  AutoPinnedEnabled={SystemAutoPinnedFile}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  AutoPinExecuteInterval={SystemAutoPinExecuteInterval}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  ProtectAutoRemove={SystemProtectAutoRemove}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  3DObjectsShellFolderEnabled={System3DObjectsShellFolderEnabled}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  UpdateCheckInterval={SystemUpdateCheckInterval}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  UpdateCheckStartInterval={SystemUpdateCheckStartInterval}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  LogUpInterval={SystemLogUpInterval}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  CacheLogUpInterval={SystemCacheLogUpInterval}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  CacheLogFlushTiming={SystemCacheLogFlushTiming}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  OneDriveWatcherBufferSize={SystemOneDriveWatcherBufferSize}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  ModuleUpdateMode={ModuleUpdateMode}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  RAMDiskSize={SystemRAMDiskSize}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  PermitRemoteDesktopConnection={SystemRemoteDesktopConnection}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  SyncFolderPathType={SystemSyncFolderPathType}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  SpecifyErrorMessages={SystemSpecifyErrorMessages}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  First_Sign-in_Message={SystemFirstSignInMessage}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  First_Sign-in_MessageSeverity={SystemFirstSignInMessageSeverity}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  OneDriveAccountMessage={SystemOneDriveAccountMessage}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  OneDriveAccountMessageSeverity={SystemOneDriveAccountMessageSeverity}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  First_Sign-in_Reboot={SystemFirstSignInReboot}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  First_Sign-in_RebootTime={SystemFirstSignInRebootTime}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  First_Sign-in_RemoteStorageCheckInterval={SystemFirstSignInRemoteStorageCheckInterval}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  BitLockerSyncDrive={SystemBitLockerSyncDrive}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  InitWorkspaceMaxDisplay={InitWorkspaceMaxDisplay}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  WorkspaceMaxCreate={InitWorkspaceMaxCreate}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  InitFont={InitFont}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  UserdataNotMigrated={InitUserdataNotMigrated}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  ExplorerDisplayDrive={InitExplorerDisplayDrive}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  OnetimeWorkspaceNotAvailable={InitOnetimeWorkspaceNotAvailable}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  Show={PlateShow}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  ItemMaxDisplay={PlateItemMaxDisplay}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  ViewInterval={PlateViewInterval}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  WorkspaceInterval={PlateWorkspaceInterval}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  PlateFont={PlateFont}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  PlateWorkspaceMaxDisplay={PlateWorkspaceMaxDisplay}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  FileExistsCheckInterval={PlateFileExistsCheckInterval}", "Dump");
            Log.Write(level, LogTypes.Information, 0, $"  UpdateMessageInterval={PlateUpdateMessageInterval}", "Dump");
             Log.Write(level, LogTypes.Information, 0, $"  OneDriveBackupProhibit={OneDriveBackupProhibit}", "Dump");
             Log.Write(level, LogTypes.Information, 0, $"  WindowsTerminalHide={WindowsTerminalHide}", "Dump");
        }
    }
}
