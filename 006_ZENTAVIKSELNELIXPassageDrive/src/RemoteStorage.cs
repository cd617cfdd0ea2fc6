/*
 * Reads one user's sync-storage accounts from the registry. RemoteStorageAccounts is a List of
 * accounts whose constructor calls Load, which clears the list, runs the subclass's LoadAccounts
 * and records the result in LastError; OneDrives, Workfolder, BoxDrive and AlwaysOnetime each fill
 * the list from their own source. In system mode with a user SID, registry reads go to that user's
 * hive under HKEY_USERS, otherwise to HKEY_CURRENT_USER. The subclasses that read the registry
 * pair OpenUserHive with CloseUserHive in a finally block. LocalSyncFolderAccount stands for
 * folders that are never moved, so its path-changing and cleanup methods do nothing and report
 * success or SyncAppPathChange.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// 同期ストレージのアカウント一覧(OneDrives / Workfolder / BoxDrive / AlwaysOnetime)
    /// </summary>
    public partial interface IRemoteStorage : IList<IRemoteStorageAccount>
    {
        /// <summary>
        /// アカウント読み込みの結果
        /// </summary>
        PsgdErr LastError { get; }

        /// <summary>
        /// RemoteStorageAccounts satisfies this through List&lt;T&gt;.Find, which returns null when
        /// no account matches.
        /// </summary>
        IRemoteStorageAccount Find(Predicate<IRemoteStorageAccount> match);

        /// <summary>
        /// アカウント情報を保存する(0:成功)
        /// </summary>
        int Save();

        /// <summary>
        /// サインイン時の初期化(パス復元後のアカウント情報を読み直す)
        /// </summary>
        PsgdErr InitializeUserLogon();

        /// <summary>
        /// ワークスペース切替の前提条件の確認
        /// </summary>
        PsgdErr CheckWorkspaceSwitchingCondition();
    }

    public partial interface IRemoteStorageAccount
    {
        string SyncFolderRootName { get; }

        PsgdErr ChangeRemoteStoragePath(IUserInfo user);
    }

    /// <summary>
    /// アカウント一覧の共通部分
    /// </summary>
    public abstract class RemoteStorageAccounts : List<IRemoteStorageAccount>, IRemoteStorage
    {
        /// <summary>
        /// true: サービス(SYSTEM)から user のハイブ(HKEY_USERS\Sid)を読む
        /// </summary>
        protected bool SystemMode { get; private set; }

        /// <summary>
        /// 対象ユーザー(null は現在のユーザー)
        /// </summary>
        protected IUserInfo User { get; private set; }

        /// <summary>
        /// Starts as Success and is overwritten by every Load, including the one the constructor
        /// runs.
        /// </summary>
        public PsgdErr LastError { get; protected set; } = PsgdErr.Success;

        protected RemoteStorageAccounts(bool systemMode, IUserInfo user)
        {
            SystemMode = systemMode;
            User = user;
            // SystemMode and User must be set before Load, because OpenUserHive and the path
            // properties read them; Load runs from the base constructor, before any subclass
            // constructor body.
            Load();
        }

        /// <summary>
        /// アカウントを読み直す
        /// </summary>
        public PsgdErr Load()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, GetType().Name, "Load");
            // The list is cleared first so that a reload replaces the accounts instead of
            // appending them; if LoadAccounts throws partway, the accounts already added stay in
            // the list.
            Clear();
            try
            {
                LastError = LoadAccounts();
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "Load");
                // Any exception while loading is reported as StorageAccountNotExist, whatever the
                // cause.
                LastError = PsgdErr.StorageAccountNotExist;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)LastError, string.Format("Count:{0}", Count), "Load");
            return LastError;
        }

        protected abstract PsgdErr LoadAccounts();

        public virtual int Save()
        {
            // The base has nothing to persist and reports 0; OneDrives overrides this.
            return 0;
        }

        public virtual PsgdErr InitializeUserLogon()
        {
            // Handling sign-in means a full reload, so the path values read afterwards replace the
            // earlier ones.
            return Load();
        }

        public virtual PsgdErr CheckWorkspaceSwitchingCondition()
        {
            // A load error takes precedence over the count; after a clean load, an empty list
            // gives StorageAccountNotExist. Example: OneDrive without an Accounts key loads as
            // Success with 0 accounts and ends here as StorageAccountNotExist.
            if (LastError != PsgdErr.Success)
            {
                return LastError;
            }
            return Count > 0 ? PsgdErr.Success : PsgdErr.StorageAccountNotExist;
        }

        /// <summary>
        /// ユーザーのレジストリハイブ(呼び出し側で CloseUserHive する)
        /// </summary>
        protected RegistryKey OpenUserHive(bool writable)
        {
            // Only system mode with a nonempty SID reads HKEY_USERS\Sid; OpenSubKey returns null
            // when that hive is not loaded, which is why callers use the null-conditional
            // operator.
            if (SystemMode && !string.IsNullOrEmpty(User?.Sid))
            {
                return Registry.Users.OpenSubKey(User.Sid, writable);
            }
            return Registry.CurrentUser;
        }

        protected void CloseUserHive(RegistryKey hive)
        {
            // Registry.CurrentUser is a shared static key, so it is left open; only a key opened
            // under HKEY_USERS is closed.
            if (hive != null && hive != Registry.CurrentUser)
            {
                hive.Close();
            }
        }

        /// <summary>
        /// 対象ユーザーのフォルダ(users.xml の値、無ければ現在のプロセスの環境変数)
        /// </summary>
        protected string UserProfilePath
        {
            // Without a user folder this falls back to %USERPROFILE% of the running process, not
            // to the target user's setting.
            get { return (User?.UserProfileDir ?? new XDir("%USERPROFILE%")).ExpandPathWithoutBackslash; }
        }

        protected string LocalAppDataPath
        {
            get { return (User?.LocalAppDataDir ?? new XDir("%LOCALAPPDATA%")).ExpandPathWithoutBackslash; }
        }
    }

    /// <summary>
    /// OneDrive のアカウント一覧(HKCU\Software\Microsoft\OneDrive\Accounts の各サブキー)
    /// </summary>
    public class OneDrives : RemoteStorageAccounts
    {
        private const string ACCOUNTSREGKYEPATH = @"Software\Microsoft\OneDrive\Accounts";

        public OneDrives(bool systemMode) : this(systemMode, null)
        {
        }

        public OneDrives(bool systemMode, IUserInfo user) : base(systemMode, user)
        {
        }

        protected override PsgdErr LoadAccounts()
        {
            // A null hive gives a null Accounts key below, so the result is Success with no
            // accounts.
            RegistryKey hive = OpenUserHive(false);
            try
            {
                using (RegistryKey accounts = hive?.OpenSubKey(ACCOUNTSREGKYEPATH, false))
                {
                    if (accounts == null)
                    {
                        // With no Accounts key there is nothing to list; this counts as success
                        // with an empty list.
                        return PsgdErr.Success;
                    }
                    // Files On-Demand follows the OneDrive policy value that psgdsvc sets.
                    bool onDemand = new OneDrivePolicy().FilesOnDemandEnabled == 1;
                    // The policy value is read once, before the loop, and the same flag goes to
                    // every account; only the value 1 turns it on.
                    foreach (string id in accounts.GetSubKeyNames())
                    {
                        using (RegistryKey key = accounts.OpenSubKey(id, false))
                        {
                            // key is null if the subkey disappears between listing and opening; it
                            // then has no folder and is skipped like a never-used account.
                            string userFolder = key?.GetValue("UserFolder") as string;
                            // An account that was never signed in has no folder yet.
                            if (string.IsNullOrEmpty(userFolder))
                            {
                                continue;
                            }
                            OneDriveAccount account = new OneDriveAccount();
                            account.Id = id;
                            account.Cid = key.GetValue("cid") as string;
                            account.ConfiguredTenantId = key.GetValue("ConfiguredTenantId") as string;
                            account.DisplayName = key.GetValue("DisplayName") as string;
                            account.UserEmail = key.GetValue("UserEmail") as string;
                            // A missing Business value defaults to 0, giving Personal; only
                            // exactly 1 is Business, and a value that cannot be converted throws
                            // into Load's catch.
                            account.Type = Convert.ToInt32(key.GetValue("Business", 0)) == 1 ? OneDriveAccoutType.Business : OneDriveAccoutType.Personal;
                            string originalUserFolder = key.GetValue("OriginalUserFolder") as string;
                            // When no original folder has been recorded yet, the current
                            // UserFolder stands in; Save later writes this value, so the folder
                            // seen at the first load becomes the restore target.
                            account.OriginalUserFolder = new XDir(string.IsNullOrEmpty(originalUserFolder) ? userFolder : originalUserFolder);
                            account.UserFolder = new XDir(userFolder);
                            account.EnabledOnDemand = onDemand;
                            account.SettingsDir = new XDir(LocalAppDataPath + @"\Microsoft\OneDrive\settings\" + id);
                            // Without a cid there is no ini file to name, so both file fields stay
                            // unset.
                            if (!string.IsNullOrEmpty(account.Cid))
                            {
                                account.CidIniFile = new XFile(account.SettingsDir.ExpandPath + account.Cid + ".ini");
                                account.CidIniFileBackup = new XFile(account.SettingsDir.ExpandPath + account.Cid + ".ini.psgdbackup");
                            }
                            if (account.UserFolder.Exists)
                            {
                                // Local creation time goes through FILETIME (UTC) to Unix seconds;
                                // a folder that does not exist leaves its timestamp at the
                                // default.
                                account.UserFolderTimestamp = DateTimeOffset.FromFileTime(account.UserFolder.CreationTime.ToFileTime()).ToUnixTimeSeconds();
                            }
                            if (account.OriginalUserFolder.Exists)
                            {
                                account.OriginalUserFolderTimestamp = DateTimeOffset.FromFileTime(account.OriginalUserFolder.CreationTime.ToFileTime()).ToUnixTimeSeconds();
                            }
                            Add(account);
                        }
                    }
                }
            }
            finally
            {
                CloseUserHive(hive);
            }
            return PsgdErr.Success;
        }

        /// <summary>
        /// 各アカウントの元のフォルダを OriginalUserFolder に記録する(RestoreRemoteStoragePath /
        /// アンインストールが戻し先として読む)。記録済みの値は変えない。
        /// </summary>
        public override int Save()
        {
            int ret = 0;
            // Writable access is needed because Save adds OriginalUserFolder values; outside
            // system mode this is HKCU.
            RegistryKey hive = OpenUserHive(true);
            try
            {
                foreach (IRemoteStorageAccount account in this)
                {
                    using (RegistryKey key = hive?.OpenSubKey(ACCOUNTSREGKYEPATH + @"\" + account.Id, true))
                    {
                        // A missing key or folder sets the result to 1 but the loop goes on; an
                        // exception stops the loop and sets 2, which replaces any earlier 1.
                        if (key == null || account.OriginalUserFolder == null)
                        {
                            ret = 1;
                            continue;
                        }
                        if (string.IsNullOrEmpty(key.GetValue("OriginalUserFolder") as string))
                        {
                            // The stored value has no trailing backslash and is written only if
                            // the registry has none, so a folder moved later does not change the
                            // recorded origin.
                            key.SetValue("OriginalUserFolder", account.OriginalUserFolder.ExpandPathWithoutBackslash, RegistryValueKind.String);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "Save");
                ret = 2;
            }
            finally
            {
                CloseUserHive(hive);
            }
            return ret;
        }
    }

    /// <summary>
    /// ワークフォルダー(HKCU\Software\Microsoft\Windows\CurrentVersion\WorkFolders の LocalFolderRoot)
    /// </summary>
    public class Workfolder : RemoteStorageAccounts
    {
        private const string WORKFOLDERSREGKEYPATH = @"Software\Microsoft\Windows\CurrentVersion\WorkFolders";

        public Workfolder(bool systemMode) : this(systemMode, null)
        {
        }

        public Workfolder(bool systemMode, IUserInfo user) : base(systemMode, user)
        {
        }

        protected override PsgdErr LoadAccounts()
        {
            RegistryKey hive = OpenUserHive(false);
            try
            {
                using (RegistryKey key = hive?.OpenSubKey(WORKFOLDERSREGKEYPATH, false))
                {
                    // This gives at most one account, taken from LocalFolderRoot; key cannot be
                    // null inside the if, because root is only nonempty when key exists.
                    string root = key?.GetValue("LocalFolderRoot") as string;
                    if (!string.IsNullOrEmpty(root))
                    {
                        // Work Folders accounts are added with Files On-Demand off and the same
                        // folder as both current and original.
                        Add(new LocalSyncFolderAccount("WorkFolders", "Work Folders", new XDir(root), key.GetValue("UserEmail") as string, false));
                    }
                }
            }
            finally
            {
                CloseUserHive(hive);
            }
            return PsgdErr.Success;
        }
    }

    /// <summary>
    /// Box Drive(1 ユーザー 1 アカウント)
    /// </summary>
    public class BoxDrive : RemoteStorageAccounts
    {
        public BoxDrive(bool systemMode) : this(systemMode, null)
        {
        }

        public BoxDrive(bool systemMode, IUserInfo user) : base(systemMode, user)
        {
        }

        protected override PsgdErr LoadAccounts()
        {
            // When BoxDriveApp reports no install, the result is success with an empty list.
            if (!new BoxDriveApp().AppInstalled)
            {
                return PsgdErr.Success;
            }
            BoxDriveAccount account = new BoxDriveAccount();
            account.Id = "Box";
            account.DisplayName = "Box";
            account.EnabledOnDemand = true;
            // The default folder %USERPROFILE%\Box is both the original location and the fallback
            // for UserFolder.
            account.OriginalUserFolder = new XDir(UserProfilePath + @"\Box");
            account.CacheDir = new XDir(LocalAppDataPath + @"\Box\Box\cache");
            account.UnsyncdDir = new XDir(UserProfilePath + @"\Box-Box Unsynced Files");
            string userFolder = null;
            RegistryKey hive = OpenUserHive(false);
            try
            {
                using (RegistryKey key = hive?.OpenSubKey(@"Software\Box\Box", false))
                {
                    string customBoxLocation = key?.GetValue("CustomBoxLocation") as string;
                    if (!string.IsNullOrEmpty(customBoxLocation))
                    {
                        // CustomBoxLocation is kept only in BoxLocation; UserFolder comes only
                        // from preferences\sync_directory_path.
                        account.BoxLocation = new XDir(customBoxLocation);
                    }
                }
                using (RegistryKey key = hive?.OpenSubKey(@"Software\Box\Box\preferences", false))
                {
                    userFolder = key?.GetValue("sync_directory_path") as string;
                }
            }
            finally
            {
                CloseUserHive(hive);
            }
            // Example: with no sync_directory_path, UserFolder and OriginalUserFolder are the same
            // XDir object.
            account.UserFolder = string.IsNullOrEmpty(userFolder) ? account.OriginalUserFolder : new XDir(userFolder);
            Add(account);
            return PsgdErr.Success;
        }

        /// <summary>
        /// Box Drive がフォルダを使用中でないこと(終了を待つ)
        /// </summary>
        public override PsgdErr CheckWorkspaceSwitchingCondition()
        {
            PsgdErr err = base.CheckWorkspaceSwitchingCondition();
            // The wait happens only after the base check succeeds, and only when
            // Env.RemoteStorageApp is set.
            if (err == PsgdErr.Success && Env.RemoteStorageApp != null)
            {
                // The wait lasts up to 10 seconds; any nonzero code from it becomes
                // SyncAppNotPrepare.
                if (Env.RemoteStorageApp.WaitProcessFinish(10) != 0)
                {
                    err = PsgdErr.SyncAppNotPrepare;
                }
            }
            return err;
        }
    }

    /// <summary>
    /// 同期ストレージを使わない(常にワンタイム環境)。ワンタイム環境の選択用にアカウントを 1 つ持つ。
    /// </summary>
    public class AlwaysOnetime : RemoteStorageAccounts
    {
        public AlwaysOnetime(bool systemMode) : this(systemMode, null)
        {
        }

        public AlwaysOnetime(bool systemMode, IUserInfo user) : base(systemMode, user)
        {
        }

        protected override PsgdErr LoadAccounts()
        {
            // Exactly one folderless account is added, so CheckWorkspaceSwitchingCondition
            // succeeds after any load of this type.
            Add(new LocalSyncFolderAccount("AlwaysOnetime", "Onetime", null, null, false));
            return PsgdErr.Success;
        }
    }

    /// <summary>
    /// Windows 自身が同期するフォルダのアカウント(ワークフォルダー / 常時ワンタイム)。
    /// フォルダの場所はアプリ側で変えられないため、移動はしない。
    /// </summary>
    [Serializable]
    public class LocalSyncFolderAccount : IRemoteStorageAccount
    {
        public string Id { get; set; }

        public string ConfiguredTenantId { get; set; }

        public string DisplayName { get; set; }

        public string UserEmail { get; set; }

        public XDir UserFolder { get; set; }

        public XDir OriginalUserFolder { get; set; }

        public bool EnabledOnDemand { get; set; }

        /// <summary>
        /// Only an account with a folder uses a workspace info file; the AlwaysOnetime account has
        /// none.
        /// </summary>
        public bool IsUseWorkspaceInfoFile { get { return UserFolder != null; } }

        public bool IsChangedUserFolder { get { return false; } }

        public bool IsRequireLicense { get { return true; } }

        /// <summary>
        /// Example: a folder C:\Users\x\Work Folders gives "Work Folders"; a null folder gives an
        /// empty string.
        /// </summary>
        public string SyncFolderRootName { get { return UserFolder == null ? "" : System.IO.Path.GetFileName(UserFolder.ExpandPathWithoutBackslash); } }

        public LocalSyncFolderAccount()
        {
        }

        public LocalSyncFolderAccount(string id, string displayName, XDir userFolder, string userEmail, bool enabledOnDemand)
        {
            Id = id;
            DisplayName = displayName;
            UserFolder = userFolder;
            // The original and current folders start as the same object, which matches
            // IsChangedUserFolder always being false.
            OriginalUserFolder = userFolder;
            UserEmail = userEmail;
            EnabledOnDemand = enabledOnDemand;
        }

        public PsgdErr ChangeRemoteStoragePath(IUserInfo user)
        {
            // The folder cannot be moved from the app, so this always reports SyncAppPathChange
            // instead of Success.
            return PsgdErr.SyncAppPathChange;
        }

        public int RestoreRemoteStoragePath(string userSid = "")
        {
            return 0;
        }

        public PsgdErr Reset()
        {
            return PsgdErr.Success;
        }

        public int DelayDeleteUserFolder()
        {
            return 0;
        }

        public int DeleteOriginalUserFolder()
        {
            return 0;
        }

        /// <summary>
        /// The list is empty when there is no folder, as for AlwaysOnetime.
        /// </summary>
        public List<string> GetPermitPath()
        {
            List<string> paths = new List<string>();
            if (UserFolder != null)
            {
                paths.Add(UserFolder.ExpandPathWithoutBackslash);
            }
            return paths;
        }

        public List<MigrateUserShellFolder> GetRedirectPath()
        {
            return new List<MigrateUserShellFolder>();
        }

        public override string ToString()
        {
            // UserFolder goes through string.Format, so a null folder prints as empty.
            return "Id:" + Id + ",DisplayName:" + DisplayName + ",UserEmail:" + UserEmail + "," + string.Format("UserFolder:{0}", UserFolder);
        }
    }
}
