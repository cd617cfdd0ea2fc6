/*
 * Holds the settings of one OneDrive account and can move its sync root folder to another
 * location. To move it, the code rewrites the account's CID ini file and the UserFolder registry
 * value. ChangeRemoteStoragePath first saves a one-time backup of the ini, then rewrites the copy
 * from that backup, and calls RestoreRemoteStoragePath to undo everything if a later step fails.
 * The restore copies the backup back, writes OriginalUserFolder into the registry and calls Reset,
 * which deletes the client's local databases in SettingsDir. The folder-removal methods either
 * empty a folder in place or rename it aside with a "_#backup#" suffix, and DelayDeleteUserFolder
 * later removes those renamed folders. The DataTable methods export the account fields as one
 * header and one row.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Text;
using ZENTAVIK.SELNELIX.Library.Entity;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Implements IRemoteStorageAccount. The relocation methods need SettingsDir, Cid, Id,
    /// CidIniFile and CidIniFileBackup to be set first. If the file properties are null, they
    /// report PropertyFileNotExist or return 1.
    /// </summary>
    [Serializable]
    public class OneDriveAccount : IRemoteStorageAccount
    {
        #region Property
        public string Id { get; set; }
        public string Cid { get; set; }
        public string ConfiguredTenantId { get; set; }
        public OneDriveAccoutType Type;
        public string DisplayName { get; set; }
        public string UserEmail { get; set; }
        /// <summary>
        /// Backing field for UserFolder, so that the setter can derive WorkspaceManagePath and
        /// IsChangedUserFolder each time a folder is assigned.
        /// </summary>
        private XDir _userFolder;
        public XDir WorkspaceManagePath { get; set; }
        public XDir UserFolder
        {
            get
            {
                return _userFolder;
            }
            set
            {
                _userFolder = value;
                // Assigning null leaves WorkspaceManagePath at its previous value, because it is
                // rebuilt only for a non-null folder.
                if (value != null)
                {
                    //グラフワークスペース用のmanagePath作成
                    WorkspaceManagePath = new XDir(value.ExpandPath + Env.WORKSPACE_ROOT_FOLDERNAME);
                }

                // ユーザーフォルダ移動確認
                if (OriginalUserFolder == null ||
                    string.Compare(OriginalUserFolder.ExpandPathWithoutBackslash, _userFolder.ExpandPathWithoutBackslash, true) == 0)
                {
                    IsChangedUserFolder = false;
                }
                else
                {
                    IsChangedUserFolder = true;
                }
            }
        }
        /// <summary>
        /// Serves as the reference point for IsChangedUserFolder, as the source of
        /// SyncFolderRootName in Legacy and Standard modes, and as the folder that
        /// DeleteOriginalUserFolder empties.
        /// </summary>
        public XDir OriginalUserFolder { get; set; }
        public string NamespaceRootId;
        /// <summary>
        /// Gives the name of the new root folder that ChangeRemoteStoragePath creates under the
        /// destination root. It is read from the current settings on every get.
        /// </summary>
        public string SyncFolderRootName
        {
            get
            {
                string ret = "";
                switch (Settings.SystemSyncFolderPathType)
                {
                    case SyncFolderPathType.Legacy:
                    case SyncFolderPathType.Standard:
                        ret = Path.GetFileName(OriginalUserFolder.ExpandPathWithoutBackslash);
                        break;
                    case SyncFolderPathType.Shortening:
                        ret = "OneDrive - " + Id;
                        break;
                }
                return ret;
            }
        }
        public bool EnabledOnDemand { get; set; }
        public List<WorkspaceInfo> Workspaces { get; set; }
        public long UserFolderTimestamp { get; set; }
        public long OriginalUserFolderTimestamp { get; set; }
        /// <summary>
        /// The folder in which Reset looks for the client's .dat and database files.
        /// </summary>
        public XDir SettingsDir;
        /// <summary>
        /// The account's ini file that ChangeRemoteStoragePath rewrites. A ".psgdwork" file next to
        /// it serves as the temporary output.
        /// </summary>
        public XFile CidIniFile;
        /// <summary>
        /// Created only once, as a copy of CidIniFile before its first rewrite. It is the input for
        /// every rewrite and the source for every restore.
        /// </summary>
        public XFile CidIniFileBackup;
        /// <summary>
        /// Each account has a subkey named by its Id under this path. That subkey holds the
        /// UserFolder and OriginalUserFolder values that are read and written here.
        /// </summary>
        private const string ACCOUNTSREGKYEPATH = @"Software\Microsoft\OneDrive\Accounts";
        public bool IsChangedUserFolder { get; set; }
        public bool IsUseWorkspaceInfoFile { get { return true; } }
        public bool IsRequireLicense { get { return true; } }
        #endregion

        /// <summary>
        /// toString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Packs every identifying and path field into one comma-separated line, which gives a
            // full snapshot of the account in a single log entry.
            return "Id:" + Id
                + ",Cid:" + Cid
                + ",ConfiguredTenantId:" + ConfiguredTenantId
                + ",UserEmail:" + UserEmail
                + ",DisplayName:" + DisplayName
                + "," + string.Format("UserFolder:{0},", UserFolder)
                + string.Format("OriginalUserFolder:{0},", OriginalUserFolder)
                + string.Format("IsChangedUserFolder:{0},", IsChangedUserFolder)
                + string.Format("EnabledOnDemand:{0},", EnabledOnDemand)
                + string.Format("SettingsDir:{0},", SettingsDir)
                + string.Format("CidIniFile:{0},", CidIniFile)
                + string.Format("CidIniFileBackup:{0},", CidIniFileBackup)
                + string.Format("UserFolderTimestamp:{0},", UserFolderTimestamp)
                + string.Format("OriginalUserFolderTimestamp:{0}", OriginalUserFolderTimestamp);
        }

        #region migration
        /// <summary>
        /// 初回マイグレーション時に各ファイルをクリアにすると
        /// 次回起動時に初期化がされてしまうので、各ファイルを削除する
        /// </summary>
        /// <returns></returns>
        public PsgdErr Reset()
        {
            bool isExist;
            // Success_Start serves as the success value throughout. Every later stage checks for
            // it before doing any work.
            PsgdErr ret = PsgdErr.Success_Start;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(Reset));
            // Without SettingsDir and a non-empty Cid the file names cannot be built, so no
            // deletion is attempted and PropertyFileNotExist is returned.
            if (SettingsDir == null || Cid == null || Cid.Length <= 0)
            {
                ret = PsgdErr.PropertyFileNotExist;
                Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret
                    , "Account information property does not exist", nameof(Reset));
            }
            if (ret == PsgdErr.Success_Start)
            {
                isExist = false;
                // The Cid-named .dat file and its ".previous" copy come first. Each database is
                // then listed together with its -shm and -wal companion files, so that none of the
                // three is left behind.
                List<string> filelist = new List<string>
                    {
                        Cid + ".dat",
                        Cid + ".dat.previous",
                        @"SafeDelete.db",
                        @"SafeDelete.db-shm",
                        @"SafeDelete.db-wal",
                        @"SettingsDatabase.db",
                        @"SettingsDatabase.db-shm",
                        @"SettingsDatabase.db-wal",
                        @"SyncEngineDatabase.db",
                        @"SyncEngineDatabase.db-shm",
                        @"SyncEngineDatabase.db-wal",
                    };

                // 削除する
                for (int i = 0; i < 3; i++)
                {
                    // Up to three passes are made over the list. A pass that leaves no listed file
                    // behind ends the loop and resets ret to Success_Start, which clears an error
                    // recorded in an earlier pass. ret becomes PropertyFileDelete only through an
                    // exception. A file that is merely still present makes the loop retry without
                    // changing ret.
                    isExist = false;
                    try
                    {
                        filelist
                        .ForEach(file =>
                        {
                            string delf = SettingsDir.ExpandPath + file;
                            // Files that are already missing are skipped, so repeating Reset after
                            // a full deletion finishes in the first pass.
                            if (File.Exists(delf))
                            {
                                try
                                {
                                    // 削除する
                                    File.Delete(delf);
                                    // The file is checked again after Delete because it can still
                                    // be present when Delete returns. That case marks the pass for
                                    // a retry without raising an error.
                                    if (File.Exists(delf))
                                    {
                                        isExist = true;
                                    }
                                    // The log code is 1 when the file is still there after the
                                    // attempt and 0 when it is gone.
                                    Log.Write(LogLevels.Debug, LogTypes.Information, isExist ? 1 : 0, "Delete:" + delf, nameof(Reset));
                                }
                                catch (Exception e)
                                {
                                    Log.WriteException(e.HResult, e, nameof(Reset));
                                    ret = PsgdErr.PropertyFileDelete;
                                    isExist = true;
                                    Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret, "Can't delete " + delf, nameof(Reset));
                                }
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        // Catches exceptions raised outside the per-file try, such as while
                        // building the path. Here isExist keeps whatever the pass had set.
                        Log.WriteException(e.HResult, e, nameof(Reset));
                        ret = PsgdErr.PropertyFileDelete;
                        Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret
                            , "Can't delete Xfile", nameof(Reset));
                    }
                    if (isExist == false)
                    {
                        ret = PsgdErr.Success_Start;
                        break;
                    }
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret, null, nameof(Reset));
            return ret;
        }
        #endregion
        #region RemoteStorageAccount
        /// <summary>
        /// OneDriveが所有するフォルダを移行先に変更する
        /// </summary>
        /// <param name="user">IUserInfo</param>
        /// <returns></returns>
        public PsgdErr ChangeRemoteStoragePath(IUserInfo user)
        {
            // Each later stage runs only while ret is still Success_Start. The steps are: create
            // the destination, back up the ini, read the folder timestamp, rewrite the ini, then
            // update the registry. A failure from the backup step onward triggers
            // RestoreRemoteStoragePath.
            PsgdErr ret = PsgdErr.Success_Start;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(ChangeRemoteStoragePath));
            // Both file properties must be set, and the live ini must exist, before any folder is
            // created.
            if (CidIniFile == null || CidIniFileBackup == null)
            {
                ret = PsgdErr.PropertyFileNotExist;
                Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret
                    , "Account information property does not exist", nameof(ChangeRemoteStoragePath));
            }
            else if (!CidIniFile.Exists)
            {
                ret = PsgdErr.INIFileNotExist;
                Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret
                    , "XFile does not exist", nameof(ChangeRemoteStoragePath));
            }
            //retが失敗状態でない（子関数が失敗した場合）処理をスキップ
            else
            {
                // The destination is the user's sync root plus SyncFolderRootName. For example,
                // root "E:\Sync" with name "OneDrive - Personal" gives "E:\Sync\OneDrive -
                // Personal".
                XDir newRootFolder = new XDir(user.SyncDriveUserRootPath + @"\" + SyncFolderRootName);
                if (!newRootFolder.Exists)
                {
                    // If the folder cannot be created, the whole relocation block below is
                    // skipped. Restore is not called, because nothing has been written yet.
                    if (newRootFolder.Create() != Result.Success)
                    {
                        ret = PsgdErr.UserFolderForDestinationNotExist;
                    }
                }
                else if (newRootFolder.ExpandPathWithoutBackslash.StartsWith(EphemeralDrive.DriveLetter, StringComparison.CurrentCultureIgnoreCase))
                {
                    CachedFileClearMode mode = Settings.SystemCachedFileClearMode;
                    switch (mode)
                    {
                        case CachedFileClearMode.SetProtect:                // SetProtect：DeviceControl連携機能                      
                            // With delayDelete set, a non-empty folder is renamed aside, or
                            // emptied in place if every backup name is taken, and an empty folder
                            // is left untouched. The folder is then recreated if the rename
                            // removed it. In OneDriveStorageSpace mode the helper returns at once
                            // and does nothing.
                            deleteUserFolder(newRootFolder.ExpandPathWithoutBackslash, true);
                            if (!newRootFolder.Exists)
                            {
                                if (newRootFolder.Create() != Result.Success)
                                {
                                    ret = PsgdErr.UserFolderForDestinationNotExist;
                                }
                            }
                            break;
                    }
                }
                if (ret == PsgdErr.Success_Start)
                {
                    //Cidファイルのバックアップ
                    try
                    {
                        // The backup is copied only when it is absent. This keeps the pre-change
                        // ini even after several relocations, because every rewrite starts from
                        // this backup and not from an already-edited file.
                        if (!CidIniFileBackup.Exists)
                        {
                            File.Copy(CidIniFile.ExpandPath, CidIniFileBackup.ExpandPath);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, nameof(ChangeRemoteStoragePath));
                        ret = PsgdErr.INIFileBackupCreate;
                        Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret
                            , "Change seat folder does not exist or INI file backup creation failed", nameof(ChangeRemoteStoragePath));
                    }
                    //フォルダ情報取得
                    long createTime = 0;
                    if (ret == PsgdErr.Success_Start)
                    {
                        try
                        {
                            // The folder's creation time is converted through a FILETIME into Unix
                            // seconds. A creation time 90 seconds after the Unix epoch would give
                            // 90.
                            var timestampDTO = DateTimeOffset.FromFileTime(newRootFolder.CreationTime.ToFileTime());
                            createTime = timestampDTO.ToUnixTimeSeconds();
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, nameof(ChangeRemoteStoragePath));
                            ret = PsgdErr.GetTimeStamp;
                            Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret
                                , "Getting timestamp of the destination folder failed", nameof(ChangeRemoteStoragePath));
                        }
                    }
                    //CIDファイルを書き換える
                    if (ret == PsgdErr.Success_Start)
                    {
                        bool changed = false;
                        StringBuilder sb = new StringBuilder();
                        try
                        {
                            // The backup is read as UTF-16 (Encoding.Unicode), and the rewritten
                            // text is later saved with the same encoding.
                            using (var sr = new StreamReader(CidIniFileBackup.ExpandPath, Encoding.Unicode))
                            {
                                string line = "";
                                string[] oneLine = null;
                                int id = -1;
                                do
                                {
                                    // A null from ReadLine becomes "". Each line is split at its
                                    // first '=' only, so "libraryScope = 0 ..." gives the key
                                    // "libraryScope " and the value " 0 ...". Any later '=' signs
                                    // in the value stay intact.
                                    oneLine = (line = sr.ReadLine() ?? "").Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                                    if (oneLine.Length > 0 && 0 == string.Compare("libraryScope", oneLine[0].Trim(), true))
                                    {
                                        // The value is tokenized with quoted strings kept whole.
                                        // The first token is the scope id, which must parse as an
                                        // integer.
                                        var (status, libScopeValues) = GetLibraryScopeValues(oneLine[1]);
                                        if (status == 0)
                                        {
                                            if (!int.TryParse(libScopeValues[0], out id))
                                            {
                                                ret = PsgdErr.SyncAppSettingInvalid;
                                            }
                                        }
                                        else
                                        {
                                            ret = PsgdErr.SyncAppSettingInvalid;
                                            Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret
                                                , "Convert numeric string to integer failed", nameof(ChangeRemoteStoragePath));
                                        }
                                        // Only the scope with id 0 is changed. Token 11 receives
                                        // the new Unix timestamp and token 12 the quoted new
                                        // folder path. The line is rebuilt as "libraryScope = "
                                        // plus the tokens joined by single spaces. This needs at
                                        // least 13 tokens; fewer raises an exception, which ends
                                        // in UserFolderCreateAndChange.
                                        if (ret == PsgdErr.Success_Start && id == 0)
                                        {
                                            libScopeValues[11] = createTime.ToString();
                                            libScopeValues[12] = "\"" + newRootFolder.ExpandPathWithoutBackslash + "\"";
                                            line = "libraryScope = " + string.Join(" ", libScopeValues.ToArray());
                                            changed = true;
                                        }
                                    }
                                    // Lines are collected only while no error has occurred, and
                                    // the loop stops at the first failure. Being a do-while, it
                                    // reads at least one line even from an empty file.
                                    if (ret == PsgdErr.Success_Start)
                                    {
                                        sb.AppendLine(line);
                                    }
                                }
                                while ((ret == PsgdErr.Success_Start) && !sr.EndOfStream);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, nameof(ChangeRemoteStoragePath));
                            ret = PsgdErr.UserFolderCreateAndChange;
                        }
                        // If no id-0 libraryScope line was found, the file is not written and
                        // UserFolderNotChange triggers the restore.
                        if (ret == PsgdErr.Success_Start && !changed)
                        {
                            ret = PsgdErr.UserFolderNotChange;
                            Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret
                                , "libraryScope ID 0 not found", nameof(ChangeRemoteStoragePath));
                        }
                        if (ret == PsgdErr.Success_Start)
                        {
                            try
                            {
                                // The new text is written first to a ".psgdwork" file next to the
                                // ini, then copied over the ini with overwrite, and then the work
                                // file is removed. The restore deletes this file if a failure left
                                // it behind.
                                XFile newFile = new XFile(CidIniFile.ExpandPath + @".psgdwork");
                                File.WriteAllText(newFile.ExpandPath, sb.ToString(), Encoding.Unicode);
                                File.Copy(newFile.ExpandPath, CidIniFile.ExpandPath, true);
                                File.Delete(newFile.ExpandPath);
                            }
                            catch (Exception e)
                            {
                                Log.WriteException(e.HResult, e, nameof(ChangeRemoteStoragePath));
                                ret = PsgdErr.UserFolderChangeAndSave;
                                Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret
                                    , "Can't create change data", nameof(ChangeRemoteStoragePath));
                            }
                        }
                    }
                    //レジストリパスを変更する
                    if (ret == PsgdErr.Success_Start)
                    {
                        try
                        {
                            // If the account's registry subkey is missing, nothing is written here
                            // and the step still counts as success.
                            using (var regkey = Registry.CurrentUser.OpenSubKey(ACCOUNTSREGKYEPATH + @"\" + Id, true))
                            {
                                if (regkey != null)
                                {
                                    regkey.SetValue("UserFolder", newRootFolder.ExpandPathWithoutBackslash, RegistryValueKind.String);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, nameof(ChangeRemoteStoragePath));
                            ret = PsgdErr.UserFolderRegistry;
                            Log.Write(LogLevels.Normal, LogTypes.Error, (int)ret
                                , "Registry change failed after successful configuration file change", nameof(ChangeRemoteStoragePath));
                        }
                    }
                    if (ret == PsgdErr.Success_Start)
                    {
                        // The UserFolder setter also recomputes WorkspaceManagePath and
                        // IsChangedUserFolder for the new path.
                        UserFolder = newRootFolder;
                        UserFolderTimestamp = createTime;
                    }
                    else
                    {
                        // The return value of the restore is not used. ret keeps the code of the
                        // step that failed.
                        RestoreRemoteStoragePath();
                    }
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret, null, nameof(ChangeRemoteStoragePath));
            return ret;
        }

        /// <summary>
        /// OneDriveが所有するフォルダを以前の状態に復帰する（移行先に変更している場合）
        /// 移行先に変更していない場合は復帰しない
        /// </summary>
        /// <param name="userSid">ユーザーSID</param>
        /// <returns></returns>
        public int RestoreRemoteStoragePath(string userSid = "")
        {
            // Returns 1 when the file properties are missing or a backup copy failed and the loop
            // ran to its end. Otherwise it returns 0.
            int ret = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(RestoreRemoteStoragePath));
            if (CidIniFile == null || CidIniFileBackup == null)
            {
                ret = 1;
            }
            if (ret == 0)
            {
                XFile newFile = new XFile(CidIniFile.ExpandPath + @".psgdwork");
                string originalPath = "";
                // Each of up to three passes does the same work: copy the backup over the ini,
                // restore the registry path, and remove the work file. The loop ends with ret 0 as
                // soon as the backup no longer exists at the end of a pass. If the backup is
                // absent from the start, the copy is skipped, but the registry step still runs
                // once.
                for (int i = 0; i < 3; i++)
                {
                    //Cidファイルを書き戻す
                    if (CidIniFileBackup.Exists)
                    {
                        try
                        {
                            File.Copy(CidIniFileBackup.ExpandPath, CidIniFile.ExpandPath, true);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, nameof(RestoreRemoteStoragePath));
                            ret = 1;
                        }
                    }
                    //レジストリ書き戻し チェックありの場合は正式に書きかえてもらうためUPDATEする。
                    RegistryKey parent = null;
                    try
                    {
                        // When running as the system account with a SID given, the user's hive is
                        // opened under HKEY_USERS. Otherwise the current user's hive is used.
                        if (Env.User.IsSystem && (userSid.Length > 0))
                        {
                             parent = Registry.Users.OpenSubKey(userSid, true);
                        }
                        else
                        {
                            parent = Registry.CurrentUser;
                        }
                        // OpenSubKey returns null when no hive is loaded for that SID. In that
                        // case the registry step is skipped for this pass.
                        if (!(parent is null))
                        {
                            using (var regkey = parent.OpenSubKey(ACCOUNTSREGKYEPATH + @"\" + Id, true))
                            {
                                if (regkey != null)
                                {
                                    originalPath = Convert.ToString(regkey.GetValue("OriginalUserFolder", ""));
                                    string currentPath = Convert.ToString(regkey.GetValue("UserFolder", ""));
                                    Log.Write(LogLevels.Debug, LogTypes.Information, 0, "reg OriginalUserFolder:" + originalPath + ", DriveLetter:" + EphemeralDrive.DriveLetter, "RestoreRemoteStoragePath");
                                    // Work is done only when UserFolder differs from
                                    // OriginalUserFolder, ignoring case. The registry, the
                                    // UserFolder property and its timestamp are then reset to the
                                    // original folder. Reset then deletes the local databases, and
                                    // its result is not checked.
                                    if (string.Compare(originalPath, currentPath, true) != 0)
                                    {
                                        //イベント防止、上書き指定
                                        regkey.SetValue("UserFolder", originalPath, RegistryValueKind.String);
                                        UserFolder = new XDir(originalPath);
                                        if (UserFolder.Exists)
                                        {
                                            // The timestamp is refreshed only if the original
                                            // folder still exists. Otherwise it keeps the value
                                            // from the relocation.
                                            UserFolderTimestamp = DateTimeOffset.FromFileTime(UserFolder.CreationTime.ToFileTime()).ToUnixTimeSeconds();
                                        }
                                        Reset();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, nameof(RestoreRemoteStoragePath));
                    }
                    if (parent != null)
                    {
                        // The parent key is closed whether it came from HKEY_USERS or was the
                        // current-user root.
                        parent.Close();
                    }
                    //配下に新規に生成したファイルを削除
                    if (newFile.Exists)
                    {
                        try
                        {
                            // Removes a ".psgdwork" file left behind when a rewrite failed between
                            // writing it and deleting it. A deletion failure is only logged.
                            File.Delete(newFile);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, nameof(RestoreRemoteStoragePath));
                        }
                    }
                    // A missing backup ends the loop and forces ret to 0, which clears a copy
                    // failure recorded in an earlier pass.
                    if (!CidIniFileBackup.Exists)
                    {
                        ret = 0;
                        break;
                    }
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(RestoreRemoteStoragePath));
            return ret;
        }

        /// <summary>
        /// レンターされるものを削除
        /// </summary>
        /// <returns></returns>
        public int DeleteUserFolder(bool delayDelete)
        {
            // Passes the unexpanded UserFolder path to the worker. A null UserFolder becomes a
            // null path, which returns 0 without deleting anything.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0
                , $"delay={delayDelete}, WorkspaceLocationType={Env.WorkspaceLocation}, UserFolder={UserFolder?.PathWithoutBackslash}, OriginalUserFolder={OriginalUserFolder?.PathWithoutBackslash}"
                , nameof(DeleteUserFolder));
            //削除対象フォルダ
            int ret = deleteUserFolder(UserFolder?.PathWithoutBackslash, delayDelete);
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(DeleteUserFolder));
            return ret;
        }

        /// <summary>
        /// レンターされるものを削除 本体
        /// </summary>
        /// <returns></returns>
        private int deleteUserFolder(string targetUserFolder, bool delayDelete)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0
                , $"delay={delayDelete}, WorkspaceLocationType={Env.WorkspaceLocation}, targetUserFolder={targetUserFolder}", nameof(deleteUserFolder));
            int ret = 0;
            // Nothing is removed when workspaces live in OneDrive's own storage space, or when no
            // path was given. The method returns 0 in both cases.
            if (Env.WorkspaceLocation == WorkspaceLocationType.OneDriveStorageSpace
                || targetUserFolder == null)
            {
                //パススルー
                return ret;
            }
            try
            {
                // directDelete decides between emptying the folder in place and renaming it aside.
                // With delayDelete, a missing or empty folder leaves directDelete false, so
                // nothing at all is deleted.
                bool directDelete = true;
                //退避実行
                if (delayDelete)
                {
                    directDelete = false;
                    if (Directory.Exists(targetUserFolder))
                    {
                        if (Directory.GetFileSystemEntries(targetUserFolder)?.Length != 0)
                        {
                            //退避名作成
                            string renameFolderTarget = targetUserFolder + "_#backup#";
                            //退避名削除
                            if (Directory.Exists(renameFolderTarget))
                            {
                                directDelete = true;
                                for (int i = 1; i < 10; i++)
                                {
                                    renameFolderTarget = targetUserFolder + "_#backup#" + $"{i}";
                                    if (!Directory.Exists(renameFolderTarget))
                                    {
                                        directDelete = false;
                                        break;
                                    }
                                }
                            }
                            Log.Write(LogLevels.Debug, LogTypes.Information, ret
                                            , $"Action={(directDelete ? "delete" : "rename")}, Path={renameFolderTarget}", nameof(deleteUserFolder));
                            if (!directDelete)
                            {
                                try
                                {
                                    Log.Write(LogLevels.Debug, LogTypes.Information, ret
                                        , $"Move Src={targetUserFolder}, Dst={renameFolderTarget}", nameof(deleteUserFolder));
                                    // Attributes on the folder itself are cleared before the move.
                                    File.SetAttributes(targetUserFolder, FileAttributes.Normal);
                                    Directory.Move(targetUserFolder, renameFolderTarget);
                                }
                                catch (Exception e)
                                {
                                    Log.WriteException(e.HResult, e, nameof(deleteUserFolder));
                                    //rename失敗した場合直接消す
                                    directDelete = true;
                                }
                            }
                        }
                    }
                }
                if (directDelete)
                {
                    DirectoryInfo d = new DirectoryInfo(targetUserFolder);
                    // Before the tree is deleted, each top-level "workspace-*.xml" file is renamed
                    // by appending a D-format GUID, and its attributes are cleared. DeleteDirTree
                    // then removes these renamed files with the rest. A failed rename is only
                    // logged.
                    FileInfo[] files = d.GetFiles("workspace-*.xml");
                    foreach (FileInfo file in files)
                    {
                        string workspaceBackup = file.FullName + Guid.NewGuid().ToString("D");
                        try
                        {
                            Log.Write(LogLevels.Debug, LogTypes.Information, ret
                                , $"Move Src={file.FullName}, Dst={workspaceBackup}", nameof(deleteUserFolder));
                            File.Move(file.FullName, workspaceBackup);
                            File.SetAttributes(workspaceBackup, FileAttributes.Normal);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, nameof(deleteUserFolder));
                        }
                    }
                    // rootDel is left false, so only the folder's contents are deleted and the
                    // folder itself remains.
                    ret = DeleteDirTree(targetUserFolder);
                }

            }
            catch (Exception e)
            {
                // Any exception, for example from listing a missing folder, is logged, and ret
                // keeps its current value.
                Log.WriteException(e.HResult, e, nameof(deleteUserFolder));
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(deleteUserFolder));
            return ret;
        }

        /// <summary>
        /// 退避した設置フォルダを削除する 退避していない場合は削除対象がない
        /// </summary>
        /// <returns></returns>
        public int DelayDeleteUserFolder()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, $"UserFolder={UserFolder.PathWithoutBackslash}", nameof(DelayDeleteUserFolder));
            int ret = 0;
            try
            {
                // Searches the parent folder for siblings named "<name>_#backup#*". For
                // "D:\Sync\OneDrive", the pattern "OneDrive_#backup#*" in "D:\Sync" matches both
                // the plain and the numbered aside folders. Each match is deleted together with
                // its root. The per-folder results are not collected, so ret stays 0.
                string path = UserFolder.PathWithoutBackslash;
                //検索条件
                string find = Path.GetFileName(path) + "_#backup#*";
                string searchDir = Path.GetDirectoryName(path);
                DirectoryInfo directoryInfo = new DirectoryInfo(searchDir);
                DirectoryInfo[] di = directoryInfo.GetDirectories(find, SearchOption.TopDirectoryOnly);
                Log.Write(LogLevels.Normal, LogTypes.Information, ret
                    , $"path={searchDir}, find={find}, count={di.Length}", nameof(DelayDeleteUserFolder));
                foreach (var d in di)
                {
                    Log.Write(LogLevels.Normal, LogTypes.Information, ret
                                , "target=" + d.FullName, nameof(DelayDeleteUserFolder));
                    DeleteDirTree(d.FullName, true);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, nameof(DelayDeleteUserFolder));
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(DelayDeleteUserFolder));
            return ret;
        }
        public int DeleteOriginalUserFolder()
        {
            //作業実行
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, $"WorkspaceLocationType={Env.WorkspaceLocation}, OriginalUserFolder={OriginalUserFolder?.PathWithoutBackslash}", nameof(DeleteOriginalUserFolder));
            int ret = 0;
            // Mirrors the direct branch of deleteUserFolder, but works on OriginalUserFolder.
            // OneDriveStorageSpace mode skips the work and returns 0.
            if (Env.WorkspaceLocation == WorkspaceLocationType.OneDriveStorageSpace)
            {
                //パススルー
                return ret ;
            }
            try
            {
                // The folder itself is kept because DeleteDirTree is called without rootDel. Any
                // failure, such as a null OriginalUserFolder or a missing folder, is logged and
                // returns 0.
                string deletefolder = OriginalUserFolder.PathWithoutBackslash;
                DirectoryInfo d = new DirectoryInfo(deletefolder);
                FileInfo[] files = d.GetFiles("workspace-*.xml");
                foreach (FileInfo file in files)
                {
                    string workspaceBackup = file.FullName + Guid.NewGuid().ToString("D");
                    try
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Information, ret
                            , $"Move Src={file.FullName}, Dst={workspaceBackup}", nameof(DeleteOriginalUserFolder));
                        File.Move(file.FullName, workspaceBackup);
                        File.SetAttributes(workspaceBackup, FileAttributes.Normal);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, nameof(DeleteOriginalUserFolder));
                    }
                }
                ret = DeleteDirTree(deletefolder);
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, nameof(DeleteOriginalUserFolder));
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(DeleteOriginalUserFolder));
            return ret;
        }
        /// <summary>
        /// 指定したフォルダ以下をツリーごと削除
        /// </summary>
        /// <param name="dirPath">対象フォルダ</param>
        /// <param name="rootDel">falseの場合、指定したフォルダ以下を削除。</param>
        /// <returns>処理結果 </returns>
        private int DeleteDirTree(string dirPath, bool rootDel = false)
        {
            // Deletes the files first, each with its attributes cleared, then recurses into
            // subfolders with rootDel true, so each subtree is removed including its own root. The
            // codes are 1 for a file that could not be deleted, 3 for a failed listing and 4 for a
            // failed root deletion. Each subfolder's result replaces ret.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, dirPath, nameof(DeleteDirTree));
            int ret = 0;
            try
            {
                foreach (string filePath in Directory.GetFiles(dirPath))
                {
                    try
                    {
                        File.SetAttributes(filePath, FileAttributes.Normal);
                        File.Delete(filePath);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, nameof(DeleteDirTree));
                        ret = 1;
                    }
                }
                foreach (string subDirPath in Directory.GetDirectories(dirPath))
                {
                    ret = DeleteDirTree(subDirPath, true);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, nameof(DeleteDirTree));
                ret = 3;
            }

            try
            {
                if (rootDel)
                {
                    // Attributes are reset before the recursive Directory.Delete so that the
                    // folder itself can be removed. The recursive flag also takes out anything
                    // left inside it.
                    File.SetAttributes(dirPath, FileAttributes.Directory | FileAttributes.Normal);
                    Directory.Delete(dirPath, true);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, nameof(DeleteDirTree));
                ret = 4;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, "", nameof(DeleteDirTree));
            return ret;
        }
        /// <summary>
        /// Returns status 1 with an empty list for a null or empty value. Otherwise it returns
        /// status 0 with the value split at spaces, but a quoted run that contains spaces is joined
        /// back into one token with its quotes kept.
        /// </summary>
        private (int, List<string>) GetLibraryScopeValues(string values)
        {
            int status = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(GetLibraryScopeValues));
            List<string> libScopeValues = new List<string>();
            string tmp = "";
            string target = "";
            if ((values != null) && (values.Length > 0))
            {
                string[] sepLibScopes = values.TrimStart().Split(' ');
                foreach (var value in sepLibScopes)
                {
                    // A token that opens a quote without closing it, or any token while a quote is
                    // open, is buffered and not emitted. For ` 0 5 "C:\My Folder" x` the tokens
                    // are 0, 5, "C:\My Folder" (with quotes) and x. An opening quote that is never
                    // closed drops the remaining text.
                    if (value.StartsWith("\"") ^ value.EndsWith("\"") || tmp.Length > 0)
                    {
                        target = "";
                        if (value.StartsWith("\""))
                        {
                            tmp = value;
                            continue;
                        }
                        else if (value.EndsWith("\""))
                        {
                            target = tmp + " " + value;
                            tmp = "";
                        }
                        else
                        {
                            tmp = tmp + " " + value;
                            continue;
                        }
                    }
                    else
                    {
                        target = value;
                    }
                    libScopeValues.Add(target.Trim());
                }
            }
            else
            {
                status = 1;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, status, "", nameof(GetLibraryScopeValues));
            return (status, libScopeValues);
        }
        public List<string> GetPermitPath()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(GetPermitPath));
            List<string> permitPathList = new List<string>();
            try
            {
                // The permitted paths are the expanded UserFolder and an "OneDriveTemp" folder at
                // the root of the same drive. For example, "D:\Sync\OneDrive" gives
                // "D:\OneDriveTemp". An exception is logged, and whatever was collected so far is
                // returned.
                string permitPath = UserFolder.ExpandPathWithoutBackslash;
                if (!string.IsNullOrEmpty(permitPath))
                {
                    permitPathList.Add(permitPath);
                    Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(UserFolder): " + permitPath, nameof(GetPermitPath));
                }
                // OneDrive版のTempPath
                string TempPath = $@"{permitPath[0]}:\OneDriveTemp";
                if (!string.IsNullOrEmpty(TempPath))
                {
                    permitPathList.Add(TempPath);
                    Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(Temp): " + TempPath, nameof(GetPermitPath));
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, nameof(GetPermitPath));
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, nameof(GetPermitPath));
            return permitPathList;
        }
        public List<MigrateUserShellFolder> GetRedirectPath()
        {
            // This account type supplies no shell-folder redirects, and callers receive null
            // rather than an empty list.
            return null;
        }
        #endregion
        #region DataTable
        public void GetAccountInfoHeader(DataTable dt)
        {
            // Defines the columns in the same order and with the same names that GetAccountInfo
            // fills, so this must run on the table before any row is filled.
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Type", typeof(string));
            dt.Columns.Add("Cid", typeof(string));
            dt.Columns.Add("ConfiguredTenantId", typeof(string));
            dt.Columns.Add("DisplayName", typeof(string));
            dt.Columns.Add("UserEmail", typeof(string));
            dt.Columns.Add("UserFolder", typeof(string));
            dt.Columns.Add("NamespaceRootId", typeof(string));
            dt.Columns.Add("EnabledOnDemand", typeof(bool));
        }

        /// <summary>
        /// Fills one row whose table already has the columns from GetAccountInfoHeader. Type is
        /// stored as the enum name, and UserFolder as its expanded path.
        /// </summary>
        public void GetAccountInfo(DataRow dr)
        {
            dr["Id"] = Id;
            dr["Type"] = Type.ToString(); ;
            dr["Cid"] = Cid;
            dr["ConfiguredTenantId"] = ConfiguredTenantId;
            dr["DisplayName"] = DisplayName;
            dr["UserEmail"] = UserEmail;
            dr["UserFolder"] = UserFolder.ExpandPath;
            dr["NamespaceRootId"] = NamespaceRootId;
            dr["EnabledOnDemand"] = EnabledOnDemand;
        }
        #endregion
        /// <summary>
        /// Converting the account to a string yields only its DisplayName. ToString gives the full
        /// field dump.
        /// </summary>
        public static implicit operator string(OneDriveAccount o) => o.DisplayName;        //表示名を返す
    }
}
