/*
 * Exposes registry-backed Windows and OneDrive settings as static members and chooses the
 * storage-policy implementation for the current workspace type. The outer class's static
 * constructor chooses RemoteStoragePolicy once. The nested Explorer and System classes are
 * separate types, so using them does not run that constructor. Explorer works on per-user values
 * and skips writes under the system account. System works on machine-wide values, and only its
 * HideFastUserSwitching setter is limited to the system account. Registry exceptions are caught
 * rather than thrown, so failures show only in the log, or not at all where a catch is empty.
 */
using System;
using Microsoft.Win32;

//
// Created on 2012/06/05.
//

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Provide a function to set up the Windows Policy.
    /// </summary>
    public static class Policy
    {
        /// <summary>
        /// This is assigned only in the static constructor, so it stays fixed once the class has
        /// been initialized.
        /// </summary>
        public static IRemoteStoragePolicy RemoteStoragePolicy { get; private set; }
        
        /// <summary>
        /// Initialize object.
        /// </summary>
        static Policy()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, ".cctor");
            // The default label shares the OneDrive case, so any workspace type not listed here,
            // including an unrecognized one, gets OneDrivePolicy.
            switch (Env.WorkspaceType)
            {
                case WorkspaceType.OneDrive:
                default:
                    RemoteStoragePolicy = new OneDrivePolicy();
                    break;
                case WorkspaceType.Workfolder:
                    RemoteStoragePolicy = new WorkfolderPolicy();
                    break;
                case WorkspaceType.BoxDrive:
                    RemoteStoragePolicy = new BoxDrivePolicy();
                    break;
                case WorkspaceType.AlwaysOnetime:
                    RemoteStoragePolicy = new AlwaysOnetimePolicy();
                    break;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, ".cctor");
        }

        /// <summary>
        /// Windows Exlorer  
        /// </summary>
        public static class Explorer 
        {
            /// <summary>
            /// Windows Exlorer NoDrivers. 
            /// </summary>
            public static int? NoDrives
            {
                // Null means the value is absent, and assigning null deletes it.
                get
                {
                    return GetNoDrives();
                }
                set
                {
                    SetNoDrives(value);
                }
            }

            /// <summary>
            /// Windows Exlorer NoViewOnDrivers. 
            /// </summary>
            public static int? NoViewOnDrive
            {
                get
                {
                    return GetNoViewOnDrive();
                }
                set
                {
                    SetNoViewOnDrive(value);
                }
            }


            /// <summary>
            /// Retrieve key from Windows Exlorer NoDrivers. 
            /// </summary>
            /// <returns>value</returns>
            private static int? GetNoDrives()
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetNoDrives");
                int? result = null;

                try
                {
                    // The value is read from the current user's hive, so the result reflects
                    // whichever account the process runs as.
                    using (var key1 = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer"))
                    {
                        if (key1 != null)
                        {
                            // -1 is the missing-value default and becomes null below, so a stored
                            // -1 also reads as null.
                            result = (int)key1.GetValue("NoDrives", -1);
                            if (result == -1)
                            {
                                result = null;
                            }
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "GetNoDrives");
                } // end of trycatch
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, result == null ? null : result.ToString(), "GetNoDrives");
                return result;
            }

            /// <summary>
            /// Set Windows Exlorer NoDrivers. 
            /// </summary>
            private static void SetNoDrives(int? value)
            {
                // The value is logged in hex, e.g. 12 logs as "Drives:c", and null formats as
                // "Drives:".
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, string.Format("Drives:{0:x}",value), "SetNoDrives");
                // Writes are skipped under the system account, so only a process in a user's
                // context changes that user's Explorer policy.
                if (Env.User.IsSystem == true)
                {
                    return;
                }

                try
                {
                    // CreateSubKey makes the path when needed, so clearing a value can leave an
                    // empty key behind.
                    using (var key1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer"))
                    {
                        if (key1 != null)
                        {
                            if (value != null)
                            {
                                // Stored as REG_DWORD, a negative int keeps its bit pattern, e.g.
                                // -1 is written as 0xFFFFFFFF, which the getter then reads back as
                                // null.
                                key1.SetValue("NoDrives", value, RegistryValueKind.DWord);
                            }
                            else
                            {
                                // An absent value is tolerated, so clearing twice changes nothing.
                                key1.DeleteValue("NoDrives", false);
                            }
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetNoDrives");
                } // end of trycatch
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetNoDrives");
            }

            /// <summary>
            /// Retrieve key from Windows Exlorer NoViewOnDrives. 
            /// </summary>
            /// <returns>value</returns>
            private static int? GetNoViewOnDrive()
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetNoViewOnDrive");
                int? result = null;

                try
                {
                    using (var key1 = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer"))
                    {
                        if (key1 != null)
                        {
                            // The -1 sentinel is handled the same way as in GetNoDrives.
                            result = (int)key1.GetValue("NoViewOnDrive", -1);
                            if (result == -1)
                            {
                                result = null;
                            }
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "GetNoViewOnDrive");
                } // end of trycatch
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, result == null ? null : result.ToString(), "GetNoViewOnDrive");
                return result;
            }

            /// <summary>
            /// Set Windows Exlorer NoViewOnDrives. 
            /// </summary>
            private static void SetNoViewOnDrive(int? value)
            {
                // Hex logging and the system-account gate work the same way as in SetNoDrives.
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, string.Format("Drives:{0:x}", value), "SetNoViewOnDrive");
                if (Env.User.IsSystem == true)
                {
                    return;
                }

                try
                {
                    using (var key1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer"))
                    {
                        if (key1 != null)
                        {
                            if (value != null)
                            {
                                // Stored as REG_DWORD, while null deletes the value instead.
                                key1.SetValue("NoViewOnDrive", value, RegistryValueKind.DWord);
                            }
                            else
                            {
                                key1.DeleteValue("NoViewOnDrive", false);
                            }
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetNoViewOnDrive");
                } // end of trycatch
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetNoViewOnDrive");
            }

        } // end of class Policy.Explorer

        /// <summary>
        /// Windows System 
        /// </summary>
        public static class System
        {
            /// <summary>
            /// Windows System HideFastUserSwitching.
            /// </summary>
            /// <remarks>x64 32bitAce</remarks>
            public static int? HideFastUserSwitching
            {
                // Unlike the Explorer values, this is read from and written to HKEY_LOCAL_MACHINE.
                get
                {
                    return GetterHideFastUserSwitching();
                }
                set
                {
                    SetterHideFastUserSwitching(value);
                }
            }

            /// <summary>
            /// Windows 3DObjects Shell Folder.
            /// </summary>
            public static bool _3DObjectsShellFolderEnabled
            {
                // True when the namespace key exists; no value inside the key is inspected.
                get
                {
                    return Getter3DObjectsShellFolderEnabled();
                }
                set
                {
                    Setter3DObjectsShellFolderEnabled(value);
                }
            }

            public static void ProhibitOneDriveBackup()
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "ProhibitOneDriveBackup");

                // HKEY_LOCAL_MACHINE ///////////////////////////////////////////////////////
                try
                {
                    // Unlike the OneDrivePolicy setters, no system-account check is made, so a
                    // caller without write access to the machine hive only gets a logged
                    // exception.
                    using (var key1 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive"))
                    {
                        if (key1 != null)
                        {
                            // Both values are set to 1 together, and PermitOneDriveBackup removes
                            // the same pair.
                            key1.SetValue("KFMBlockOptIn", 1, RegistryValueKind.DWord);
                            key1.SetValue("KFMBlockOptOut", 1, RegistryValueKind.DWord);
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "ProhibitOneDriveBackup");
                } // end of trycatch
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "ProhibitOneDriveBackup");
            }

            public static void PermitOneDriveBackup()
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "PermitOneDriveBackup");

                // HKEY_LOCAL_MACHINE ///////////////////////////////////////////////////////
                try
                {
                    // CreateSubKey is used rather than OpenSubKey, so the policy key is created
                    // when absent even though only deletions follow.
                    using (var key1 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive"))
                    {
                        if (key1 != null)
                        {
                            // Missing values are tolerated, so calling this when nothing was
                            // prohibited changes no values.
                            key1.DeleteValue("KFMBlockOptIn", false);
                            key1.DeleteValue("KFMBlockOptOut", false);
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "PermitOneDriveBackup");
                } // end of trycatch
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "PermitOneDriveBackup");
            }

            public static void HideWindowsTerminal()
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "HideWindowsTerminal");

                // HKEY_LOCAL_MACHINE ///////////////////////////////////////////////////////
                try
                {
                    // The value is named by a fixed class id and its data is an empty string;
                    // ShowWindowsTerminal deletes that same name.
                    using (var key1 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked"))
                    {
                        if (key1 != null)
                        {
                            key1.SetValue("{9F156763-7844-4DC4-B2B1-901F640F5155}", "", RegistryValueKind.String);
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "HideWindowsTerminal");
                } // end of trycatch
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "HideWindowsTerminal");
            }

            public static void ShowWindowsTerminal()
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "ShowWindowsTerminal");

                // HKEY_LOCAL_MACHINE ///////////////////////////////////////////////////////
                try
                {
                    // The key is opened writable with OpenSubKey rather than created, so when the
                    // Blocked key is missing nothing is created and nothing is deleted.
                    using (var key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked",true))
                    {
                        if (key1 != null)
                        {
                            key1.DeleteValue("{9F156763-7844-4DC4-B2B1-901F640F5155}", false);
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "ShowWindowsTerminal");
                } // end of trycatch
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "ShowWindowsTerminal");
            }

            /// <summary>
            /// Retrieve key from Windows System HideFastUserSwitching.
            /// </summary>
            /// <returns>value</returns>
            /// <remarks>x64 32bitAce</remarks>
            private static int? GetterHideFastUserSwitching()
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetterHideFastUserSwitching");
                int? result = null;
                
                try
                {
                    // The machine hive is read without any account check; only the setter is
                    // gated.
                    using (var key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                    {
                        if (key1 != null)
                        {
                            // The -1 sentinel works as elsewhere, but this exit log leaves out the
                            // value, unlike the Explorer getters.
                            result = (int)key1.GetValue("HideFastUserSwitching", -1);
                            if (result == -1)
                            {
                                result = null;
                            }
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "GetterHideFastUserSwitching");
                }
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "GetterHideFastUserSwitching");
                return result;
            }

            /// <summary>
            /// Set Windows System HideFastUserSwitching.
            /// </summary>
            /// <remarks>x64 32bitAce</remarks>
            private static void SetterHideFastUserSwitching(int? value)
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetterHideFastUserSwitching");

                // Unlike the Explorer setters, this machine-wide setter runs only under the system
                // account.
                if (Env.User.IsSystem == false)
                {
                    return;
                }
                
                try
                {
                    using (var key1 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                    {
                        if (key1 != null)
                        {
                            if (value != null)
                            {
                                // Stored as REG_DWORD, while null deletes the value instead.
                                key1.SetValue("HideFastUserSwitching", value, RegistryValueKind.DWord);
                            }
                            else
                            {
                                key1.DeleteValue("HideFastUserSwitching", false);
                            }
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetterHideFastUserSwitching");
                } // end of trycatch
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetterHideFastUserSwitching");
            }

            /// <summary>
            /// Retrieve key from Windows 3DObjects Shell Folder.
            /// </summary>
            /// <returns>value</returns>
            private static bool Getter3DObjectsShellFolderEnabled()
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Getter3DObjectsShellFolderEnabled");
                // result starts as true, so an exception while opening also reports enabled; a
                // successful open decides by whether the key exists.
                bool result = true;

                try
                {
                    using (var key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\{0DB7E03F-FC29-4DC6-9020-FF41B59E513A}"))
                    {
                        if (key1 != null)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }
                    } // end of using key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "Getter3DObjectsShellFolderEnabled");
                } // end of trycacth
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0,null, "Getter3DObjectsShellFolderEnabled");
                return result;
            }

            /// <summary>
            /// Set Windows 3DObjects Shell Folder.
            /// </summary>
            private static void Setter3DObjectsShellFolderEnabled(bool value)
            {
                Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Setter3DObjectsShellFolderEnabled");

                try
                {
                    // The getter only checks that the key exists, so creating it and disposing it
                    // at once is the whole write.
                    if (value == true)
                    {
                        // set
                        using (var key2 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\{0DB7E03F-FC29-4DC6-9020-FF41B59E513A}"))
                        {
                        } // end of using key1
                        // global:: is needed because the enclosing class is itself named System.
                        // An IntPtr.Size of 8 means a 64-bit process, which also creates the copy
                        // under WOW6432Node for the 32-bit registry view.
                        if (global::System.IntPtr.Size == 8)
                        {
                            // x64
                            using (var key3 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\{0DB7E03F-FC29-4DC6-9020-FF41B59E513A}"))
                            {
                            } // end of using key2
                        } // end of if
                    }
                    else
                    {
                        // delete
                        Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\{0DB7E03F-FC29-4DC6-9020-FF41B59E513A}");
                        // The first DeleteSubKey passes no throwOnMissing flag, so if that key is
                        // already gone it throws to the outer catch and this second deletion is
                        // skipped. A missing WOW6432Node key is instead ignored by the empty catch
                        // here.
                        if (global::System.IntPtr.Size == 8)
                        {
                            // x64
                            try
                            {
                                Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\{0DB7E03F-FC29-4DC6-9020-FF41B59E513A}");
                            }
                            catch
                            {

                            } // end of trycatch
                        } // end of if
                    } // end of if
                }
                catch (Exception e)
                {
                    // Any failure, such as access denied on the machine hive, is logged here and
                    // not rethrown.
                    Log.WriteException(e.HResult, e, "Setter3DObjectsShellFolderEnabled");
                } // end of trycatch
                Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "Setter3DObjectsShellFolderEnabled");
            }

        } // end of class Policy.System

    } // end of class Policy

} // end of namespace PassageDrive
