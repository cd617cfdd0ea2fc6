/*
 * Reads and writes OneDrive group-policy registry values, and uses the tenant lists and the
 * account's Files On Demand flag to accept or refuse a sync account. Each public property passes
 * straight through to a Get/Set pair, so every read goes to the registry and every write lands
 * there at once; the object caches nothing. Machine-wide values under HKEY_LOCAL_MACHINE are
 * written only by the system account, while DisablePersonalSync under HKEY_CURRENT_USER is written
 * only when not running as it. SetPolicy and SetProtect copy Settings into the registry,
 * ResetPolicy and Unprotect clear it, and CheckAccountValid reads the lists back.
 */
using System;
using System.Collections.Generic;
using System.Management;
using ZENTAVIK.SELNELIX;
using Microsoft.Win32;
//
// Created on 6/7/2018.
//

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// The class has no fields, so all of its state lives in the registry, and separate instances
    /// see the same values.
    /// </summary>
    public class OneDrivePolicy : IRemoteStoragePolicy
    {
        /// <summary>
        /// Null means the DWORD is absent from the policy key, and assigning null deletes it.
        /// </summary>
        public int? FilesOnDemandEnabled
        {
            get
            {
                return this.GetFilesOnDemandEnabled();
            }
            set
            {
                this.SetFilesOnDemandEnabled(value);
            }
        }

        /// <summary>
        /// Each get builds a new list from the registry, so editing the returned list writes
        /// nothing back; assign a list to store it.
        /// </summary>
        public List<String> AllowTenantList
        {
            get
            {
                return this.GetAllowTenantList();
            }
            set
            {
                this.SetAllowTenantList(value);
            }
        }

        public List<String> BlockTenantList
        {
            get
            {
                return this.GetBlockTenantList();
            }
            set
            {
                this.SetBlockTenantList(value);
            }
        }

        /// <summary>
        /// Unlike the other three properties, this one lives in the current user's hive, so it
        /// follows the account the process runs as.
        /// </summary>
        public int? DisablePersonalSync
        {
            get
            {
                return this.GetDisablePersonalSync();
            }
            set
            {
                this.SetDisablePersonalSync(value);
            }
        }

        public int? GetFilesOnDemandEnabled()
        {
            int? result = null;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetFilesOnDemandEnabled");
            try
            {
                /// HKEY_LOCAL_MACHINE ///////////////////////////////////////////////////////
                using (var key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive"))
                {
                    // A missing policy key leaves result null instead of throwing.
                    if (key1 != null)
                    {
                        // -1 is the default returned when the value is missing, and the check
                        // below turns it into null, so a stored -1 also reads as null. A value
                        // stored with a non-integer kind makes the cast throw; the catch logs it
                        // and result stays null.
                        result = (int)key1.GetValue("FilesOnDemandEnabled", -1);
                        if (result == -1)
                        {
                            result = null;
                        }
                    }
                } // end of using key1
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a caller cannot tell a failed read from an
                // absent value.
                Log.WriteException(e.HResult, e, "GetFilesOnDemandEnabled");
            } // end of trycatch
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0,   result != null ? result.ToString() : null, "GetFilesOnDemandEnabled");
            return result;
        }

        public void SetFilesOnDemandEnabled(int? value)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetFilesOnDemandEnabled");

            // Machine-wide policy is written only by the system account; any other caller returns
            // before touching the registry and before the exit log.
            if (Env.User.IsSystem == false)
            {
                return;
            }

            try
            {
                //HKEY_LOCAL_MACHINE ////////////////////////////////////////////////////////
                using (var key1 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive"))
                {
                    // CreateSubKey creates the whole path when it is missing, so the key exists
                    // afterwards even when value is null and only a deletion follows.
                    if (key1 != null)
                    {
                        if (value != null)
                        {
                            // The boxed int is stored as REG_DWORD, e.g. 1 becomes DWORD 0x1.
                            key1.SetValue("FilesOnDemandEnabled", value, RegistryValueKind.DWord);
                        }
                        else
                        {
                            // Passing false for throwOnMissingValue makes deleting an absent value
                            // a no-op.
                            key1.DeleteValue("FilesOnDemandEnabled",false);
                        }
                    }
                } // end of using key1
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "SetFilesOnDemandEnabled");
            } // end of trycatch
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetFilesOnDemandEnabled");
        }

        public List<String> GetAllowTenantList()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetAllowTenantList");
            List<string> result = null;
            try
            {
                /// HKEY_LOCAL_MACHINE ///////////////////////////////////////////////////////
                using (var key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive\AllowTenantList"))
                {
                    if (key1 != null)
                    {
                        // Every value under the key is read whatever its name; only each value's
                        // data counts as a tenant id.
                        var names = key1.GetValueNames();
                        // With no values the method returns null, the same as when the key is
                        // missing. An empty list comes back only when values exist but none holds
                        // a string.
                        if (names != null && names.Length > 0)
                        {
                            result = new List<string>();
                            foreach (var name in names)
                            {
                                // A value that is not a string fails the cast and is skipped
                                // without logging, so one odd entry does not lose the rest.
                                try
                                {
                                    string tenantId = (string)key1.GetValue(name, null);
                                    if (tenantId != null)
                                    {
                                        result.Add(tenantId);
                                        Log.Write(LogLevels.Debug, LogTypes.Information, 0, tenantId, "GetAllowTenantList");
                                    }
                                } catch
                                {
                                } // end of trycatch
                            }
                        } // end of forech
                    } // end of key1 != null
                } // end of using key1
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "GetAllowTenantList");
            } // end of trycatch
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "GetAllowTenantList");
            return result;
        }

        public void SetAllowTenantList(List<String> values)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetAllowTenantList");
            // This is the same system-account gate as in SetFilesOnDemandEnabled.
            if (Env.User.IsSystem == false)
            {
                return;
            }

            // Null or empty means the allow list is off, so the whole AllowTenantList subkey is
            // removed; false keeps a missing subkey from throwing.
            if (values == null || values.Count <= 0)
            {
                try
                {
                    Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive\AllowTenantList", false);
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetAllowTenantList");
                } // end of trycatch
            }
            else
            {
                try
                {
                    using (var key1 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive\AllowTenantList"))
                    {
                        if (key1 != null)
                        {
                            foreach (string tenantId in values)
                            {
                                try
                                {
                                    // Name and data are both the tenant id, so a repeated id
                                    // overwrites the same value instead of adding a second one,
                                    // e.g. ["a","a"] leaves a single value named a.
                                    key1.SetValue(tenantId, tenantId, RegistryValueKind.String);
                                    Log.Write(LogLevels.Debug, LogTypes.Information, 0, tenantId, "SetAllowTenantList");
                                }
                                catch (Exception e)
                                {
                                    // An entry that cannot be written, such as a null id, is
                                    // logged and the loop moves on to the next id.
                                    Log.WriteException(e.HResult, e, "SetAllowTenantList");
                                } // end of trycatch
                            } // end of for eacj
                        } // end of check null
                    } // end of usin key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetAllowTenantList");
                } // end of trycatch
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetAllowTenantList");
        }

        public List<string> GetBlockTenantList()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetBlockTenantList");
            List<string> result = null;
            try
            {
                /// HKEY_LOCAL_MACHINE ///////////////////////////////////////////////////////
                using (var key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive\BlockTenantList"))
                {
                    if (key1 != null)
                    {
                        var names = key1.GetValueNames();
                        if (names != null && names.Length > 0)
                        {
                            result = new List<string>();
                            foreach (var name in names)
                            {
                                try
                                {
                                    string tenantId = (string)key1.GetValue(name, null);
                                    if (tenantId != null)
                                    {
                                        result.Add(tenantId);
                                        Log.Write(LogLevels.Debug, LogTypes.Information, 0, tenantId, "GetBlockTenantList");
                                    }
                                } catch (Exception e)
                                {
                                    Log.WriteException(e.HResult, e, "GetBlockTenantList");
                                } // end of trycatch
                            }
                        } // end of forech
                    } // end of key1 != null
                } // end of using key1
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "GetBlockTenantList");
            } // end of trycatch
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "GetBlockTenantList");
            return result;
        }

        public void SetBlockTenantList(List<String> values)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetBlockTenantList");
            if (Env.User.IsSystem == false)
            {
                return;
            }

            // This mirrors SetAllowTenantList: null or empty removes the BlockTenantList subkey
            // instead of writing anything.
            if (values == null || values.Count <= 0)
            {
                try
                {
                    Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive\BlockTenantList", false);
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetBlockTenantList");
                } // end ot trycatch
            }
            else
            {
                try
                {
                    using (var key1 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive\BlockTenantList"))
                    {
                        if (key1 != null)
                        {
                            foreach (string tenantId in values)
                            {
                                try
                                {
                                    // Each id is written as both name and data; this loop logs
                                    // failures but not successful writes.
                                    key1.SetValue(tenantId, tenantId, RegistryValueKind.String);
                                }
                                catch (Exception e)
                                {
                                    Log.WriteException(e.HResult, e, "SetBlockTenantList");
                                } // end of trycatch
                            } // end of for eacj
                        } // end of check null
                    } // end of usin key1
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetBlockTenantList");
                } // end of trycatch
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetBlockTenantList");
        }

        public int? GetDisablePersonalSync()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetDisablePersonalSync");
            int? result = null;
            try
            {
                /// HKEY_CURRENT_USER ///////////////////////////////////////////////////////
                using (var key1 = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive"))
                {
                    if (key1 != null)
                    {
                        // The -1 sentinel works as in GetFilesOnDemandEnabled, but the value is
                        // read from the current user's hive.
                        result = (int)key1.GetValue("DisablePersonalSync", -1);
                        if (result == -1)
                        {
                            result = null;
                        }
                    }
                } // end of using key1
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "GetDisablePersonalSync");
            } // end of trycatch
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "GetDisablePersonalSync");
            return result;
        }

        public void SetDisablePersonalSync(int? value)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetDisablePersonalSync");


            // The gate is the reverse of the machine setters: the system account returns early, so
            // only a process in a user's context writes this value into that user's own hive.
            if (Env.User.IsSystem == true)
            {
                return;
            }

            try
            {
                //HKEY_CURRENT_USER ////////////////////////////////////////////////////////
                using (var key1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Policies\Microsoft\OneDrive"))
                {
                    if (key1 != null)
                    {
                        if (value != null)
                        {
                            key1.SetValue("DisablePersonalSync", value, RegistryValueKind.DWord);
                        }
                        else
                        {
                            key1.DeleteValue("DisablePersonalSync", false);
                        }
                    }
                } // end of using key1
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "SetDisablePersonalSync");
            } // end of trycatch
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetDisablePersonalSync");
        }

        public int SetPolicy()
        {
            int result = 0;

            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetPolicy");

            // The nullable bool setting maps to the DWORD: null deletes the value, false writes 0
            // and true writes 1.
            if (Settings.OneDrivePolicyFilesOnDemandEnabled == null)
            {
                FilesOnDemandEnabled = null;
            }
            else if (Settings.OneDrivePolicyFilesOnDemandEnabled == false)
            {
                FilesOnDemandEnabled = 0;
            }
            else
            {
                FilesOnDemandEnabled = 1;
            }

            // A disabled list deletes the subkey. An enabled list writes the Settings list, and a
            // null or empty Settings list still deletes the subkey through SetAllowTenantList.
            if (Settings.OneDrivePolicyAllowTenantListEnabled == true)
            {
                AllowTenantList = Settings.OneDriveAllowTenantList;
            }
            else
            {
                AllowTenantList = null;
            }

            if (Settings.OneDrivePolicyBlockTenantListEnabled == true)
            {
                BlockTenantList = Settings.OneDriveBlockTenantList;
            }
            else
            {
                BlockTenantList = null;
            }

            // result is never changed, so this always returns 0; DisablePersonalSync is left to
            // SetProtect.
            Log.Write(LogLevels.Debug, LogTypes.Exit, result, null, "SetPolicy");
            return result;
        }

        public int ResetPolicy()
        {
            int result = 0;

            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "ResetPolicy");

            // Each assignment passes through its setter's account gate. Under the system account
            // the three machine values are cleared and DisablePersonalSync is skipped; under a
            // user account only DisablePersonalSync is cleared.
            FilesOnDemandEnabled = null;
            DisablePersonalSync = null;
            AllowTenantList = null;
            BlockTenantList = null;

            Log.Write(LogLevels.Debug, LogTypes.Exit, result, null, "ResetPolicy");
            return result;
        }

        public PsgdErr CheckAccountValid(IRemoteStorageAccount account)
        {
            PsgdErr err = PsgdErr.Success_Start;
            bool result = false;

            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "CheckAccountValid");
            try
            {
                // Each property access in this method rereads the registry. Both lists absent,
                // which includes subkeys with no values, accepts any tenant.
                if (this.AllowTenantList == null && this.BlockTenantList == null)
                {
                    result = true;
                }
                else if (this.AllowTenantList != null && this.BlockTenantList != null)
                {
                    // When both lists exist only the allow list is checked, e.g. allow [A] and
                    // block [A] still accept tenant A.
                    if (this.AllowTenantList.Count > 0)
                    {
                        foreach (var tenantId in this.AllowTenantList)
                        {
                            // Ids compare case-insensitively, so "ABC" matches "abc"; a null
                            // ConfiguredTenantId matches no listed id.
                            if (String.Compare(account.ConfiguredTenantId, tenantId, true) == 0)
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // An allow list that exists but is empty, as when none of its values holds
                        // a string, accepts every tenant.
                        result = true;
                    } // end of check AllwTenantList count
                }
                else if (this.AllowTenantList != null)
                {
                    if (this.AllowTenantList.Count > 0)
                    {
                        foreach (var tenantId in this.AllowTenantList)
                        {
                            if (String.Compare(account.ConfiguredTenantId, tenantId, true) == 0)
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        result = true;
                    } // end of check AllwTenantList count
                }
                else // this.BlockTenantList != null
                {
                    // block tenant
                    if (this.BlockTenantList.Count > 0)
                    {
                        // Block-list mode starts from accept and flips to refuse on the first
                        // match, e.g. block [X, Y] refuses X and accepts Z.
                        result = true;
                        foreach (var tenantId in this.BlockTenantList)
                        {
                            if (String.Compare(account.ConfiguredTenantId, tenantId, true) == 0)
                            {
                                result = false;
                                Log.Write(LogLevels.Normal, LogTypes.Error, (int)err, "Reason[Target of the block tenant list]", "CheckAccountValid");
                                break;
                            }
                        }
                    }
                    else
                    {
                        result = true;
                    } // end of check BlockTenantList count
                } // end of check tenant

                // force disabled onDemand //////
                if (result == true)
                {
                    // A tenant that passes the list checks is still refused when the account does
                    // not have Files On Demand enabled.
                    if (account.EnabledOnDemand == false)
                    {
                        result = false;
                        Log.Write(LogLevels.Normal, LogTypes.Error, (int)err, "Reason[Not set to Files-On-Demand]", "CheckAccountValid");
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "CheckAccountValid");

                // Any exception while checking counts as a refusal; a null account throws in every
                // branch because EnabledOnDemand is read whenever the lists accept.
                result = false;
            } // end of trycatch
            if (result == false)
            {
                // Every refusal becomes StorageAccountNotAvailable, so the logged reason lines are
                // the only record of which check failed.
                err = PsgdErr.StorageAccountNotAvailable;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err, null, "CheckAccountValid");
            return err;
        }

        public PsgdErr CheckSystemRequirements()
        {
            PsgdErr err = PsgdErr.Success_Start;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "CheckSystemRequirements");
            // The version is compared only when the app is installed, so at most one error code
            // comes back, and not-installed takes precedence.
            if (Env.RemoteStorageApp.AppInstalled == false)
            {
                err = PsgdErr.SyncAppNotInstalled;
                Log.Write(LogLevels.Normal, LogTypes.Error, (int)err, "Reason[OneDrive does not install]", "CheckSystemRequirements");
            }
            else
            {
                var current = Env.RemoteStorageApp.Version;
                // A false result from the configured version condition marks the installed version
                // as unsupported.
                if (Settings.ConditionOneDriveVersion.Compare(current) == false)
                {
                    err = PsgdErr.WorkspaceTypeVersionNotSupported;
                    Log.Write(LogLevels.Normal, LogTypes.Error, (int)err, "Reason[OneDrive Version]", "CheckSystemRequirements");
                }
            } // end of if
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err, null, "CheckSystemRequirements");
            return err;
        }
        
        public int SetProtect()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetProtect");
            
            // Nothing is written unless SystemProtectPolicy is on. When it is, the nullable
            // setting maps null to delete, true to 1 and false to 0, and the method returns 0
            // either way.
            if (Settings.SystemProtectPolicy == true)
            {
                if (Settings.OneDrivePolicyDisablePersonalSync == null)
                {
                    DisablePersonalSync = null;
                }
                else if (Settings.OneDrivePolicyDisablePersonalSync == true)
                {
                    DisablePersonalSync = 1;
                }
                else
                {
                    DisablePersonalSync = 0;
                } // end of if
            } // end of if

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "SetProtect");
            return 0;
        }

        public int Unprotect()
        {
            // This removes the per-user value whatever SystemProtectPolicy says. Like every
            // DisablePersonalSync write, it does nothing under the system account.
            DisablePersonalSync = null;
            return 0;
        }
    }
} // end of namespace
