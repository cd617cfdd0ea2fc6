/*
 * Declares the contracts shared across the drive components: user information, a sync-storage
 * account, its policy, the sync app, module and setting updates, and privileged registry requests.
 * Most operations report their outcome as a PsgdErr or an int status code. Only the signatures are
 * here; the behaviour comes from the implementing classes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// ユーザー情報(UserInfo)
    /// </summary>
    public partial interface IUserInfo
    {
        string Sid { get; set; }

        string DomainName { get; set; }

        string Name { get; set; }

        string DisplayName { get; set; }

        XDir UserProfileDir { get; set; }

        XDir AppDataDir { get; set; }

        XDir LocalAppDataDir { get; set; }

        XDir PsgdUserDataDir { get; set; }

        DateTime LastUseTime { get; set; }

        string LastUseOneDriveId { get; set; }

        string LastUseWorkspaceId { get; set; }

        bool Migrated { get; set; }

        /// <summary>
        /// Both dictionaries are keyed by UserShellFolder, so each shell folder can have at most
        /// one migration entry and one one-time folder.
        /// </summary>
        Dictionary<UserShellFolder, MigrateUserShellFolder> MigrateUserShellFolders { get; set; }

        Dictionary<UserShellFolder, XDir> OnetimeUserShellFolders { get; set; }

        IRemoteStorageAccount RemoteStorageAccount { get; set; }

        WorkspaceInfo Workspace { get; set; }

        /// <summary>
        /// Has no setter in this contract, so callers working through the interface can only read
        /// it.
        /// </summary>
        string SyncDriveUserRootPath { get; }

        /// <summary>
        /// A plain bool here, whereas InitResult.IsAdminUser is nullable and uses null for a
        /// missing stored value.
        /// </summary>
        bool IsAdminUser { get; set; }

        int DeleteOnetimeEnv();

        PsgdErr SelectEnv(IRemoteStorageAccount remoteStorageAccount, WorkspaceInfo workspace);

        PsgdErr CreateOnetimeEnv();

        PsgdErr UpdateIgnoreShellFoldersFrom(string[] ignorePathList, bool create);
    }

    /// <summary>
    /// 同期ストレージのアカウント(OneDriveAccount / BoxDriveAccount)
    /// </summary>
    public partial interface IRemoteStorageAccount
    {
        string Id { get; set; }

        string ConfiguredTenantId { get; set; }

        string DisplayName { get; set; }

        string UserEmail { get; set; }

        XDir UserFolder { get; set; }

        XDir OriginalUserFolder { get; set; }

        bool EnabledOnDemand { get; set; }

        bool IsUseWorkspaceInfoFile { get; }

        /// <summary>
        /// When called through the interface, the "" default comes from this declaration at the
        /// call site, whatever default an implementation declares.
        /// </summary>
        int RestoreRemoteStoragePath(string userSid = "");

        PsgdErr Reset();

        bool IsChangedUserFolder { get; }

        bool IsRequireLicense { get; }

        int DelayDeleteUserFolder();

        int DeleteOriginalUserFolder();

        List<string> GetPermitPath();

        List<MigrateUserShellFolder> GetRedirectPath();
    }

    /// <summary>
    /// 同期ストレージのポリシー(OneDrivePolicy / BoxDrivePolicy / WorkfolderPolicy / AlwaysOnetimePolicy)
    /// </summary>
    public partial interface IRemoteStoragePolicy
    {
        /// <summary>
        /// Nullable, so an implementation can hold "no value" as distinct from any number.
        /// </summary>
        Nullable<int> FilesOnDemandEnabled { get; set; }

        PsgdErr CheckAccountValid(IRemoteStorageAccount account);

        PsgdErr CheckSystemRequirements();

        int SetPolicy();

        int ResetPolicy();

        int SetProtect();

        int Unprotect();
    }

    /// <summary>
    /// 同期アプリ情報(BoxDriveApp)
    /// </summary>
    public partial interface IRemoteStorageApp
    {
        Version Version { get; }

        bool AppInstalled { get; }

        bool IsUncacheSupport { get; }

        int UncacheFile(string path);

        /// <summary>
        /// Both converters take the same Win32API.FileAttributes input; one maps it to a log status
        /// and the other to a view status.
        /// </summary>
        RemoteStorageFileCacheLogStatus ConvertAttributesToLogStatus(Win32API.FileAttributes attributes);

        RemoteStorageFileCacheViewStatus ConvertAttributesToViewStatus(Win32API.FileAttributes attributes);

        bool IsFileCacheExist(Win32API.FileAttributes attributes);

        int WaitProcessFinish(int waitsec);
    }

    /// <summary>
    /// モジュール更新(OnlineUpdate)
    /// </summary>
    public partial interface IModuleUpdate
    {
        /// <summary>
        /// A parameterless Action, so subscribers receive only the notification and no data.
        /// </summary>
        event Action OnModuleUpdating;

        /// <summary>
        /// Returns an update status and also reports an error code through psgdErr, so callers have
        /// two results to check.
        /// </summary>
        PsgdSoftwareUpdateStatus ExecuteUpdateModule(bool autoRunUpdate, out PsgdErr psgdErr);

        PsgdSoftwareUpdateStatus OnlineUpdateProcessing(bool autoRunUpdate, out PsgdErr psgdErr);
    }

    /// <summary>
    /// 設定ファイル更新(SettingUpdate)
    /// </summary>
    public partial interface ISettingUpdate
    {
        PsgdErr CheckUpdateTarget(string settingsFilePath, CheckTargetFlag check);
    }

    /// <summary>
    /// 権限が必要な処理の依頼(psgdsvc / psgdinit が実装する)
    /// </summary>
    public partial interface IServiceRequest
    {
        /// <summary>
        /// Takes the root key and subkey as separate strings plus a RegistryValueKind, like the
        /// kind passed to InitResult.SetValue, and reports the outcome as an int.
        /// </summary>
        int RegistrySetValue(string key, string subkey, string name, object value, RegistryValueKind valueKind);

        int RegistryDeleteValue(string key, string subkey, string name);
    }
}
