/*
 * Declares kernel32 interop for MoveFileEx with its flag values, and for GetLastError. Utilities
 * uses MoveFileEx with DelayUntilReboot to remove a folder at the next restart.
 */
using System;
using System.Runtime.InteropServices;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class Win32Api
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(
            string _srcFileName,
            string _destFileName,
            MoveFileFlags _flags);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        [Flags]
        public enum MoveFileFlags
        {
            /// <summary>
            /// Leading-zero literals are decimal in C#, so these are 0, 1, 2, 4 and 8, the same
            /// bits as the hex entries below.
            /// </summary>
            None = 00000000,
            ReplaceExisting = 00000001,
            CopyAllowed = 00000002,
            DelayUntilReboot = 00000004,
            WriteThrough = 00000008,
            CreateHardlink = 0x00000010,
            FailIfNotTrackable = 0x00000020,
        }
    }
}
