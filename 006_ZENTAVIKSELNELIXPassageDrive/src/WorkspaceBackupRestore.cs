/*
 * Copies a user's workspace XML files between the account's synced storage folder and a local
 * backup folder named after the account's tenant id, and copies migrated user data trees. Backup
 * writes into PsgdUserDataDir\Workspaces\<ConfiguredTenantId>, and Restore and RestoreToMovedOD
 * read that same folder back, so they have something to copy only after a Backup has run.
 * WaitOneDriveProcessFinish blocks until a named process has exited or a time limit has passed.
 * Every method logs its entry and exit and returns 0 on success and 10000 when an exception
 * reaches its outer catch.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Management;
using System.Threading.Tasks;
using ZENTAVIK.SELNELIX;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static class WorkspaceBackupRestore
    {
        //////////////////////////////////////////////////////////////////////
        public static int Backup(IUserInfo _user)
        {
            int ret = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(Backup));
            try
            {
                if (_user.Workspace.IsOnetime == false)
                {
                    // The folder is built per tenant, for example a user data dir of C:\Data and
                    // tenant T1 give C:\Data\Workspaces\T1. Restore and RestoreToMovedOD build the
                    // same path, so any change here must be made there too.
                    XDir XBackDir = new XDir(_user.PsgdUserDataDir.ExpandPathWithoutBackslash + "\\Workspaces\\" + _user.RemoteStorageAccount.ConfiguredTenantId);
                    // Create is called only when the folder is missing, and a nonzero result from
                    // it counts as failure.
                    if (XBackDir.Exists == false
                        && XBackDir.Create() != 0)
                    {
                        ret = 1;
                        Log.Write(LogLevels.Normal, LogTypes.Error, ret, "Create backup directory \"" + XBackDir.ExpandPathWithoutBackslash + "\"", nameof(Backup));
                    }
                    if (ret == 0)
                    {
                        string wsRootDir = _user.RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME;
                        if (System.IO.Directory.Exists(wsRootDir))
                        {
                            // The pattern matches names built by Workspaces.GetWorkspaceFileName,
                            // such as workspace-pc01-u1.xml.
                            foreach (string file in System.IO.Directory.GetFiles(wsRootDir, "workspace-*.xml"))
                            {
                                string dest = XBackDir.PathWithoutBackslash + @"\" + System.IO.Path.GetFileName(file);
                                // Each file is parsed before it is copied, so a file whose
                                // Workspaces table has no rows is deleted from the storage folder
                                // rather than backed up. If a file has no Workspaces table, the
                                // indexer returns null and the Rows access throws. The outer catch
                                // then ends the whole loop with 10000.
                                DataSet DsTest = new DataSet("WorkspacesXml");
                                DsTest.ReadXml(file, XmlReadMode.ReadSchema);
                                if (DsTest.Tables["Workspaces"].Rows.Count <= 0)
                                {
                                    // old invalid file delete
                                    System.IO.File.Delete(file);
                                }
                                else
                                {
                                    try 
                                    {
                                        Log.Write(LogLevels.Debug, LogTypes.Information, ret, "Backup RemoteStorageAccount[" + _user.RemoteStorageAccount.DisplayName + "] src[" + file + "]" + " dest[" + dest + "]", nameof(Backup));
                                        // Overwrite is on, so a newer file replaces the earlier
                                        // backup of the same name.
                                        System.IO.File.Copy(file, dest, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        // The catch is per file, so one locked or vanished file
                                        // does not stop the others from being copied.
                                        Log.WriteException(ex.HResult, ex, nameof(Backup));
                                        Log.Write(LogLevels.Normal, LogTypes.Error, ret, "Copy workspace file \"" + file + "\" > \"" + dest + "\" Exc.\"" + ex.Message + "\"", nameof(Backup));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(Backup));
                ret = 10000;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(Backup));
            return ret;
        }

        /// <summary>
        /// Copies every backed-up workspace file of the given account into the account's original
        /// user folder and overwrites files of the same name. Returns 0 when there is no backup
        /// folder for the tenant.
        /// </summary>
        public static int Restore(IUserInfo _user, IRemoteStorageAccount account)
        {
            int ret = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(Restore));
            try
            {
                string sourceDir = _user.PsgdUserDataDir.ExpandPathWithoutBackslash + "\\Workspaces\\" + account.ConfiguredTenantId;
                if (System.IO.Directory.Exists(sourceDir))
                {
                    // Targets OriginalUserFolder, whereas RestoreToMovedOD targets UserFolder.
                    // This is the only difference between the two destinations.
                    XDir XdirWorkspaceFolder = new XDir(account.OriginalUserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME);
                    if (XdirWorkspaceFolder.Exists == false
                        && XdirWorkspaceFolder.Create() != 0)
                    {
                        ret = 1;
                        Log.Write(LogLevels.Normal, LogTypes.Error, ret, "Create backup directory \"" + XdirWorkspaceFolder.ExpandPathWithoutBackslash + "\"", nameof(Restore));
                    }

                    // Unlike in Backup, this loop is not guarded by ret and runs whether or not
                    // the Create above succeeded.
                    foreach (string file in System.IO.Directory.GetFiles(sourceDir, "workspace-*.xml"))
                    {
                        string dest = XdirWorkspaceFolder.PathWithoutBackslash + "\\" + System.IO.Path.GetFileName(file);

                        try
                        {
                            Log.Write(LogLevels.Debug, LogTypes.Information, ret, "Restore RemoteStorageAccount[" + account.DisplayName + "] src[" + file + "]" + " dest[" + dest + "]", nameof(Restore));
                            System.IO.File.Copy(file, dest, true);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex, nameof(Restore));
                            Log.Write(LogLevels.Normal, LogTypes.Error, ret, "Copy workspace file \"" + file + "\" > \"" + dest + "\" Exc.\"" + ex.Message + "\"", nameof(Restore));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(Restore));
                ret = 10000;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(Restore));
            return ret;
        }

        /// <summary>
        /// Same copy as Restore, but into the account's current UserFolder.
        /// </summary>
        public static int RestoreToMovedOD(IUserInfo _user, IRemoteStorageAccount account)
        {
            int ret = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(RestoreToMovedOD));
            try
            {
                string sourceDir = _user.PsgdUserDataDir.ExpandPathWithoutBackslash + "\\Workspaces\\" + account.ConfiguredTenantId;
                if (System.IO.Directory.Exists(sourceDir))
                {
                    XDir XdirWorkspaceFolder = new XDir(account.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME);
                    if (XdirWorkspaceFolder.Exists == false)
                    {
                        // The return value of Create is not used here. The Exists check below
                        // decides whether copying happens, and when the folder is still missing
                        // the method returns 0 without copying anything.
                        XdirWorkspaceFolder.Create();
                    }

                    if (XdirWorkspaceFolder.Exists)
                    {
                        foreach (string file in System.IO.Directory.GetFiles(sourceDir, "workspace-*.xml"))
                        {
                            string dest = XdirWorkspaceFolder.PathWithoutBackslash + "\\" + System.IO.Path.GetFileName(file);

                            try
                            {
                                Log.Write(LogLevels.Debug, LogTypes.Information, ret, "RestoreToMovedOD RemoteStorageAccount[" + account.DisplayName + "] src[" + file + "]" + " dest[" + dest + "]", nameof(RestoreToMovedOD));
                                System.IO.File.Copy(file, dest, true);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteException(ex.HResult, ex, nameof(RestoreToMovedOD));
                                Log.Write(LogLevels.Normal, LogTypes.Error, ret, "Copy workspace file \"" + file + "\" > \"" + dest + "\" Exc.\"" + ex.Message + "\"", nameof(RestoreToMovedOD));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(RestoreToMovedOD));
                ret = 10000;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(RestoreToMovedOD));
            return ret;
        }

        /// <summary>
        /// Polls up to 15 times, one second apart, for processes named OneDrive and returns as soon
        /// as none is found. Running out of attempts is not reported: after about 15 seconds it
        /// returns 0 even if the process is still running, so callers cannot tell a timeout from an
        /// exit.
        /// </summary>
        public static int WaitOneDriveProcessFinish()
        {
            int ret = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(WaitOneDriveProcessFinish));
            try
            {
                for (int i = 0; i < 15; i++)
                {
                    Process[] oneDrives = Process.GetProcessesByName("OneDrive");
                    if (oneDrives.Length == 0)
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Information, ret, "OneDrive was finished.", nameof(WaitOneDriveProcessFinish));
                        break;
                    }
                    Log.Write(LogLevels.Debug, LogTypes.Information, ret, "OneDrive is running.", nameof(WaitOneDriveProcessFinish));

                    // Blocks the calling thread for one second per attempt.
                    Task.Delay(1000).Wait();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(WaitOneDriveProcessFinish));
                ret = 10000;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(WaitOneDriveProcessFinish));
            return ret;
        }

        /// <summary>
        /// I copied older version file to new OD folder but even if shellcontentmenu is not installed automatically deleted.
        /// So i deceided copy to user backup folder and restore when needed.
        /// </summary>
        /// <param name="_src"></param>
        /// <param name="_dest"></param>
        /// <returns></returns>
        public static int CopyMigratedUserData(string _src, string _dest)
        {
            int ret = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(CopyMigratedUserData));
            try
            {
                if (System.IO.Directory.Exists(_dest) == false)
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(_dest);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, nameof(CopyMigratedUserData));
                        // With ret 1, nothing is copied at this level or below it.
                        ret = 1;
                    }
                }
                if (ret == 0)
                {
                    // The copy is depth-first. Files of _src go into _dest, then each subfolder
                    // goes into the same-named subfolder of _dest; for example _src\sub\b.txt ends
                    // up at _dest\sub\b.txt.
                    System.IO.DirectoryInfo SourceDir = new System.IO.DirectoryInfo(_src);

                    System.IO.FileInfo[] files = SourceDir.GetFiles();
                    foreach (System.IO.FileInfo file in files)
                    {
                        // If desktop.ini file is in the folder, can not copy other files
                        // System.UnauthorizedAccessException: 'Access to the path 'desktop.ini' is denied.
                        try
                        {
                            // The case-insensitive compare also skips DESKTOP.INI and Desktop.ini.
                            // Each other file is copied with overwrite, and a failure on one file
                            // is logged and does not stop the loop.
                            if (String.Compare(file.Name, "desktop.ini", true) != 0)
                            {
                                System.IO.File.Copy(file.FullName, _dest + "\\" + file.Name, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex, nameof(CopyMigratedUserData));
                        }
                    }
                    System.IO.DirectoryInfo[] dirs = SourceDir.GetDirectories();
                    foreach (System.IO.DirectoryInfo subdir in dirs)
                    {
                        // The result of the recursive call is ignored, so a failure deeper in the
                        // tree never changes this call's return value.
                        CopyMigratedUserData(subdir.FullName, _dest + "\\" + subdir.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(CopyMigratedUserData));
                ret = 10000;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(CopyMigratedUserData));
            return ret;
        }
    }
}
