using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static partial class Win32API
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, uint ucchMax);
    }
}
