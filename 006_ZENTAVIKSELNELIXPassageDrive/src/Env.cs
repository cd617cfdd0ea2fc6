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
                if (User.IsSystem)
                {
                    return new XDir(PROGRAMDATA + @"\System");
                }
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
                Language language = Language.English;
                Enum.TryParse(GetInstalledString("Language", null), true, out language);
                return language;
            }
        }

        public static WorkspaceType WorkspaceType { get { return (WorkspaceType)GetInstalledDword("WorkspaceType", 0); } }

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
        /// BitLockerSyncDrive の既定値(更新時にインストーラーが書き込む。無ければnull)
        /// </summary>
        public static BitLockerMode? DefaultBitLockerMode
        {
            get
            {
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
                if (_remoteStorageApp == null && WorkspaceType == WorkspaceType.BoxDrive)
                {
                    _remoteStorageApp = new BoxDriveApp();
                }
                return _remoteStorageApp;
            }
            set
            {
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
                        ret = key.GetValue(name, defaultValue)?.ToString();
                    }
                }
            }
            catch (Exception e)
            {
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
