/*
 * Defines the string names that the install, update and uninstall code share: registry subkey
 * paths, file and folder paths, registry value names, service names, shortcut file names and the
 * embedded media resource name. Every field is public static and not readonly, so code that
 * reassigns one changes it for every later reader. Registry paths leave out the hive, and paths
 * with %VAR% tokens are stored unexpanded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static partial class TextDefine
    {
        #region key
        /// <summary>
        /// Subkey paths with no hive prefix; the caller picks the root key when opening them.
        /// Regular strings here double each backslash, while the @ strings further down use single
        /// backslashes and yield the same text.
        /// </summary>
        static public string LocalMachineSetupPath = "SOFTWARE\\ZENTAVIK\\Flex Work Place\\PassageDrive\\Setup";
        static public string LocalMachineComponentsInstalledPath = "SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\{PassageDrive}";
        static public string LocalMachineCurrentVersionRunPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        static public string LocalMachinePassageDrivePath = "SOFTWARE\\ZENTAVIK\\Flex Work Place\\PassageDrive";
        static public string LocalMachinePoliciesSystemPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
        /// <summary>
        /// Key that Programs and Features reads; UninstallString, DisplayName, DisplayVersion,
        /// Publisher, NoModify, NoRepair, DisplayIcon, URLInfoAbout and EstimatedSize further down
        /// are the standard value names under such a key.
        /// </summary>
        static public string LocalMachinePassageDriveUninstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PassageDrive";
        static public string LocalMachineWindowsFileServerPath = "SOFTWARE\\ZENTAVIK\\Flex Work Place\\PassageDrive\\WindowsFileServer";
        /// <summary>
        /// Ends in PsgdSvc while PassageDriveServiceName is psgdsvc; registry key names are
        /// case-insensitive, so both name the same service key.
        /// </summary>
        static public string LocalMachineServicePath = "SYSTEM\\CurrentControlSet\\Services\\PsgdSvc";
        static public string LocalMachineFWPFPath = "SOFTWARE\\ZENTAVIK\\Flex Work Place\\SELNELIXFramework";
        static public string LocalMachineFWPFService = "SYSTEM\\CurrentControlSet\\Services\\fwpfsvc";
        static public string LocalMachineFWPFServiceDetails = "SYSTEM\\CurrentControlSet\\Services\\fwpfsvc\\Parameters";
        /// <summary>
        /// Holds exactly the same string as ServiceGroupPath below; the two are separate fields, so
        /// editing one leaves the other unchanged.
        /// </summary>
        static public string LocalMachineServiceGroupOrderPath = "SYSTEM\\CurrentControlSet\\Control\\ServiceGroupOrder";
        static public string LocalMachineServiceFilterPath = "SYSTEM\\CurrentControlSet\\Services\\psgdflt";
        static public string LocalMachineServiceFilterParametersPath = "SYSTEM\\CurrentControlSet\\Services\\psgdflt\\Parameters";
        static public string LocalMachineFWPVDisk = "SYSTEM\\CurrentControlSet\\Services\\fwpvdisk";
        static public string LocalMachineFWPVDiskDetails = "SYSTEM\\CurrentControlSet\\Services\\fwpvdisk\\Parameters";
        static public string LocalMachineFWPVDisk_Uninst = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\fwpvdisk";
        static public string LocalMachineFWPVDiskSvc = "SYSTEM\\CurrentControlSet\\Services\\fwpvdisksvc";

        /// <summary>
        /// Relative folder path, so it gives a full path only after joining with a base directory,
        /// e.g. Path.Combine with an expanded %ProgramFiles% such as C:\Program Files.
        /// </summary>
        static public string PassageDriveDirPath = "ZENTAVIK\\Flex Work Place\\PassageDrive";
        static public string PassageDriveVDiskPath = "ZENTAVIK\\Flex Work Place\\VDisk";
        /// <summary>
        /// Unlike the LocalMachine paths this one carries the HKLM hive abbreviation, the form
        /// REG.EXE command lines take.
        /// </summary>
        static public string PassageDriveFWPFFilePath = @"HKLM\Software\ZENTAVIK\SELNELIXFramework";
        /// <summary>
        /// Holds command-line switches, not a path: three space-separated options kept as one
        /// argument string.
        /// </summary>
        static public string ArgumentsProcessInfoPath = "/install /quiet /norestart";
        /// <summary>
        /// These keep literal %VAR% tokens; .NET file APIs do not expand them, so
        /// Environment.ExpandEnvironmentVariables has to run first, turning %SystemRoot%\Temp into
        /// e.g. C:\Windows\Temp.
        /// </summary>
        static public string EnvironmentDriverPath = "%SystemRoot%\\System32\\drivers\\psgdflt.sys";
        static public string EnvironmentUpdateTempPath = "%SystemRoot%\\Temp\\PassageDriveUpdateTemp";
        static public string EnvironmentPassageDriveTempPath = "%SystemRoot%\\Temp\\PassageDriveTemp";
        static public string EnvironmentSystemRootTempPath = "%SystemRoot%\\Temp";
        static public string EnvironmentProgramFilePath = "%ProgramFiles%";
        static public string EnvironmentProgramDataPath = "%ProgramData%";
        static public string ExpandEnvironmentFilePath = "%SystemRoot%\\System32\\REG.EXE";
        /// <summary>
        /// Expands to the all-users Start Menu Programs folder.
        /// </summary>
        static public string ExpandEnvironmentPassageDrivePath = "%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs";
        static public string UserProfilePath = "%USERPROFILE%";
        /// <summary>
        /// Both this key and User Shell Folders normally live under a user's hive, not under HKLM,
        /// so they are opened per user.
        /// </summary>
        static public string OneDriveAccountsPath = @"Software\Microsoft\OneDrive\Accounts";
        /// <summary>
        /// Values under this key are commonly REG_EXPAND_SZ strings holding %USERPROFILE% tokens,
        /// which need expanding before use as paths.
        /// </summary>
        static public string UserShellFoldersPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
        static public string ServiceGroupPath = "SYSTEM\\CurrentControlSet\\Control\\ServiceGroupOrder";
        /// <summary>
        /// Starts with no drive root: prefixing one, e.g. C:\, gives
        /// C:\ProgramData\...\Disk\psgdvdisk.bin.
        /// </summary>
        static public string DestinationDrivePath = "ProgramData\\ZENTAVIK\\Flex Work Place\\PassageDrive\\Disk\\psgdvdisk.bin";
        static public string PassageDriveScriptDirPath = "ZENTAVIK\\Flex Work Place\\PassageDrive\\Scripts";
        #endregion

        #region constant
        static public string PassageDrive = "PassageDrive";
        /// <summary>
        /// BitDir and BitNum are independent fields both fixed to 64-bit; changing one does not
        /// update the other.
        /// </summary>
        static public string BitDir = "x64";
        static public int BitNum = 64;
        static public string FWPFService = "fwpfsvc";
        static public string PassageDriveServiceName = "psgdsvc";
        static public string PassageDriveServiceFilter = "psgdflt";
        static public string WorkspaceLocation = "WorkspaceLocation";
        static public string WorkspaceType = "WorkspaceType";
        static public string VolatileType = "VolatileType";
        static public string Parameters = "Parameters";
        static public string Group = "Group";
        /// <summary>
        /// Both fields hold ProfSvc_Group, so comparing a Group value against either gives the same
        /// result.
        /// </summary>
        static public string ProfileServiceGroup = "ProfSvc_Group";
        static public string ProfileFWPFGroup = "ProfSvc_Group";
        static public string Modules = "Modules";
        static public string DefaultName = "Default";
        static public string InstallDirName = "InstallDir";
        static public string InstallPath = "InstallPath";
        static public string InstallDate = "InstallDate";
        static public string UpdateDate = "UpdateDate";
        static public string InstallUserSid = "InstallUserSid";
        static public string InstallUserDomainName = "InstallUserDomainName";
        static public string InstallUserName = "InstallUserName";
        static public string Version = "Version";
        static public string CorpId = "CorpId";
        static public string ClientId = "ClientId";
        static public string ProductId = "ProductId";
        static public string ProductName = "ProductName";
        static public string ServerName = "ServerName";
        static public string ShareName = "ShareName";
        static public string GroupName = "GroupName";
        static public string Silent = "Silent";
        static public string RamDiskSize = "RAMDiskSize";
        static public string RamDiskDriveLetter = "RAMDiskDriveLetter";
        static public string DestinationDrive = "DestinationDrive";
        static public string UserDataMigrationToolInstalled = "UserDataMigrationToolInstalled";
        static public string Users = "Users";
        static public string OriginalUserFolder = "OriginalUserFolder";
        static public string UserFolder = "UserFolder";
        /// <summary>
        /// Desktop, Favorites, My Music, My Pictures, My Video and Personal match the value names
        /// Windows uses under User Shell Folders, spaces included; Personal is the Documents
        /// folder's entry.
        /// </summary>
        static public string Desktop = "Desktop";
        static public string Favorites = "Favorites";
        static public string MyMusic = @"My Music";
        static public string MyPictures = @"My Pictures";
        static public string MyVideo = @"My Video";
        static public string Personal = "Personal";
        static public string WorkspaceModeType = "WorkspaceModeType";
        static public string WorkspaceName = "WorkspaceName";
        static public string ActivateModeType = "ActivateModeType";
        static public string RegValueNameBitLockerSyncDrive = "BitLockerSyncDrive";
        static public string UninstallInfo = "UninstallInfo";
        static public string UrlInfoAbout = "URLInfoAbout";
        static public string UninstallString = "UninstallString";
        static public string DisplayIcon = "DisplayIcon";
        static public string PassageDriveTitle = "Flex Work Place Passage Drive";
        static public string NoModify = "NoModify";
        static public string NoRepair = "NoRepair";
        static public string DisplayName = "DisplayName";
        static public string DisplayVersion = "DisplayVersion";
        static public string Publisherkey = "Publisher";
        static public string Publishervalue = "Contoso Workplace Systems Ltd.";
        /// <summary>
        /// Under an uninstall key this value is a DWORD counted in kilobytes.
        /// </summary>
        static public string EstimatedSize = "EstimatedSize";
        /// <summary>
        /// Each shortcut has a JP and an EN file name (lnkFileNameJP/EN,
        /// lnkActivateFileNameJP/lnkActivateFileName); a lookup by only one of the two names misses
        /// a shortcut created under the other.
        /// </summary>
        static public string lnkFileNameJP = "ユーザーデータ移行ツール.lnk";
        static public string lnkFileNameEN = "User-Data Migration Tool.lnk";
        static public string lnkActivateFileName = "Activate Tool.lnk";
        static public string lnkActivateFileNameJP = "アクティベートツール.lnk";
        /// <summary>
        /// File name only, with no directory, so it has to be joined to an install folder to be
        /// run.
        /// </summary>
        static public string ExeActivateFileName = "psgdactivate.exe";

        /// <summary>
        /// WorkspaceLocation values the updater compares against: NoCopy is the local HDD,
        /// DriveCopy the virtual disk.
        /// </summary>
        public enum WorkspaceLocationMode
        {
            /// <summary>
            /// No member has the value 1, so a stored 1 cast to this enum matches neither NoCopy
            /// nor DriveCopy and Enum.IsDefined returns false.
            /// </summary>
            NoCopy = 0,
            DriveCopy = 2,
        }

        #endregion

        #region resource
        /// <summary>
        /// Projectのリソースから取ってきたメディアファイルの取得方法：
        /// List<string> lsResourceName = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames().ToList();
        /// var ResourceName = lsResourceName.First<string>(s => s.IndexOf(@"ZENTAVIK.SELNELIX.PassageDrive.Media.zip") != -1);
        /// </summary>
        static public string MediaResourceName = "ZENTAVIK.SELNELIX.PassageDrive.Media.zip";
        /// <summary>
        /// File name the embedded archive takes on disk; it is the last segment of
        /// MediaResourceName, whose other dots separate namespace and folder parts in the manifest
        /// name.
        /// </summary>
        static public string MediaZipFileName = "Media.zip";
        /// <summary>
        /// Has no extension, so it cannot clash with MediaZipFileName when both sit in the same
        /// directory.
        /// </summary>
        static public string MediaFolderName = "Media";
        static public string MediaUDMigrationFileName = "psgduserdata.zip";

        #endregion
    }
}
