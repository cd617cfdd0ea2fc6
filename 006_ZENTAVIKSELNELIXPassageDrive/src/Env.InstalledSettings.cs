/*
 * Specializes the settings.ini reader for the installed environment. It fills in defaults that
 * depend on the machine and the product, picks the settings file path, and lets a machine-wide
 * registry value override the log level. SetDefault runs the base defaults first and then adds its
 * own. Load reads the file over those defaults and then applies the registry override, and Reload
 * swaps in a new file before running SetDefault and Load again. ConsistencyCheck reconciles
 * settings that depend on each other, while SetDefault and Reload log exceptions and return
 * PsgdErr codes instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Principal;

using System.DirectoryServices;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class InstalledSettings : SettingsIniFile
    {
        /// <summary>
        /// Explorer access restriction only applies when an ephemeral drive is in use; otherwise 0
        /// is reported whatever the settings file holds.
        /// </summary>
        public override int InitExplorerAccessRestriction
        {
            get
            {
                if (!Env.IsUsingEphemeralDrive)
                {
                    return 0;
                }

                return base.InitExplorerAccessRestriction;
            }
        }

        /// <summary>
        /// In this class it is only set, to true, by SetDefault when the product id is 700.
        /// </summary>
        public bool IsOnetimeFixedPath { get; protected set; }


        /// <summary>
        /// Backed by the machine-wide registry rather than the settings file, so every get and set
        /// goes to the registry.
        /// </summary>
        public LogLevels? OverwriteLogLevel
        {
            get
            {
                return GetterOverwriteLogLevel();
            }
            set
            {
                SetterOverwriteLogLevel(value);
            }
        }

        public override PsgdErr SetDefault()
        {
            PsgdErr ret = PsgdErr.Unknown;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);

            // Base defaults come first so the values below can overwrite or extend them; ret keeps
            // the base result unless an exception follows.
            ret = base.SetDefault();

            try
            {
                // base.SetDefault() では、デフォルト値が取得できない項目を実装
                if (Settings.WindowsFileServer.IsEnable)
                {
                    // With a file server configured in the registry, module updates come from the
                    // management folder; otherwise they are downloaded online.
                    ModuleUpdateMode = ModuleUpdateMode.DownloadFromManagementFolderAndAutoUpdate;
                }
                else
                {
                    ModuleUpdateMode = ModuleUpdateMode.OnlineDownloadAndAutoUpdate;
                }

                if (AdminUserList == null || AdminUserList.Count == 0)
                {
                    AdminUserList = new List<string> { Env.InstallUserDomainName + @"\" + Env.InstallUserName };
                }

                if (WritableDirList == null)
                {
                    WritableDirList = new List<XDir>();
                }

                // The system root, ProgramData and profiles root are appended to whatever list the
                // base defaults left.
                WritableDirList.Add(Env.SystemDirectory.SystemRoot);
                WritableDirList.Add(Env.SystemDirectory.ProgramData);
                WritableDirList.Add(Env.SystemDirectory.ProfilesRoot);

                // Product id 700, compared case-insensitively, turns off cached-file monitoring
                // and clearing and marks the one-time path as fixed.
                if (String.Compare(Env.ProductId, "700", true) == 0)
                {
                    SystemCachedFilesWatch = CachedFilesWatch.UnMonitored;
                    SystemCachedFileClearMode = CachedFileClearMode.None;
                    IsOnetimeFixedPath = true;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "SetDefault");
                ret = PsgdErr.Exception_SetDefault;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret, null);
            return ret;
        }

        /// <summary>
        /// インストール環境の設定スプレッドシートの内容を読み込む
        /// </summary>
        /// <param name="settingFilePath">settings.iniの場所</param>
        /// <returns></returns>
        public override PsgdErr Load(string settingFilePath = null)
        {
            PsgdErr ret = PsgdErr.Success_Start;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, settingFilePath);

            // A null or empty path falls back to the installed settings file location.
            if (string.IsNullOrEmpty(settingFilePath))
            {
                Log.Write(LogLevels.Debug, LogTypes.Information, 0, "Load InstallPath.[" + Env.InstalledSettingsFilePath + "]");
                settingFilePath = Env.InstalledSettingsFilePath;
            }

            ret = base.Load(settingFilePath);

            // OverwriteLogLevel値の設定
            if (OverwriteLogLevel != null)
            {
                // The registry value wins over the file's log level; each read of
                // OverwriteLogLevel opens the registry again, so the check and this assignment
                // read it twice.
                SystemLogLevel = (LogLevels)OverwriteLogLevel;
            }

            // The loaded values are written to the debug log.
            Dump(LogLevels.Debug);

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret, null);
            return ret;
        }

        /// <summary>
        /// config.iniファイルの再コピー
        /// </summary>
        /// <param name="updateSettingsFilePath"></param>
        /// <returns></returns>
        public PsgdErr Reload(string updateSettingsFilePath = null)
        {
            PsgdErr ret = PsgdErr.Success_Start;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, updateSettingsFilePath);

            // Stays null when no existing file was moved aside, which tells the restore step below
            // there is nothing to put back.
            string backupFilePath = null;

            // 更新用config.iniファイルの変更
            if (!String.IsNullOrEmpty(updateSettingsFilePath) && File.Exists(updateSettingsFilePath))
            {
                try
                {
                    // Without a known settings path, the update is copied to the installed
                    // settings location.
                    if (String.IsNullOrEmpty(SettingsIniPath))
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Error, 0, "invalid SettingsIniPath. Load installed settings");
                        SettingsIniPath = Env.InstalledSettingsFilePath;
                    }
                    // A failed backup is only logged; the copy below still runs and overwrites any
                    // file left in place.
                    try
                    {
                        if (File.Exists(SettingsIniPath))
                        {
                            // get old file to backup
                            Log.Write(LogLevels.Debug, LogTypes.Information, 0, "Backup old settings.");
                            // Any older .bak is deleted first because File.Move fails when the
                            // target already exists.
                            backupFilePath = SettingsIniPath + ".bak";
                            File.Delete(backupFilePath);
                            File.Move(SettingsIniPath, backupFilePath);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "Reload");
                    }

                    // config.ini ファイルコピー
                    File.Copy(updateSettingsFilePath, SettingsIniPath, true);

                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "Reload");
                    ret = PsgdErr.Exception_CopySettingFile;

                    try
                    {
                        // Restores the backup only if the failed copy left no settings file
                        // behind; errors here are ignored so the copy failure code is what gets
                        // returned.
                        if (!String.IsNullOrEmpty(backupFilePath) && !File.Exists(SettingsIniPath) && File.Exists(backupFilePath))
                        {
                            File.Move(backupFilePath, SettingsIniPath);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // ret moves off Success_Start only when copying the update failed; a missing or empty
            // update path skips the copy and simply reloads the current file.
            if (ret != PsgdErr.Success_Start)
            {
                // The settings from the last successful load stay in memory untouched, so they
                // remain in effect after a failed copy.
                if (InitStatus == PsgdErr.Success_Start)
                {
                    Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret, "the previous settings are loaded");
                }
            }
            else
            {
                // Defaults are reset before loading so keys absent from the new file do not keep
                // values from the old one; only Load's result is kept.
                ret = SetDefault();
                ret = Load(SettingsIniPath);
            }

            // InitStatus records the outcome of this reload, whether success or copy failure.
            InitStatus = ret;

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null);
            return ret;
        }

        /// <summary>
        /// 設定値の関係調整
        /// </summary>
        /// <returns></returns>
        public override PsgdErr ConsistencyCheck()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);
            PsgdErr ret = PsgdErr.Success_Start;

            // Without a file server, an update mode of None is replaced by online download.
            if (!Settings.WindowsFileServer.IsEnable && ModuleUpdateMode == ModuleUpdateMode.None)
            {
                ModuleUpdateMode = ModuleUpdateMode.OnlineDownloadAndAutoUpdate;
            }

            // 初期化タイプが0 = ドライブを使用しない場合はSystemFirstSignInReboot無効
            if (SystemFirstSignInReboot && Env.WorkspaceModeType == WorkspaceModeType.Multi)
            {
                // Multi workspace mode switches first sign-in reboot off and logs this as an
                // error.
                SystemFirstSignInReboot = false;
                Log.Write(LogLevels.Normal, LogTypes.Error, 0, "FirstSignInReboot is not available in that Multi Mode");
            }

            if (SystemBitLockerSyncDrive == null)
            {
                Log.Write(LogLevels.Debug, LogTypes.Information, 0, string.Format("BitLockerSyncDrive is null. VersionModule={0} DefaultBitLockerMode:{1}", VersionModules, Env.DefaultBitLockerMode));
                if (Env.DefaultBitLockerMode != null)
                {
                    SystemBitLockerSyncDrive = Env.DefaultBitLockerMode;
                }
                else if (VersionModules == new Version(1, 5, 3, 0))
                {
                    SystemBitLockerSyncDrive = BitLockerMode.UnlockSyncDrive;
                }
                else
                {
                    SystemBitLockerSyncDrive = BitLockerMode.Unconfigured;
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret, null);
            return ret;
        }


        /// <summary>
        /// Writes only when running as the system account. Null deletes the value, and a level
        /// equal to the current SystemLogLevel writes nothing, leaving any stored value as it is.
        /// The key is closed after the try block so it is released even when writing fails.
        /// </summary>
        private void SetterOverwriteLogLevel(LogLevels? level)
        {
            RegistryKey subkey = null;

            try
            {
                if (!Env.User.IsSystem)
                {
                    return;
                }

                subkey = Registry.LocalMachine.CreateSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive", true);
                if (subkey != null)
                {
                    if (level == null)
                    {
                        subkey.DeleteValue("LogLevel", false);
                    }
                    else if (level != SystemLogLevel)
                    {
                        subkey.SetValue("LogLevel", (int)level, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "SetterOverwriteLogLevel");
            }

            if (subkey != null)
            {
                subkey.Close();
            }
        }

        /// <summary>
        /// A missing value is read as -1, and any stored value below LogLevels.None counts as not
        /// set and yields null. A missing key or a read error also yields null.
        /// </summary>
        private LogLevels? GetterOverwriteLogLevel()
        {
            LogLevels? ret = null;
            RegistryKey subkey = null;

            try
            {
                subkey = Registry.LocalMachine.OpenSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive");
                if (subkey != null)
                {
                    ret = (LogLevels)subkey.GetValue("LogLevel", -1);

                    if (ret < LogLevels.None)
                    {
                        ret = null;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "GetterOverwriteLogLevel");
            }

            if (subkey != null)
            {
                subkey.Close();
            }

            return ret;
        }
    }
}
