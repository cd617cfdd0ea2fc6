/*
 * Declares the kernel32 MoveFileEx P/Invoke and its [Flags] enum, whose values can be combined
 * with a bitwise OR. Utilities passes DelayUntilReboot with a null destination to schedule a
 * delete at the next restart.
 */
using System;
using System.Runtime.InteropServices;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class Win32Api
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool MoveFileEx(string _srcFileName, string _destFileName, MoveFileFlags _flags);

        [Flags]
        public enum MoveFileFlags
        {
            None = 0,
            ReplaceExisting = 1,
            CopyAllowed = 2,
            DelayUntilReboot = 4,
            WriteThrough = 8,
            CreateHardlink = 16,
            FailIfNotTrackable = 32,
        }
    }

}
