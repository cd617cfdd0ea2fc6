/*
 * Holds one lazily loaded MountSettingData for the temporary drive and exposes its fields as
 * static properties. The first read of any property goes through Setting, which calls Load under
 * FWPFUtil.Lockfwpfctrl. Load asks fwpfsvc for the mount settings; if that fails or returns null,
 * it builds a fallback from Env and the HKLM Setup key. Setters change only the cached object, and
 * nothing reaches fwpfsvc until UpdateVDiskSetting sends the whole object. DeleteVDiskSetting
 * removes the stored default and marks the cached object Local.
 */
using System;
using Microsoft.Win32;
using SELNELIXFramework.InterProcess;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// 一時ドライブ(RAMディスク/仮想ディスク)の情報。psgdsvc がアクティベート時に設定する。
    /// 値は fwpfsvc のマウント設定(IVDriveCtrl)から最初の利用時に読み込み、UpdateVDiskSetting で fwpfsvc に記録する。
    /// fwpfsvc に接続できない時はインストール情報(HKLM)の値を使う。
    /// </summary>
    public static partial class EphemeralDrive
    {
        /// <summary>
        /// Cache filled by Setting, where null means not yet loaded. The null check and the
        /// assignment both happen under Lockfwpfctrl.
        /// </summary>
        private static MountSettingData mountSetting = null;

        /// <summary>
        /// ドライブレター(例 "R:")
        /// </summary>
        public static string DriveLetter
        {
            get { return Setting.DriveLetter; }
            // The value is stored normalized, so setting "r" or " d: " stores "R:" or "D:".
            set { Setting.DriveLetter = NormalizeDriveLetter(value); }
        }

        /// <summary>
        /// ディスクの種類(Local はマウント設定なし)
        /// </summary>
        public static WorkspaceLocationType DiskType
        {
            // Casts the stored int, so an int with no matching enum member comes back unchanged as
            // that number.
            get { return (WorkspaceLocationType)Setting.DiskType; }
            set { Setting.DiskType = (int)value; }
        }

        /// <summary>
        /// ディスクのサイズ(MB)
        /// </summary>
        public static int DiskSize
        {
            get { return Setting.DiskSize; }
            set { Setting.DiskSize = value; }
        }

        public static VolatileType VolatileType
        {
            get { return (VolatileType)Setting.VolatileType; }
            set { Setting.VolatileType = (int)value; }
        }

        public static MountStartType MountStartType
        {
            get { return Setting.MountStartType; }
            set { Setting.MountStartType = value; }
        }

        /// <summary>
        /// 現在の値を fwpfsvc の既定のマウント設定に記録する
        /// </summary>
        public static void UpdateVDiskSetting()
        {
            // Reading Setting here may already trigger Load, before the lock below is taken.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, Setting.ToString(), "UpdateVDiskSetting");
            // The Setting access inside this block takes the same lock again. This is allowed
            // because C# monitor locks are reentrant on the thread that holds them.
            lock (FWPFUtil.Lockfwpfctrl)
            {
                FWPFControl fwpfc = FWPFUtil.GetConnectionInstance();
                try
                {
                    // Sends the whole cached object, so every property changed since loading is
                    // written in one call.
                    fwpfc.GetVDriveCtrl().UpdateDefaultMountSettings(Setting);
                }
                finally
                {
                    // Runs even if the update throws; the exception still propagates to the
                    // caller.
                    fwpfc.Close();
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "UpdateVDiskSetting");
        }

        /// <summary>
        /// fwpfsvc の既定のマウント設定を削除する(以後 DiskType は Local)
        /// </summary>
        public static void DeleteVDiskSetting()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "DeleteVDiskSetting");
            lock (FWPFUtil.Lockfwpfctrl)
            {
                FWPFControl fwpfc = FWPFUtil.GetConnectionInstance();
                try
                {
                    fwpfc.GetVDriveCtrl().DeleteDefaultMountSettings();
                    // Reached only if the delete call did not throw, so a failed delete leaves the
                    // cached DiskType as it was.
                    Setting.DiskType = (int)WorkspaceLocationType.Local;
                }
                finally
                {
                    fwpfc.Close();
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "DeleteVDiskSetting");
        }

        /// <summary>
        /// マウント設定(最初の利用時に読み込む。fwpfsvc の操作と同じロックを使う)
        /// </summary>
        private static MountSettingData Setting
        {
            get
            {
                lock (FWPFUtil.Lockfwpfctrl)
                {
                    // Checked under the lock so that two threads cannot both run Load and replace
                    // each other's object.
                    if (mountSetting == null)
                    {
                        mountSetting = Load();
                    }
                    return mountSetting;
                }
            }
        }

        private static MountSettingData Load()
        {
            MountSettingData data = null;
            try
            {
                // Connection or query failures are logged and lead to the fallback below instead
                // of propagating.
                FWPFControl fwpfc = FWPFUtil.GetConnectionInstance();
                try
                {
                    data = fwpfc.GetVDriveCtrl().GetMountSettings();
                }
                finally
                {
                    fwpfc.Close();
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "EphemeralDrive.Load");
                data = null;
            }

            // A null result is handled the same way as a failure.
            if (data == null)
            {
                // The fallback takes the disk and volatility type from Env and always uses CUSTOM
                // start. DriveLetter stays null and DiskSize stays 0 unless the Setup key supplies
                // them.
                data = new MountSettingData()
                {
                    DiskType = (int)Env.WorkspaceLocation,
                    VolatileType = Env.IsVolatile ? (int)VolatileType.Volatile : (int)VolatileType.NonVolatile,
                    MountStartType = MountStartType.CUSTOM,
                };
                try
                {
                    // A missing key leaves those defaults in place. Errors here are logged and
                    // ignored, so Load always returns an object.
                    using (var key = Registry.LocalMachine.OpenSubKey(Env.REG_SOFTWARE + @"\Setup"))
                    {
                        if (key != null)
                        {
                            data.DriveLetter = key.GetValue("RAMDiskDriveLetter", null)?.ToString();
                            // With no value present the default 0 is converted, giving a size of
                            // 0.
                            data.DiskSize = Convert.ToInt32(key.GetValue("RAMDiskSize", 0));
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "EphemeralDrive.Load");
                }
            }
            // Applies to both sources, so "e" read from the registry becomes "E:".
            data.DriveLetter = NormalizeDriveLetter(data.DriveLetter);
            Log.Write(LogLevels.Debug, LogTypes.Information, 0, data.ToString(), "EphemeralDrive.Load");
            return data;
        }

        /// <summary>
        /// 一時ドライブの空き容量と全容量[byte] (Item1: free, Item2: total)
        /// </summary>
        public static Tuple<ulong, ulong> GetDriveProperties()
        {
            // The DriveInfo constructor rejects a null DriveLetter by throwing, so the setting
            // must hold a drive letter before this is called.
            var drive = new System.IO.DriveInfo(DriveLetter);
            // The long values are cast to ulong. AvailableFreeSpace is the space available to the
            // current user, which can be less than the total free space.
            return Tuple.Create((ulong)drive.AvailableFreeSpace, (ulong)drive.TotalSize);
        }

        /// <summary>
        /// "R" / "r:" を "R:" にする(文字で始まらない値はそのまま)
        /// </summary>
        private static string NormalizeDriveLetter(string driveLetter)
        {
            // Only the first character is kept. For example, " r:\temp" trims to "r:\temp" and
            // returns "R:"; "1:" and "" come back unchanged, and null stays null.
            string letter = driveLetter?.Trim();
            if (!string.IsNullOrEmpty(letter) && char.IsLetter(letter[0]))
            {
                return char.ToUpper(letter[0]) + ":";
            }
            return letter;
        }
    }
}
