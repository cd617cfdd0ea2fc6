using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    // Where several names share a value, the members are written in value order and the name
    // placed at the position Enum.ToString() looks up comes out of ToString(); that is the name
    // with the number (the others refer to it). Keep that when adding names.
    /// <summary>
    /// Display language. Read from the HKLM value Language that the installer writes as text
    /// (Japanese, English, Chinese); the other spellings are the names other parts use.
    /// </summary>
    public enum Language
    {
        Japanese = 0,
        JAPANESE = Japanese,
        ENGLISH = English,
        EN = English,
        Eng = English,
        en = English,
        English = 1,
        CHINESE = Chinese,
        CN = Chinese,
        Chinese = 2,
        Chs = Chinese,
        Chinese_Simplified = Chinese,
        zh = Chinese,
    }

    /// <summary>
    /// Activation state, kept in the HKLM value ActivateModeType (DWORD).
    /// </summary>
    public enum ActivateMode
    {
        // Normal operation (the installer writes no ActivateModeType).
        None = 0,
        // Activated; psgdsvc turns it into ReActivate at its next start.
        Activate = 1,
        // Activated and running: psgdactivate opens (Test) and offers deactivation.
        ReActivate = 2,
        DEACTIVATE = ReActivate,
        Test = ReActivate,
        // Not activated: the installer writes 3 for a pre-install, psgdsvc writes it after
        // a deactivation. psgdsvc waits for activation, psgdinit ends at once, psgdactivate
        // opens (TestInit) and offers activation.
        DeactivateReReg = 3,
        PreinstallMode = DeactivateReReg,
        ACTIVATE = DeactivateReReg,
        TestInit = DeactivateReReg,
        // Deactivation requested; psgdsvc runs it at its next start.
        Deactivate = 4,
        OnlyCheckSharePointSite = 5,
    }

    /// <summary>
    /// Licence state: the number PsgdLic.LicenseAuth returns, passed from psgdplate to psgdsvc.
    /// </summary>
    public enum LicenseStatus
    {
        // PsgdLic.LicenseAuth results: 0 licensed, 1 not licensed, 11 server not reached.
        Ok = Valid,
        Valid = 0,
        Authorized = Valid,
        Invalid = 1,
        Unauthorized = Invalid,
        ValidTrial = 2,
        UnUsed = ValidTrial,
        NoLicense = ValidTrial,
        CanceledUsed = 3,
        Stoped = CanceledUsed,
        Expired = 4,
        UserNotFound = 5,
        NotActivated = 6,
        CannotConfirm = ServerError,
        ServerError = 11,
        // Not checked yet.
        None = -1,
        Unknown = None,
    }

    /// <summary>
    /// Module update state, sent by psgdsvc to psgdplate.
    /// </summary>
    public enum PsgdSoftwareUpdateStatus
    {
        None = 0,
        CheckingUpdate = Checking,
        Checking = 1,
        Confirming = Checking,
        Downloading = 2,
        InstallerReady = 3,
        Installing = 4,
        Updating = Installing,
        Completed = 5,
        Success = Completed,
        Failed = 6,
    }

    /// <summary>
    /// Settings update state, sent by psgdsvc to psgdplate.
    /// </summary>
    public enum PsgdSettingUpdateStatus
    {
        None = 0,
        Updating = 1,
        Completed = 2,
        Success = Completed,
        RequiredReboot = RebootRequired,
        RebootRequired = 3,
        SignoutRequired = 4,
        RequiredResignin = SignoutRequired,
        Failed = 5,
        Fail = Failed,
        EXECUTE_FAILED = Failed,
    }

    /// <summary>
    /// What SettingUpdate.CheckUpdateTarget compares.
    /// </summary>
    [Flags]
    public enum CheckTargetFlag
    {
        None = 0,
        CheckVersion = Version,
        Version = 1,
        CheckRecordTime = 2,
        Group = 4,
        All = 7,
    }

    /// <summary>
    /// Remote storage kind, HKLM value WorkspaceType written by the installer (0 OneDrive, 1 Work
    /// Folders, 2 Box Drive, 3 none). OnPremises/Cloud are the names psgdplate gives the
    /// OneDrive/Work Folders cases.
    /// </summary>
    public enum WorkspaceType
    {
        OnPremises = OneDrive,
        OneDrive = 0,
        WorkFolders = Workfolder,
        Cloud = Workfolder,
        Workfolder = 1,
        BoxDrive = 2,
        Box = BoxDrive,
        AlwaysOnetime = 3,
        OtherOnetime = AlwaysOnetime,
        Container = 4,
    }

    /// <summary>
    /// Workspace mode (settings.ini / HKLM WorkspaceModeType).
    /// </summary>
    public enum WorkspaceModeType
    {
        Multi = 0,
        Single = 1,
    }

    /// <summary>
    /// Where workspaces live (settings.ini / HKLM WorkspaceLocation; fwpfsvc disk type: 0 none, 1 RAM, 2 virtual disk).
    /// </summary>
    public enum WorkspaceLocationType
    {
        Local = 0,
        OneDriveStorageSpace = Local,
        RamDisk = 1,
        PassageDrive = RamDisk,
        VirtualDisk = 2,
    }

    /// <summary>
    /// Whether the drive is cleared (settings.ini / HKLM VolatileType).
    /// </summary>
    public enum VolatileType
    {
        NonVolatile = 0,
        Volatile = 1,
    }

    /// <summary>
    /// settings.ini [System] PermitRemoteDesktopConnection.
    /// </summary>
    public enum RemoteDesktopConnection
    {
        // Console session only.
        AllowPossible = Prohibit,
        Prohibit = 0,
        // Any session.
        Defer = 1,
    }

    /// <summary>
    /// settings.ini [System] ModuleUpdateMode (0, 1, 2).
    /// </summary>
    public enum ModuleUpdateMode
    {
        ManagementFolder = DownloadFromManagementFolderAndAutoUpdate,
        DownloadFromManagementFolderAndAutoUpdate = 0,
        OnlineDownloadAndAutoUpdate = 1,
        OnlineDownloadAndManualUpdate = 2,
        OnlineManual = OnlineDownloadAndManualUpdate,
        Protect = OnlineDownloadAndManualUpdate,
        None = -1,
        Disable = None,
    }

    /// <summary>
    /// One bit per drive letter, A = bit 0 (Explorer NoDrives layout).
    /// </summary>
    public enum DriveBits : uint
    {
        None = 0,
        Unknown = None,
        A = 0x00000001,
        B = 0x00000002,
        C = 0x00000004,
        D = 0x00000008,
        E = 0x00000010,
        F = 0x00000020,
        G = 0x00000040,
        H = 0x00000080,
        I = 0x00000100,
        J = 0x00000200,
        K = 0x00000400,
        L = 0x00000800,
        M = 0x00001000,
        N = 0x00002000,
        O = 0x00004000,
        P = 0x00008000,
        Q = 0x00010000,
        R = 0x00020000,
        S = 0x00040000,
        T = 0x00080000,
        U = 0x00100000,
        V = 0x00200000,
        W = 0x00400000,
        X = 0x00800000,
        Y = 0x01000000,
        Z = 0x02000000,
    }

    /// <summary>
    /// The shell folders moved into a workspace. ToString() is the folder name; the value is
    /// stored in users.xml. Enum.GetValues/GetNames list them, so no second name may share a value.
    /// </summary>
    public enum UserShellFolder
    {
        Downloads = 0,
        SavedGames = 1,
        Contacts = 2,
        Desktop = 3,
        Favorites = 4,
        Music = 5,
        Pictures = 6,
        Videos = 7,
        Documents = 8,
    }

    /// <summary>
    /// settings.ini [System] SyncFolderPathType. Legacy keeps the SID folder on the drive.
    /// </summary>
    public enum SyncFolderPathType
    {
        Sid = Legacy,
        Legacy = 0,
        Standard = 1,
        Shortening = 2,
    }

    /// <summary>
    /// Cache state of a file in the cache view (stored as a number in view_*.txt).
    /// </summary>
    public enum RemoteStorageFileCacheViewStatus
    {
        NoCache = None,
        None = 0,
        Unpinned = Sync,
        Sync = 1,
        LocalChanged = 2,
        Temporary = 4,
        Ignore = 8,
        LocalFile = Ignore,
    }

    /// <summary>
    /// Cache state of a file in the cache log.
    /// </summary>
    public enum RemoteStorageFileCacheLogStatus
    {
        Uncached = 0,
        Cached = 1,
        InWait = 2,
        LogStatusUpload = InWait,
    }

    /// <summary>
    /// settings.ini [System] PinnedEnabled.
    /// </summary>
    public enum Pinned
    {
        Disabled = 0,
        Pinned = 1,
    }

    /// <summary>
    /// settings.ini [System] AutoPinnedEnabled.
    /// </summary>
    public enum AutoPinned
    {
        Disabled = 0,
        Auto = 1,
    }

    /// <summary>
    /// settings.ini [System] SystemCachedFilesWatch (0, 1).
    /// </summary>
    public enum CachedFilesWatch
    {
        UnMonitored = 0,
        Monitored = 1,
        Watch = Monitored,
    }

    /// <summary>
    /// settings.ini [System] CachedFileClearMode.
    /// </summary>
    public enum CachedFileClearMode
    {
        None = 0,
        Singin = 1,
        SetProtect = 2,
        Incremental = 3,
        AutoProcedure = 4,
    }

    /// <summary>
    /// settings.ini [System] BitLockerSyncDrive.
    /// </summary>
    public enum BitLockerMode
    {
        Unconfigured = 0,
        UnlockSyncDrive = 1,
        Locked = 2,
    }

    /// <summary>
    /// settings.ini [Init] ExplorerDisplayDrive.
    /// </summary>
    public enum ExplorerDisplayDriveMode
    {
        HideAll = 0,
        InvisibleProtectedOnly = 1,
        Unlimited = 2,
    }

    /// <summary>
    /// settings.ini [System] *_Message_Severity.
    /// </summary>
    public enum ErrorMessageSeverity
    {
        Error = 0,
    }

    /// <summary>
    /// OneDrive account kind.
    /// </summary>
    public enum OneDriveAccoutType
    {
        Business = 0,
        Personal = 1,
    }

    /// <summary>
    /// Section of settings.ini being read (SettingsIniFile.Load).
    /// </summary>
    public enum SettingsSection
    {
        UnKnown = 0,
        Version = 1,
        Condition = 2,
        OneDrivePolicy = 3,
        System = 4,
        Init = 5,
        Plate = 6,
        Option = 7,
        AdminUserList = 8,
        OneDriveAllowTenantList = 9,
        OneDriveBlockTenantList = 10,
        AutoPinFile = 11,
        AutoPinFolderPath = 12,
        WritableDirList = 13,
    }

    /// <summary>
    /// Content kind of an encrypted file (SupportSafetyFile).
    /// </summary>
    public enum SafetyFileType
    {
        Settings = 0,
    }
}
