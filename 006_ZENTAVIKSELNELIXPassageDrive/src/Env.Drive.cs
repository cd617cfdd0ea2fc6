/*
 * Builds drive masks and a list of drive-to-device pairs from the logical drives Windows reports.
 * GetDriveLetters supplies upper-case letters from Environment.GetLogicalDrives. Each letter is
 * turned into a DriveBits flag through ConvertDriveCharToNumber. The mask for Explorer is the full
 * mask with the ephemeral drive's bit cleared.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static partial class Env
    {
        /// <summary>
        /// ドライブ情報(保護するドライブ、ドライブとデバイスの対応)
        /// </summary>
        public static partial class Drive
        {
            /// <summary>
            /// 保護するドライブ: このコンピュータの論理ドライブすべて(一時ドライブを含む)
            /// </summary>
            public static DriveBits GetProtectDrives()
            {
                DriveBits drives = DriveBits.None;
                // Each letter's bit is ORed in, so the mask has one bit set per drive; with no
                // drives listed it stays None (0).
                foreach (char letter in GetDriveLetters())
                {
                    drives |= ConvertDriveCharToNumber(letter);
                }
                // The {0:x} format logs the mask in lower-case hex without leading zeros, so a
                // mask of 0x0000000C is logged as "c".
                Log.Write(LogLevels.Debug, LogTypes.Information, 0, string.Format("ProtectDrives:{0:x}", (uint)drives), "GetProtectDrives");
                return drives;
            }

            /// <summary>
            /// エクスプローラーでのアクセスを禁止するドライブ(NoViewOnDrive): 保護ドライブから一時ドライブを除いたもの
            /// </summary>
            public static DriveBits GetProtectDrives_NoViewOnDrive()
            {
                DriveBits drives = GetProtectDrives();
                // The bit is cleared only when a RAM or virtual disk is in use and it has a
                // letter; only the first character of DriveLetter is used.
                if (IsUsingEphemeralDrive && !string.IsNullOrEmpty(EphemeralDrive.DriveLetter))
                {
                    drives &= ~ConvertDriveCharToNumber(EphemeralDrive.DriveLetter[0]);
                }
                return drives;
            }

            /// <summary>
            /// 論理ドライブとその NT デバイス名(QueryDosDevice)。DeviceId はデバイス名 + "\"。
            /// </summary>
            public static List<DriveDevice> GetDriveDevices()
            {
                List<DriveDevice> devices = new List<DriveDevice>();
                foreach (char letter in GetDriveLetters())
                {
                    StringBuilder target = new StringBuilder(1024);
                    string device = null;
                    try
                    {
                        // QueryDosDevice returns the number of characters stored, or 0 on failure;
                        // on 0 or an exception, device stays null.
                        if (Win32API.QueryDosDevice(letter + ":", target, (uint)target.Capacity) != 0)
                        {
                            device = target.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "GetDriveDevices");
                    }
                    // The drive is added even when the device lookup failed; DeviceId is set only
                    // for a non-empty device name.
                    DriveDevice driveDevice = new DriveDevice(ConvertDriveCharToNumber(letter), device);
                    if (!string.IsNullOrEmpty(device))
                    {
                        driveDevice.DeviceId = device + @"\";
                    }
                    devices.Add(driveDevice);
                }
                return devices;
            }

            /// <summary>
            /// ドライブ文字をビットに変換する('E' → DriveBits.E)
            /// </summary>
            public static DriveBits ConvertDriveCharToNumber(char driveLetter)
            {
                return Utility.ConvertCharToDriveBits(driveLetter);
            }

            /// <summary>
            /// "X:\" 形式の論理ドライブの文字
            /// </summary>
            private static List<char> GetDriveLetters()
            {
                List<char> letters = new List<char>();
                try
                {
                    foreach (string drive in Environment.GetLogicalDrives())
                    {
                        // Only entries shaped like "X:..." are kept, so a GetLogicalDrives entry
                        // such as "C:\" yields 'C'.
                        if (drive.Length >= 2 && drive[1] == ':' && char.IsLetter(drive[0]))
                        {
                            letters.Add(char.ToUpper(drive[0]));
                        }
                    }
                }
                catch (Exception e)
                {
                    // On an exception the letters collected so far are returned; if
                    // GetLogicalDrives itself throws, the list is empty.
                    Log.WriteException(e.HResult, e, "GetDriveLetters");
                }
                return letters;
            }
        }
    }
}
