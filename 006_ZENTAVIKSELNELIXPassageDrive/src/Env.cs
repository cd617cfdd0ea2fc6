/*
 * Gathers PassageDrive's environment as static properties of Env: installed values under HKLM
 * REG_SOFTWARE, reboot-scoped flags under REG_VOLATILE, data folders under %ProgramData%, Windows
 * version data, and computer and user identity. Reads go through GetInstalledString,
 * GetInstalledDword and GetVolatileDword, which log a failure and return the caller's default (or
 * 0) instead of throwing. Writes go through SetInstalledValue, or the setter opens the key itself,
 * and these let registry exceptions such as missing rights reach the caller. LicenseStatus, User,
 * ServiceRequest and the lazily created RemoteStorageApp are the only state kept in memory.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Principal;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// PassageDrive environment: the values the installer writes under
    /// HKLM\SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive, the data folders under %ProgramData%,
    /// and the identity of this user and computer. Every get of an installed value reads the
    /// registry again.
    /// </summary>
    public static partial class Env
    {
        /// <summary>
        /// インストール情報のレジストリキー(HKLM)
        /// </summary>
        public const string REG_SOFTWARE = @"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive";

        /// <summary>
        /// データ格納ディレクトリ
        /// </summary>
        public const string PROGRAMDATA = @"%ProgramData%\ZENTAVIK\Flex Work Place\PassageDrive";

        /// <summary>
        /// 同期フォルダ内のワークスペース格納フォルダ名
        /// </summary>
        public const string WORKSPACE_ROOT_FOLDERNAME = "PassageDrive";

        /// <summary>
        /// 製品略称(Active Setupの表示名と同じ)
        /// </summary>
        public static string ProductShortName { get { return "Passage Drive"; } }

        /// <summary>
        /// 製品名(ウィンドウタイトル・トレイアイコン)
        /// </summary>
        public static string ProductFullName { get { return "Flex Work Place " + ProductShortName; } }

        /// <summary>
        /// 製品ファミリー名 / オプション名(タイトル画面で ProductFullName を分けて表示する)
        /// </summary>
        public static string ProductFamilyName { get { return "Flex Work Place"; } }

        /// <summary>
        /// Same text as ProductShortName.
        /// </summary>
        public static string ProductOptionName { get { return ProductShortName; } }

        /// <summary>
        /// 初回サインインの終了(psgdinit が何もせず終わる)を済ませたか。最初の問い合わせで
        /// HKCU SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive の FirstLoginOneTime を記録して false、以後は true。
        /// </summary>
        public static bool IsFirstLoginOneTime
        {
            // CreateSubKey opens or creates the HKCU key, so the first call on an account marks it
            // and later calls see the value.
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(REG_SOFTWARE))
                    {
                        if (key.GetValue("FirstLoginOneTime") != null)
                        {
                            return true;
                        }
                        // The value is written only on the first query; any existing value,
                        // whatever its data, counts as already done.
                        key.SetValue("FirstLoginOneTime", 1, RegistryValueKind.DWord);
                    }
                }
                catch (Exception e)
                {
                    // If the key cannot be opened or written, the result is false on every call,
                    // because nothing gets recorded.
                    Log.WriteException(e.HResult, e, "IsFirstLoginOneTime");
                }
                return false;
            }
        }

        /// <summary>
        /// 製品バージョン(HKLM Version)の表示文字列
        /// </summary>
        public static string ProductVersion { get { return Version.ToString(); } }

        /// <summary>
        /// 管理モード切替のパスワードハッシュ: the installer's password hash (HKLM UninstallInfo,
        /// lowercase hex SHA-256). Null when no password was set.
        /// </summary>
        public static string DisableControlPasswordHash { get { return GetInstalledString("UninstallInfo", null); } }

        /// <summary>
        /// ライセンス状態(psgdplate: 最後のライセンス認証の結果)。未確認は None。
        /// </summary>
        public static LicenseStatus LicenseStatus { get; set; } = LicenseStatus.None;

        /// <summary>
        /// psgdplate のライセンス認証間隔[秒](HKLM PlateLicenseAuthInterval)
        /// </summary>
        public static int PlateLicenseAuthInterval { get { return GetInstalledDword("PlateLicenseAuthInterval", 14400); } }

        /// <summary>
        /// 表示言語の文字列を選ぶ(English / Chinese 以外は日本語)
        /// </summary>
        public static string StrLang(string japanese, string english, string chinese)
        {
            // Language reads the registry on each call, so a changed HKLM Language value takes
            // effect without a restart. Example: "Chinese" gives the chinese text, while a missing
            // or unparsable value gives the english text, because Language falls back to English.
            if (Language == Language.English)
            {
                return english;
            }
            else if (Language == Language.Chinese)
            {
                return chinese;
            }
            return japanese;
        }

        /// <summary>
        /// 起動ユーザ
        /// </summary>
        public static SELNELIXFramework.User User { get; private set; } = new SELNELIXFramework.User();

        /// <summary>
        /// コンピュータ情報
        /// </summary>
        public static partial class Computer
        {
            /// <summary>
            /// コンピュータアカウントのSID(取得できない場合はnull)
            /// </summary>
            public static string Sid
            {
                get
                {
                    try
                    {
                        // A computer account is named with a trailing "$", so a machine PC01 is
                        // looked up as DOMAIN\PC01$; when that name cannot be translated, the
                        // catch below returns null.
                        return ((SecurityIdentifier)new NTAccount(DomainName, Name + "$").Translate(typeof(SecurityIdentifier))).Value;
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "Computer.Sid");
                    }
                    return null;
                }
            }

            /// <summary>
            /// 参加しているドメイン名(ワークグループではコンピュータ名)
            /// </summary>
            public static string DomainName
            {
                get
                {
                    try
                    {
                        // IPGlobalProperties.DomainName is the DNS domain; it is empty on a
                        // workgroup machine, and then the machine name is used.
                        var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                        if (!string.IsNullOrEmpty(domain))
                        {
                            return domain;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "Computer.DomainName");
                    }
                    return Environment.MachineName;
                }
            }

            /// <summary>
            /// コンピュータ名
            /// </summary>
            public static string Name { get { return Environment.MachineName; } }
        }

        /// <summary>
        /// システムディレクトリ
        /// </summary>
        public static partial class SystemDirectory
        {
            public static XDir SystemRoot { get { return new XDir("%SystemRoot%"); } }

            public static XDir ProgramData { get { return new XDir("%ProgramData%"); } }

            /// <summary>
            /// ユーザープロファイルの親フォルダ(ProfileList\ProfilesDirectory)
            /// </summary>
            public static XDir ProfilesRoot
            {
                get
                {
                    string path = @"%SystemDrive%\Users";
                    try
                    {
                        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                        {
                            // DoNotExpandEnvironmentNames keeps a REG_EXPAND_SZ value in %...%
                            // form, like the fallback; the ?? path keeps the fallback when the
                            // value is absent.
                            path = (string)key?.GetValue("ProfilesDirectory", path, RegistryValueOptions.DoNotExpandEnvironmentNames) ?? path;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "SystemDirectory.ProfilesRoot");
                    }
                    return new XDir(path);
                }
            }
        }

        /// <summary>
        /// インストールフォルダ
        /// </summary>
        public static XDir InstallDir { get { return new XDir(GetInstalledString("InstallDir", @"%ProgramFiles%\ZENTAVIK\Flex Work Place\PassageDrive")); } }

        /// <summary>
        /// 共通データ格納ディレクトリ(settings.ini の場所)
        /// </summary>
        public static XDir DataDir { get { return new XDir(PROGRAMDATA); } }

        /// <summary>
        /// ユーザーデータのルート(users.xml の場所)
        /// </summary>
        public static XDir UserDataRootDir { get { return new XDir(PROGRAMDATA + @"\Users"); } }

        /// <summary>
        /// ユーザ毎のデータ格納ディレクトリ(SYSTEMは System)
        /// </summary>
        public static XDir CurrentUserDataDir
        {
            get
            {
                // SYSTEM has no per-user SID folder here and shares the fixed System folder.
                if (User.IsSystem)
                {
                    return new XDir(PROGRAMDATA + @"\System");
                }
                // Example: for SID S-1-5-21-1-2-3-1001 the folder is
                // PROGRAMDATA\Users\S-1-5-21-1-2-3-1001.
                return new XDir(UserDataRootDir.PathWithoutBackslash + @"\" + User.Sid);
            }
        }

        /// <summary>
        /// 更新用一時フォルダ(インストーラーの /autoupdate が使う場所)
        /// </summary>
        public static string UpdateTempFolder { get { return Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Temp\PassageDriveUpdateTemp"); } }

        /// <summary>
        /// インストール時の設定ファイル(settings.ini)
        /// </summary>
        public static string InstalledSettingsFilePath { get { return DataDir.ExpandPathWithoutBackslash + @"\settings.ini"; } }

        /// <summary>
        /// These identity values are null when the key or the value is missing; a DWORD value comes
        /// back as its decimal text.
        /// </summary>
        public static string CorpId { get { return GetInstalledString("CorpId", null); } }

        public static string ProductId { get { return GetInstalledString("ProductId", null); } }

        public static string InstallUserDomainName { get { return GetInstalledString("InstallUserDomainName", null); } }

        public static string InstallUserName { get { return GetInstalledString("InstallUserName", null); } }

        public static string WorkspaceName { get { return GetInstalledString("WorkspaceName", null); } }

        /// <summary>
        /// 表示言語(インストーラーが名前で書き込む: Japanese / English / Chinese)
        /// </summary>
        public static Language Language
        {
            get
            {
                Language language;
                // The parse ignores case and accepts the alias names, so "english" and "EN" both
                // give English. A null value gives English, as does any unknown name such as
                // "Korean". A numeric string parses even when undefined, so "3" gives (Language)3,
                // which StrLang treats as Japanese.
                return Enum.TryParse(GetInstalledString("Language", null), true, out language) ? language : Language.English;
            }
        }

        /// <summary>
        /// A missing value reads as 0 (OneDrive); any other number is cast without range checking.
        /// </summary>
        public static WorkspaceType WorkspaceType { get { return (WorkspaceType)GetInstalledDword("WorkspaceType", 0); } }

        /// <summary>
        /// A missing value means Multi (0).
        /// </summary>
        public static WorkspaceModeType WorkspaceModeType { get { return (WorkspaceModeType)GetInstalledDword("WorkspaceModeType", 0); } }

        /// <summary>
        /// ワークスペースの場所(0:なし 1:RAMディスク 2:仮想ディスク)
        /// </summary>
        public static WorkspaceLocationType WorkspaceLocation { get { return (WorkspaceLocationType)GetInstalledDword("WorkspaceLocation", 0); } }

        /// <summary>
        /// Whether the workspace drive is volatile (its contents are discarded), as the installer set it.
        /// </summary>
        public static bool IsVolatile { get { return GetInstalledDword("VolatileType", 0) == (int)VolatileType.Volatile; } }

        /// <summary>
        /// 一時ドライブ(RAMディスク/仮想ディスク)を使うかどうか
        /// </summary>
        public static bool IsUsingEphemeralDrive { get { return WorkspaceLocation != WorkspaceLocationType.Local; } }

        /// <summary>
        /// Activation state (HKLM ActivateModeType: the installer writes 3 for a pre-install, psgdsvc updates it)
        /// </summary>
        public static ActivateMode ActivateMode
        {
            // A missing value reads as None (0), the normal-operation state.
            get { return (ActivateMode)GetInstalledDword("ActivateModeType", (int)ActivateMode.None); }
            set
            {
                // The key is created if absent; unlike the readers, exceptions are not caught
                // here, so callers need write access to HKLM.
                using (var key = Registry.LocalMachine.CreateSubKey(REG_SOFTWARE))
                {
                    key.SetValue("ActivateModeType", (int)value, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// 製品バージョン(HKLM Version: インストーラーが書き込み、管理フォルダからの更新で psgdsvc が書き換える)
        /// </summary>
        public static Version Version
        {
            get
            {
                Version version;
                if (!System.Version.TryParse(GetInstalledString("Version", null), out version))
                {
                    version = new Version(0, 0, 0, 0);
                }
                return version;
            }
            // Setting null deletes the value, and the next read returns 0.0.0.0.
            set { SetInstalledValue("Version", value?.ToString(), RegistryValueKind.String); }
        }

        /// <summary>
        /// クライアントID(HKLM ClientId、無ければnull。psgdsvc が初回起動時に作る)
        /// </summary>
        public static string ClientId
        {
            get { return GetInstalledString("ClientId", null); }
            // Setting null deletes the value, so ClientId reads null again afterwards.
            set { SetInstalledValue("ClientId", value, RegistryValueKind.String); }
        }

        /// <summary>
        /// グループ名(HKLM GroupName: インストーラー / アクティベートが書き込む)
        /// </summary>
        public static string GroupName
        {
            get { return GetInstalledString("GroupName", null); }
            // Setting null deletes the value.
            set { SetInstalledValue("GroupName", value, RegistryValueKind.String); }
        }

        /// <summary>
        /// インストール日(インストーラーが HKLM ...\PassageDrive\Setup の InstallDate に書き込む)
        /// </summary>
        public static string InstallDate
        {
            get
            {
                try
                {
                    // A missing Setup subkey or InstallDate value gives null; the value is
                    // returned as text whatever its registry type.
                    using (var key = Registry.LocalMachine.OpenSubKey(REG_SOFTWARE + @"\Setup"))
                    {
                        return key?.GetValue("InstallDate", null)?.ToString();
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "InstallDate");
                }
                return null;
            }
        }

        /// <summary>
        /// ユーザーデータ移行ツール(インストールフォルダの psgduserdata.exe)のバージョン。無ければnull
        /// </summary>
        public static string UserDataMigrationToolVersion
        {
            get
            {
                try
                {
                    // The tool path is derived from InstallDir, so it follows the HKLM InstallDir
                    // value or its default.
                    string path = InstallDir.ExpandPathWithoutBackslash + @"\psgduserdata.exe";
                    if (System.IO.File.Exists(path))
                    {
                        // FileVersion is the version resource string of the file, and is null if
                        // the file has none.
                        return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "UserDataMigrationToolVersion");
                }
                return null;
            }
        }

        /// <summary>
        /// 設定ファイルの名前
        /// </summary>
        public static string InstalledSettingsFileName { get { return "settings.ini"; } }

        /// <summary>
        /// 適用待ちの更新設定ファイル(更新用一時フォルダに置く)
        /// </summary>
        public static string UpdateSettingsFilePath { get { return UpdateTempFolder + @"\" + InstalledSettingsFileName; } }

        /// <summary>
        /// 更新インストーラーが更新用一時フォルダの Modules に用意されているか
        /// </summary>
        public static bool InstallerIsReady { get { return System.IO.File.Exists(UpdateTempFolder + @"\Modules\setup.exe"); } }

        /// <summary>
        /// 設定の更新がサインアウト(次のサービス起動)待ちか(HKLM SettingsUpRequired)
        /// </summary>
        public static bool SettingsUpRequired
        {
            // Any value above zero counts as true; the setter stores 1 or 0.
            get { return GetInstalledDword("SettingsUpRequired", 0) > 0; }
            set { SetInstalledValue("SettingsUpRequired", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        /// <summary>
        /// モジュールの更新が用意され、インストーラーの実行待ちか(HKLM ModulesUpRequired。インストーラーは
        /// 揮発キー Software\Volatile PassageDrive の同じ値も見る)
        /// </summary>
        public static bool ModulesUpRequired
        {
            // The getter ORs both keys, but the setter writes only the REG_SOFTWARE value. Setting
            // false therefore still reads true while the volatile ModulesUpRequired is above zero.
            get { return GetInstalledDword("ModulesUpRequired", 0) > 0 || GetVolatileDword("ModulesUpRequired") > 0; }
            set { SetInstalledValue("ModulesUpRequired", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        /// <summary>
        /// 再起動が必要か(揮発キー Software\Volatile PassageDrive の RebootRequired: 再起動で消える)
        /// </summary>
        public static bool RebootRequired
        {
            get { return GetVolatileDword("RebootRequired") > 0; }
            set
            {
                // RegistryOptions.Volatile makes a newly created key live only until the next
                // reboot, so the flag clears itself when the machine restarts.
                using (var key = Registry.LocalMachine.CreateSubKey(REG_VOLATILE, true, RegistryOptions.Volatile))
                {
                    if (value)
                    {
                        key.SetValue("RebootRequired", 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        // throwOnMissingValue false lets clearing an already absent flag succeed
                        // silently.
                        key.DeleteValue("RebootRequired", false);
                    }
                }
            }
        }

        /// <summary>
        /// 再起動で消える値のレジストリキー(HKLM)
        /// </summary>
        public const string REG_VOLATILE = @"Software\Volatile PassageDrive";

        /// <summary>
        /// Windows の情報(HKLM SOFTWARE\Microsoft\Windows NT\CurrentVersion)
        /// </summary>
        public static partial class Windows
        {
            private const string REG_CURRENTVERSION = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

            public static string ProductName { get { return GetValue("ProductName")?.ToString(); } }

            public static string ProductId { get { return GetValue("ProductId")?.ToString(); } }

            /// <summary>
            /// メジャー.マイナー.ビルド(レジストリに無ければ Environment.OSVersion)
            /// </summary>
            public static Version Version
            {
                get
                {
                    object major = GetValue("CurrentMajorVersionNumber");
                    object minor = GetValue("CurrentMinorVersionNumber");
                    int build;
                    // Both the major and minor values must exist and the build number must parse;
                    // otherwise the OS version from Environment.OSVersion is used.
                    if (major != null && minor != null && int.TryParse(GetValue("CurrentBuildNumber")?.ToString(), out build))
                    {
                        return new Version(Convert.ToInt32(major), Convert.ToInt32(minor), build);
                    }
                    return Environment.OSVersion.Version;
                }
            }

            /// <summary>
            /// リリースID(例: 1909。無ければ0)
            /// </summary>
            public static double ReleaseId
            {
                get
                {
                    double releaseId;
                    // TryParse sets releaseId to 0 on failure, so a missing or non-numeric
                    // ReleaseId gives 0; the invariant culture keeps "1909" from depending on the
                    // current locale.
                    double.TryParse(GetValue("ReleaseId")?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out releaseId);
                    return releaseId;
                }
            }

            private static object GetValue(string name)
            {
                try
                {
                    // The key is opened afresh for each value, so Version makes up to three
                    // separate registry reads.
                    using (var key = Registry.LocalMachine.OpenSubKey(REG_CURRENTVERSION))
                    {
                        return key?.GetValue(name, null);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "Windows.GetValue");
                }
                return null;
            }
        }

        /// <summary>
        /// インストール情報の書き込み(nullは値を消す)
        /// </summary>
        private static void SetInstalledValue(string name, object value, RegistryValueKind kind)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(REG_SOFTWARE))
            {
                if (value == null)
                {
                    // throwOnMissingValue false makes deleting an absent value a no-op;
                    // CreateSubKey has already created the key if it was missing.
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value, kind);
                }
            }
        }

        /// <summary>
        /// 揮発キーの DWORD の取得(無ければ0)
        /// </summary>
        private static int GetVolatileDword(string name)
        {
            int ret = 0;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(REG_VOLATILE))
                {
                    if (key != null)
                    {
                        // A missing value gives 0; Convert.ToInt32 also parses a numeric string
                        // such as "1", and a non-numeric one throws into the catch, leaving 0.
                        ret = Convert.ToInt32(key.GetValue(name, 0));
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "GetVolatileDword");
            }
            return ret;
        }

        /// <summary>
        /// BitLockerSyncDrive の既定値(更新時にインストーラーが書き込む。無ければnull)
        /// </summary>
        public static BitLockerMode? DefaultBitLockerMode
        {
            get
            {
                // -1 marks a missing value, so any negative number gives null; 1 gives
                // UnlockSyncDrive, and numbers above 2 are cast as they are.
                int value = GetInstalledDword("BitLockerSyncDrive", -1);
                if (value < 0)
                {
                    return null;
                }
                return (BitLockerMode)value;
            }
        }

        /// <summary>
        /// 同期アプリ(ワークスペース種別ごと)
        /// </summary>
        public static IRemoteStorageApp RemoteStorageApp
        {
            get
            {
                // The instance is created only while the field is null, so it is cached and kept
                // even if WorkspaceType changes later. Work Folders, AlwaysOnetime, Container or
                // unknown types give null unless a value was set.
                if (_remoteStorageApp == null && WorkspaceType == WorkspaceType.BoxDrive)
                {
                    _remoteStorageApp = new BoxDriveApp();
                }
                else if (_remoteStorageApp == null && WorkspaceType == WorkspaceType.OneDrive)
                {
                    _remoteStorageApp = new OneDriveApp();
                }
                return _remoteStorageApp;
            }
            set
            {
                // Setting null clears the cache, so the next get builds a new app from the current
                // WorkspaceType.
                _remoteStorageApp = value;
            }
        }
        private static IRemoteStorageApp _remoteStorageApp = null;

        /// <summary>
        /// 権限が必要な処理の依頼先(psgdsvc / psgdinit が設定する)
        /// </summary>
        public static IServiceRequest ServiceRequest { get; set; }

        /// <summary>
        /// インストール情報(文字列)の取得
        /// </summary>
        private static string GetInstalledString(string name, string defaultValue)
        {
            string ret = defaultValue;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(REG_SOFTWARE))
                {
                    if (key != null)
                    {
                        // The default is used only when the value is absent; a present DWORD comes
                        // back as its decimal text, for example "1".
                        ret = key.GetValue(name, defaultValue)?.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                // Any read failure, such as access denied, leaves ret at defaultValue.
                Log.WriteException(e.HResult, e, "GetInstalledString");
            }
            return ret;
        }

        /// <summary>
        /// インストール情報(DWORD)の取得
        /// </summary>
        private static int GetInstalledDword(string name, int defaultValue)
        {
            int ret = defaultValue;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(REG_SOFTWARE))
                {
                    if (key != null)
                    {
                        // A string value that is a number, such as "14400", is converted. A
                        // non-numeric string throws before ret is assigned, so the catch returns
                        // defaultValue.
                        ret = Convert.ToInt32(key.GetValue(name, defaultValue));
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "GetInstalledDword");
            }
            return ret;
        }
    }
}
