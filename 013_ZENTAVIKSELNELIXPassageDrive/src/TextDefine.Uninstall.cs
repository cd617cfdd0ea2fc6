using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// The uninstaller's own texts; the rest of TextDefine is 001's (linked).
    /// </summary>
    public static partial class TextDefine
    {
        /// <summary>
        /// The folder the updater moves the old version to (install folder + ".old"), below
        /// Program Files. Written out, since initializers of another partial file run in no set
        /// order.
        /// </summary>
        static public string PassageDriveOldDirPath = "ZENTAVIK\\Flex Work Place\\PassageDrive.old";
        static public string ShellFoldersPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
    }
}
