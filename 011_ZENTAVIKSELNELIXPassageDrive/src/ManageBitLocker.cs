/*
 * Turns off BitLocker protection for one drive through the WMI class Win32_EncryptableVolume in
 * the volume-encryption namespace, and reports the outcome as a bool while logging the start, each
 * failure and the exit.
 */
using System;
using System.Management;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// BitLocker の操作(WMI Win32_EncryptableVolume)
    /// </summary>
    public static class ManageBitLocker
    {
        private const string WMI_SCOPE = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

        /// <summary>
        /// ドライブの BitLocker 保護(キーの保護機能)を無効にする。
        /// BitLocker のボリュームでない時は無効にするものがないので成功とする。
        /// </summary>
        /// <param name="driveLetter">ドライブレター(例 "R:")</param>
        /// <returns>true:成功 false:失敗</returns>
        public static bool DisableDrive(string driveLetter)
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, driveLetter, "DisableDrive");
            bool ret = true;
            try
            {
                // Only the first character of the trimmed input is kept, so "r", "R:" and "r:\"
                // all become "R:". A null or blank string throws here and is caught below as a
                // failure.
                string drive = driveLetter.Trim().Substring(0, 1).ToUpper() + ":";
                // When no encryptable volume has that letter, the loop runs zero times and ret
                // stays true.
                using (var searcher = new ManagementObjectSearcher(WMI_SCOPE, "SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter = '" + drive + "'"))
                {
                    foreach (ManagementObject volume in searcher.Get())
                    {
                        using (volume)
                        {
                            var result = volume.InvokeMethod("DisableKeyProtectors", null, null);
                            // DisableKeyProtectors returns 0 on success. Any other value is logged
                            // and turns the result false, but later matched volumes are still
                            // processed.
                            uint returnValue = Convert.ToUInt32(result["ReturnValue"]);
                            if (returnValue != 0)
                            {
                                Log.Write(LogLevels.Debug, LogTypes.Error, (int)returnValue, "DisableKeyProtectors failed. [" + drive + "]", "DisableDrive");
                                ret = false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "DisableDrive");
                ret = false;
            }
            // The logged exit value is 0 for success and 1 for failure.
            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret ? 0 : 1, null, "DisableDrive");
            return ret;
        }
    }
}
