/*
 * Holds the product's version strings, display names and the error-message tables for install,
 * uninstall and update, all as mutable public static fields of the partial TextDefine class. Each
 * table is a string[,] with a single row, so a message is read as Table[0, i] and the number of
 * messages is GetLength(1).
 */
using System;
using System.Linq;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static partial class TextDefine
    {
        /// <summary>
        /// Four-part dotted form that System.Version.Parse accepts; ProductVersion below takes this
        /// value once, at type initialization, so reassigning ModuleVersion later does not change
        /// ProductVersion.
        /// </summary>
        static public string ModuleVersion = "1.5.3.2";

        static public string id = "500";

        static public string familyName = "Flex Work Place";

        static public string shortName = "Passage Drive";

        /// <summary>
        /// Computed once when the type initializes, joining the two names with one space.
        /// familyName and shortName sit above it in this same file, so static initializer order
        /// guarantees both are already set; reassigning either later leaves fullName unchanged.
        /// </summary>
        static public string fullName = familyName + " " + shortName;

        static public string ProductVersion = ModuleVersion;

        /// <summary>
        /// Display text with a word prefix and only three parts, so unlike ModuleVersion it cannot
        /// be passed straight to Version.Parse.
        /// </summary>
        static public string UIVersion = "Version 1.5.3";

        /// <summary>
        /// One row of 13 messages: InstallErrorMessages[0, 0] is the driveLetter check, [0, 12] the
        /// last one, and GetLength(1) returns 13.
        /// </summary>
        static public string[,] InstallErrorMessages = { {
        "Confirm parameter driveLetter failed",
        "Parameters installation invalid",
        "Write installation start information failed" ,
        "Creat temporary directory failed" ,
        "Expand media image failed"  ,
        "Deploy directory failed"  ,
        "Deploy registry failed"  ,
        "Registration service failed"  ,
        "Install SELNELIXFramework failed" ,
        "Register automatic sign-in failed" ,
        "Register for programs and features failed"   ,
        "Deployment of user data migration tool failed"  ,
        "Writing installation completion information failed"  }  };

        /// <summary>
        /// One row of 12 messages, so valid indexes run from [0, 0] to [0, 11]; reading [0, 12]
        /// throws IndexOutOfRangeException.
        /// </summary>
        static public string[,] UninstallErrorMessages = { {
            "Uninstall Sync drive failed",
            "Unregistration driver failed",
            "Uninstall SELNELIXFramework failed",
            "Delete media image failed"   ,
            "Delete temporary directory failed"  ,
            "Delete automatic sign-in settings failed"  ,
            "Unregistration service failed"  ,
            "Undeploy registry failed"  ,
            "Undeploy Install info directory"   ,
            "Remove from programs and features failed"   ,
            "Undeploy user data migration tool failed" ,
            "Remove Passage Drive user info failed" }  };

        /// <summary>
        /// One row of 18 messages: GetLength(0) is 1 and GetLength(1) is 18.
        /// </summary>
        static public string[,] UpdateErrorMessages = { {
            "Init PassageDrive update failed",
            "Confirm parameter driveLetter failed"  ,
            "Create backup directory failed"  ,
            "Create temp directory failed" ,
            "Expand media image failed"  ,
            "Move old version files failed"  ,
            "Restore old version files failed"  ,
            "Deploy new version files failed" ,
            "Delete new version files failed"  ,
            "Restore old ver files failed"  ,
            "Stop driver registry failed"  ,
            "Deactivate Sync drive failed"  ,
            "Install SELNELIXFramework failed"  ,
            "Update SELNELIXFramework failed"  ,
            "Deploy registry failed"  ,
            "Setting new version Infomation failed"   ,
            "Update new script failed" ,
            "Uninstall VDisk failed"  }  };

    }
}
