using System;
using System.IO;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// 設定ファイル(settings.ini)更新
    /// </summary>
    public partial class SettingUpdate : ISettingUpdate
    {
        /// <summary>
        /// 更新対象の設定ファイルかどうかを確認する
        /// Version: the file is for the installed modules version and its settings version is newer
        /// than the installed one. RecordTime: the file was written after the installed settings.ini.
        /// Group: the file names the group this PC belongs to. A file that is not a target gives
        /// Settings_NotUpdateTarget (Settings_GroupFileInvalid for another group).
        /// </summary>
        /// <param name="settingsFilePath">更新する設定ファイル(平文)</param>
        /// <param name="check">確認する項目</param>
        /// <returns>Success: 更新対象</returns>
        public PsgdErr CheckUpdateTarget(string settingsFilePath, CheckTargetFlag check)
        {
            PsgdErr ret = PsgdErr.Success;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, $"{settingsFilePath}, {check}", "CheckUpdateTarget");

            try
            {
                if (string.IsNullOrEmpty(settingsFilePath) || !File.Exists(settingsFilePath))
                {
                    ret = PsgdErr.Settings_FileNotFound;
                }

                if (ret == PsgdErr.Success && check.HasFlag(CheckTargetFlag.Version))
                {
                    Version modulesVersion = null;
                    Version settingsVersion = null;
                    ret = SettingsIniFile.GetVersions(settingsFilePath, ref modulesVersion, ref settingsVersion);
                    if (ret == PsgdErr.Success
                        && (modulesVersion != Settings.VersionModules || settingsVersion <= Settings.VersionSettings))
                    {
                        Log.Write(LogLevels.Info, LogTypes.Information, 0, $"Modules={modulesVersion}({Settings.VersionModules}) Settings={settingsVersion}({Settings.VersionSettings})", "CheckUpdateTarget");
                        ret = PsgdErr.Settings_NotUpdateTarget;
                    }
                }

                if (ret == PsgdErr.Success && check.HasFlag(CheckTargetFlag.CheckRecordTime))
                {
                    DateTime newTime = File.GetLastWriteTime(settingsFilePath);
                    DateTime installedTime = File.GetLastWriteTime(Env.InstalledSettingsFilePath);
                    if (File.Exists(Env.InstalledSettingsFilePath) && newTime <= installedTime)
                    {
                        Log.Write(LogLevels.Info, LogTypes.Information, 0, $"RecordTime={newTime}({installedTime})", "CheckUpdateTarget");
                        ret = PsgdErr.Settings_NotUpdateTarget;
                    }
                }

                if (ret == PsgdErr.Success && check.HasFlag(CheckTargetFlag.Group))
                {
                    SettingsIniFile settingsIniFile = new SettingsIniFile(settingsFilePath);
                    ret = settingsIniFile.InitStatus;
                    if (ret == PsgdErr.Success
                        && string.Compare(settingsIniFile.OptionGroupName ?? "", Settings.WindowsFileServer.GroupName ?? "", true) != 0)
                    {
                        Log.Write(LogLevels.Info, LogTypes.Information, 0, $"GroupName={settingsIniFile.OptionGroupName}({Settings.WindowsFileServer.GroupName})", "CheckUpdateTarget");
                        ret = PsgdErr.Settings_GroupFileInvalid;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "CheckUpdateTarget");
                ret = PsgdErr.Settings_CheckUpdateFailed;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret, null, "CheckUpdateTarget");
            return ret;
        }
    }
}
