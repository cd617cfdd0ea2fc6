/*
 * Holds the known users in memory as a list keyed by SID and mirrors that list to users.xml under
 * the user data root. users.xml is a DataSet file with three tables, Users,
 * MigrateUserShellFolders and OnetimeUserShellFolders, and the last two are tied to users by their
 * Sid column. Load reads the file, falling back to users_backup.xml when the main file will not
 * parse or building an empty schema when the file is missing, and then turns each Users row into a
 * UserInfo with its two folder dictionaries. Save reads the current file again, refreshes the
 * backup copy, merges the in-memory users into the tables, and rewrites the file, verifying each
 * write and retrying. Add drops null entries, entries without a SID and entries whose SID matches
 * one already listed, ignoring case. The constructor runs Load by default and reports failure
 * through CtorStatus instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using Log = ZENTAVIK.SELNELIX.PassageDrive.Log;
using LogLevels = ZENTAVIK.SELNELIX.PassageDrive.LogLevels;
using LogTypes = ZENTAVIK.SELNELIX.PassageDrive.LogTypes;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Usersクラス
    /// </summary>
    public class Users : List<IUserInfo>
    {
        /// <summary>
        /// Users コンストラクタ ステータス
        /// </summary>
        public bool CtorStatus { get; set; }

        /// <summary>
        /// 接続中のユーザ情報を取得します。
        /// </summary>
        public IUserInfo Me
        {
            get
            {
                // Returns null when no entry has the running user's SID, which includes an empty
                // list or a list built with load set to false.
                return GetUserInfo(Env.User.Sid);
            }
        }

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Users() : this(true, true)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="load">
        /// 読み込みフラグです。<br />
        /// 値      説明<br />
        /// true    : ユーザ情報を読み込みます。
        /// false   : ユーザ情報を読み込みません。
        /// </param>
        /// <param name="updateUserFolders">
        /// ユーザフォルダ更新フラグです。<br />
        /// 値      説明<br />
        /// true    : ユーザフォルダを更新します。
        /// false   : ユーザフォルダを更新しません。
        /// </param>
        public Users(bool load, bool updateUserFolders = true)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, string.Format("load:{0}, update:{1}", load, updateUserFolders), "Users");
            // The flag starts true, so a list built without loading reports success; only a
            // non-zero Load result turns it false.
            this.CtorStatus = true;
            if (load)
            {
                // Users read before Load hit an error stay in the list, so a false status does not
                // mean the list is empty.
                if (Load(updateUserFolders) != 0)
                {
                    this.CtorStatus = false;
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, string.Format("CtorStatus[{0}]", CtorStatus), "Users");
        }
        #endregion

        #region Add
        /// <summary>
        /// Addメソッド
        /// </summary>
        /// <param name="userInfo">userInfo</param>
        public new void Add(IUserInfo userInfo)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0,
                "DomainName[" + (userInfo?.DomainName) + "] Name[" + (userInfo?.Name) + "] Sid[" + (userInfo?.Sid) + "]", "Add");
            // Null entries and entries without a SID are dropped silently; these early returns
            // skip the exit log entry.
            if (userInfo == null)
            {
                return;
            }
            if (userInfo.Sid == null)
            {
                return;
            }

            try
            {
                // The SID match ignores case, so "S-1-5-21-A" and "s-1-5-21-a" count as one user
                // and the later entry is discarded.
                IEnumerable<IUserInfo> userInfos = this.Where(u => string.Compare(u.Sid, userInfo.Sid, true) == 0);
                if (userInfos != null)
                {
                    if (userInfos.Count() > 0)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // If the duplicate check itself throws, the error is logged and the entry is still
                // added.
                Log.WriteException(ex.HResult, ex, "Add");
            }

            base.Add(userInfo);
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "Add");
        }
        #endregion

        #region Load
        /// <summary>
        /// Loadメソッド
        /// </summary>
        /// <param name="updateUserFolders">
        /// ユーザフォルダ更新フラグです。<br />
        /// 値      説明<br />
        /// true    : ユーザフォルダを更新します。
        /// false   : ユーザフォルダを更新しません。
        /// </param>
        public int Load(bool updateUserFolders)
        {
            int result = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Load");

            // This is one shared file under the user data root that holds every user's row. It is
            // not the per-user directory used by UserSettings.
            string xmlpath = Env.UserDataRootDir.ExpandPathWithoutBackslash + @"\users.xml";
            DataSet xml = null;

            if (File.Exists(xmlpath))
            {
                // 元のファイルが存在する場合、xmlを読み込む
                Log.Write(LogLevels.Debug, LogTypes.Information, result, "Load File=" + xmlpath, "Load");
                try
                {
                    xml = new DataSet("UsersXml");
                    // ReadSchema applies the schema stored in the file, so DateTime and bool
                    // columns come back typed for the casts below.
                    xml.ReadXml(xmlpath, XmlReadMode.ReadSchema);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "Load");
                    result = 1;
                }

                // Result 1 remains when no backup file exists, so a corrupt main file with no
                // backup loads nobody.
                if (result != 0)
                {
                    // 元のファイルが破損している場合、バックアップファイルを読み込んでみる
                    try
                    {
                        string xmlbakpath = Env.UserDataRootDir.ExpandPathWithoutBackslash + @"\users_backup.xml";
                        if (File.Exists(xmlbakpath))
                        {
                            xml = new DataSet("UsersXml");
                            xml.ReadXml(xmlbakpath, XmlReadMode.ReadSchema);
                            result = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "Load");
                        // Failure codes: 1 means the main file failed and there was no backup, 2
                        // the backup failed, 3 schema creation failed, 4 the new file could not be
                        // written, and 5 the rows could not be turned into users.
                        result = 2;
                    }
                }
            }
            else
            {
                // A fresh schema has empty tables, so the loading step below adds nobody, but the
                // file now exists for later saves.
                xml = CreateUsersXml();
                if (xml == null)
                {
                    result = 3;
                }
                else
                {
                    // 作成したxmlを出力する
                    try
                    {
                        // Under the system account the new schema is used in memory but not
                        // written, and the result stays 0.
                        if (!Env.User.IsSystem)
                        {
                            Log.Write(LogLevels.Debug, LogTypes.Information, result, "Create File=" + xmlpath, "Load");
                            xml.WriteXml(xmlpath, XmlWriteMode.WriteSchema);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "Load");
                        result = 4;
                    }
                }
            }

            // ユーザ情報をメモリに読み込む
            if (result == 0)
            {
                try
                {
                    // All three tables must be present; otherwise nothing is loaded and the result
                    // is still 0.
                    if (xml != null && xml.Tables != null &&
                        xml.Tables.Contains("Users") &&
                        xml.Tables.Contains("MigrateUserShellFolders") &&
                        xml.Tables.Contains("OnetimeUserShellFolders"))
                    {
                        if (xml.Tables["Users"].Rows != null && xml.Tables["Users"].Rows.Count > 0)
                        {
                            foreach (DataRow dr in xml.Tables["Users"].Rows)
                            {
                                // The false argument is passed through to UserInfo's constructor.
                                UserInfo user = new UserInfo(false);

                                // A DBNull in RecordDate, Migrated or LastUseTime fails its cast,
                                // and the outer catch turns that into result 5; users added from
                                // earlier rows stay in the list.
                                user.RecordDate = (DateTime)dr["RecordDate"];
                                user.Sid = dr["Sid"].ToString();
                                user.Name = dr["Name"].ToString();
                                user.DomainName = dr["DomainName"].ToString();
                                user.DisplayName = dr["DisplayName"].ToString();
                                user.AppDataDir = new XDir(dr["AppDataDir"].ToString());
                                user.LocalAppDataDir = new XDir(dr["LocalAppDataDir"].ToString());
                                user.UserProfileDir = new XDir(dr["UserProfileDir"].ToString());
                                user.PsgdUserDataDir = new XDir(dr["PsgdUserDataDir"].ToString());
                                user.Migrated = (bool)dr["Migrated"];
                                user.LastUseTime = (DateTime)dr["LastUseTime"];
                                // DBNull.ToString returns an empty string, so a missing ID arrives
                                // as "" rather than null.
                                user.LastUseOneDriveId = dr["LastUseOneDriveId"]?.ToString();
                                user.LastUseWorkspaceId = dr["LastUseWorkspaceId"]?.ToString();

                                DataRow[] migrateRows = null;
                                if (xml.Tables["MigrateUserShellFolders"].Rows != null &&
                                    xml.Tables["MigrateUserShellFolders"].Rows.Count > 0)
                                {
                                    // Single quotes are doubled for the DataTable.Select filter
                                    // literal: a Sid of a'b becomes the filter Sid='a''b'.
                                    migrateRows = xml.Tables["MigrateUserShellFolders"].Select("Sid='" + user.Sid?.Replace("'", "''") + "'");
                                }
                                if (migrateRows != null && migrateRows.Length > 0)
                                {
                                    user.MigrateUserShellFolders = new Dictionary<UserShellFolder, MigrateUserShellFolder>();
                                    foreach (DataRow dr2 in migrateRows)
                                    {
                                        int id = (int)dr2["Id"];
                                        XDir from = new XDir(dr2["From"].ToString());
                                        XDir to = new XDir(dr2["To"].ToString());

                                        user.MigrateUserShellFolders.Add(
                                            (UserShellFolder)id, new MigrateUserShellFolder { From = from, To = to });

                                        Log.Write(LogLevels.Debug, LogTypes.Information, result,
                                            "MigrateUserShellFolder From=" + from.Path + ", To=" + to.Path, "Load");
                                    }

                                    // The flag is set only when updating is requested and the
                                    // stored rows produced at least one entry.
                                    if (updateUserFolders && user.MigrateUserShellFolders.Count > 0)
                                    {
                                        // ユーザフォルダ更新フラグが立っており、移行情報からデータを読み込んだ場合、
                                        // 始めから移行情報を読み込まないようにするためのフラグ
                                        user.IsSetMigrateUserShellFoldersFrom = true;
                                    }
                                }
                                else if (updateUserFolders)
                                {
                                    // When no migration rows are stored and updating is enabled,
                                    // the user's own SetMigrateUserShellFoldersFrom call is used
                                    // in place of stored data.
                                    user.SetMigrateUserShellFoldersFrom();
                                }

                                DataRow[] onetimeRows = null;
                                if (xml.Tables["OnetimeUserShellFolders"].Rows != null &&
                                    xml.Tables["OnetimeUserShellFolders"].Rows.Count > 0)
                                {
                                    onetimeRows = xml.Tables["OnetimeUserShellFolders"].Select("Sid='" + user.Sid?.Replace("'", "''") + "'");
                                }
                                if (onetimeRows != null && onetimeRows.Length > 0)
                                {
                                    user.OnetimeUserShellFolders = new Dictionary<UserShellFolder, XDir>();
                                    // The root comes from the user's current sync path, not from
                                    // the stored row, so it follows the current configuration.
                                    string OnetimeWorkspaceRootPath = user.SyncDriveUserRootPath + @"\OnetimeWorkspace";
                                    foreach (DataRow dr2 in onetimeRows)
                                    {
                                        int id = (int)dr2["Id"];
                                        XDir path = new XDir(dr2["Path"].ToString());
                                        // ワンタイムワークスペースルートディレクトリ直下のサブフォルダの場合
                                        UserShellFolder usf = (UserShellFolder)id;
                                        // On an ephemeral drive, with updating enabled and no
                                        // fixed onetime path, the stored path is discarded. For a
                                        // folder whose enum name is N, the path is rebuilt as
                                        // SyncDriveUserRootPath\OnetimeWorkspace\N.
                                        if (updateUserFolders && Env.IsUsingEphemeralDrive && !Settings.IsOnetimeFixedPath)
                                        {
                                            //    ワンタイムワークスペースルートディレクトリが変更されているので作り替える
                                            path = new XDir(OnetimeWorkspaceRootPath + @"\" + usf.ToString());
                                        }
                                        user.OnetimeUserShellFolders.Add((UserShellFolder)id, path);
                                        Log.Write(LogLevels.Debug, LogTypes.Information, result,
                                            "OnetimeUserShellFolders ShellFolder=" + id.ToString() + ", To=" + path.Path, "Load");
                                    }
                                }
                                Log.Write(LogLevels.Debug, LogTypes.Information, result, "Add User " + user.ToString(), "Load");
                                // This call goes through Users.Add, so a second row whose SID
                                // matches an earlier one (ignoring case) is skipped.
                                this.Add(user);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "Load");
                    result = 5;
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, result, null, "Load");
            return result;
        }
        #endregion

        #region Save
        /// <summary>
        /// Saveメソッド
        /// </summary>
        public PsgdErr Save()
        {
            // Success_Start serves as "no error so far", and each stage below runs only while it
            // still holds.
            PsgdErr psgdErr = PsgdErr.Success_Start;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Save");

            string xmlpath = Env.UserDataRootDir.ExpandPathWithoutBackslash + @"\users.xml";
            DataSet xml = null;

            if (File.Exists(xmlpath))
            {
                // 元のファイルが存在する場合、バックアップファイルを作ってから、xmlを読み込む
                string xmlbakpath = Env.UserDataRootDir.ExpandPathWithoutBackslash + @"\users_backup.xml";
                try
                {
                    xml = new DataSet("UsersXml");
                    // The current file is read first so that rows for users not held in memory
                    // survive the rewrite.
                    xml.ReadXml(xmlpath, XmlReadMode.ReadSchema);

                    // バックアップファイルを作る
                    try
                    {
                        // The backup is copied only after the main file has parsed, so
                        // users_backup.xml is only ever replaced by a file that was just read
                        // successfully. A failed copy is logged and does not stop the save.
                        File.Copy(xmlpath, xmlbakpath, true);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "Save");
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "Save");
                    psgdErr = PsgdErr.XMLFileBackupSave;
                    Log.Write(LogLevels.Normal, LogTypes.Error, (int)psgdErr,
                        "Load and Read xml file failed", "Save");
                }

                // If no backup file exists, XMLFileBackupSave remains and nothing is written.
                if (psgdErr != PsgdErr.Success_Start)
                {
                    // 元のファイルが破損している場合、バックアップファイルを読み込んでみる
                    try
                    {
                        if (File.Exists(xmlbakpath))
                        {
                            xml = new DataSet("UsersXml");
                            xml.ReadXml(xmlbakpath, XmlReadMode.ReadSchema);
                            psgdErr = PsgdErr.Success_Start;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "Save");
                        psgdErr = PsgdErr.XMLFileBackupRead;
                        Log.Write(LogLevels.Normal, LogTypes.Error, (int)psgdErr,
                            "Load and Read xml backup file failed", "Save");
                    }
                }
            }
            else
            {
                // ファイルが存在しない場合、新規作成する
                xml = CreateUsersXml();
                if (xml == null)
                {
                    psgdErr = PsgdErr.XMLFileCreate;
                    Log.Write(LogLevels.Normal, LogTypes.Error, Convert.ToInt32(psgdErr),
                        "Create Users info for xml file failed", "Save");
                }
            }

            // ユーザ情報をxmlで出力する
            if (psgdErr == PsgdErr.Success_Start && this.Count > 0)
            {
                foreach (IUserInfo userInfo in this)
                {
                    try
                    {
                        DataRow[] drs = xml.Tables["Users"].Select("Sid='" + userInfo.Sid?.Replace("'", "''") + "'");
                        if (drs != null && drs.Length > 0)
                        {
                            // 該当する行があるので、更新する
                            drs[0]["Name"] = userInfo.Name;
                            drs[0]["DomainName"] = userInfo.DomainName;
                            drs[0]["DisplayName"] = userInfo.DisplayName;
                            drs[0]["LastUseTime"] = userInfo.LastUseTime;
                            drs[0]["LastUseOneDriveId"] = userInfo.LastUseOneDriveId;
                            drs[0]["LastUseWorkspaceId"] = userInfo.LastUseWorkspaceId;

                            drs[0]["Migrated"] = userInfo.Migrated;

                            // 移行情報テーブル
                            DataRow[] migrateRows = xml.Tables["MigrateUserShellFolders"].Select("Sid='" + userInfo.Sid?.Replace("'", "''") + "'");
                            if (migrateRows != null && migrateRows.Length > 0)
                            {
                                // 該当する行があるので、更新する
                                foreach (DataRow dr2 in migrateRows)
                                {
                                    UserShellFolder id = (UserShellFolder)dr2["Id"];
                                    // The row's Id is used as the dictionary key. A stored Id with
                                    // no entry in the user's dictionary throws, and the catch
                                    // reports that as UserDataSet and ends the merge.
                                    dr2["To"] = userInfo.MigrateUserShellFolders[id]?.To?.ExpandPath;
                                    dr2["From"] = userInfo.MigrateUserShellFolders[id]?.From?.ExpandPath;
                                }
                            }
                        }
                        else
                        {
                            // 該当する行がないので、追加する
                            DataRow dr = xml.Tables["Users"].NewRow();

                            // RecordDate is set only here, when the SID is first recorded.
                            dr["RecordDate"] = DateTime.Now;
                            dr["Sid"] = userInfo.Sid;
                            dr["Name"] = userInfo.Name;
                            dr["DomainName"] = userInfo.DomainName;
                            dr["DisplayName"] = userInfo.DisplayName;
                            dr["AppDataDir"] = userInfo.AppDataDir.ExpandPath;
                            dr["LocalAppDataDir"] = userInfo.LocalAppDataDir.ExpandPath;
                            dr["UserProfileDir"] = userInfo.UserProfileDir.ExpandPath;
                            dr["PsgdUserDataDir"] = userInfo.PsgdUserDataDir.ExpandPath;
                            dr["LastUseTime"] = userInfo.LastUseTime;
                            dr["LastUseOneDriveId"] = userInfo.LastUseOneDriveId;
                            dr["LastUseWorkspaceId"] = userInfo.LastUseWorkspaceId;
                            dr["Migrated"] = userInfo.Migrated;

                            xml.Tables["Users"].Rows.Add(dr);

                            // 移行情報テーブル
                            DataRow[] migrateRows = xml.Tables["MigrateUserShellFolders"].Select("Sid='" + userInfo.Sid?.Replace("'", "''") + "'");
                            if (migrateRows != null && migrateRows.Length > 0)
                            {
                                // Leftover folder rows with this SID are removed before fresh ones
                                // are added, so the file holds only the user's current dictionary
                                // entries.
                                for (int i = migrateRows.Length - 1; i >= 0; i--)
                                {
                                    migrateRows[i].Delete();
                                }
                            }

                            // ワンタイムワークスペーステーブル
                            DataRow[] onetimeRows = xml.Tables["OnetimeUserShellFolders"].Select("Sid='" + userInfo.Sid?.Replace("'", "''") + "'");
                            if (onetimeRows != null && onetimeRows.Length > 0)
                            {
                                for (int i = onetimeRows.Length - 1; i >= 0; i--)
                                {
                                    onetimeRows[i].Delete();
                                }
                            }

                            // AcceptChanges commits the deletions, removing those rows for good,
                            // together with the new Users row, before the folder rows are rebuilt.
                            xml.AcceptChanges();

                            // Both dictionaries must be non-null here; a null one throws and is
                            // reported as UserDataSet.
                            foreach (UserShellFolder id in userInfo.MigrateUserShellFolders.Keys)
                            {
                                DataRow dr2 = xml.Tables["MigrateUserShellFolders"].NewRow();
                                dr2["Sid"] = userInfo.Sid;
                                dr2["Id"] = (int)id;
                                dr2["Name"] = id.ToString();
                                dr2["From"] = userInfo.MigrateUserShellFolders[id]?.From?.ExpandPath;
                                dr2["To"] = userInfo.MigrateUserShellFolders[id]?.To?.ExpandPath;
                                xml.Tables["MigrateUserShellFolders"].Rows.Add(dr2);
                            }

                            foreach (UserShellFolder id in userInfo.OnetimeUserShellFolders.Keys)
                            {
                                DataRow dr2 = xml.Tables["OnetimeUserShellFolders"].NewRow();
                                dr2["Sid"] = userInfo.Sid;
                                dr2["Id"] = (int)id;
                                dr2["Name"] = id.ToString();
                                dr2["Path"] = userInfo.OnetimeUserShellFolders[id]?.ExpandPath;
                                xml.Tables["OnetimeUserShellFolders"].Rows.Add(dr2);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "Save");
                        psgdErr = PsgdErr.UserDataSet;
                        Log.Write(LogLevels.Normal, LogTypes.Error, (int)psgdErr,
                            "Write xml file failed", "Save");
                    }
                    // The first user that fails stops the merge, and the file is then not
                    // rewritten.
                    if (psgdErr != PsgdErr.Success_Start)
                    {
                        break;
                    }
                }
            }

            if (psgdErr == PsgdErr.Success_Start)
            {
                // 元のxmlファイルを作り直す
                try
                {
                    xml.AcceptChanges();

                    // The file is written at most 10 times, 100 ms apart. An attempt counts only
                    // when the write does not throw and Utility.CheckReadXmlFile accepts the
                    // result.
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            xml.WriteXml(xmlpath, XmlWriteMode.WriteSchema);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex, "Save");
                            psgdErr = PsgdErr.XMLFileWrite;
                        }

                        // After a failed write, the else branch changes the code to
                        // XMLFileCorrupted, so a later write that succeeds is still verified. If
                        // all ten attempts fail, XMLFileCorrupted is returned.
                        if (psgdErr != PsgdErr.XMLFileWrite && Utility.CheckReadXmlFile(xmlpath))
                        {
                            psgdErr = PsgdErr.Success_Start;
                            break;
                        }
                        else
                        {
                            psgdErr = PsgdErr.XMLFileCorrupted;
                            Log.Write(LogLevels.Normal, LogTypes.Error, Convert.ToInt32(psgdErr),
                                "XMLfIle is corrupted", "Save");
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "Save");
                    psgdErr = PsgdErr.XMLFileSave;
                    Log.Write(LogLevels.Normal, LogTypes.Error, (int)psgdErr,
                        "Can't change xml value user Info", "Save");
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)psgdErr, null, "Save");
            return psgdErr;
        }
        #endregion

        #region GetUserInfo
        /// <summary>
        /// GetUserInfoメソッド
        /// </summary>
        /// <param name="sid">sid</param>
        public IUserInfo GetUserInfo(string sid)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "sid:" + sid, "GetUserInfo");
            IUserInfo result = null;

            try
            {
                if (sid != null && this.Count > 0)
                {
                    // When no SID matches, First throws and the catch turns that into null, so a
                    // missing user logs an exception entry.
                    result = this.Where(u => string.Compare(u.Sid, sid, true) == 0)?.First();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "GetUserInfo");
                result = null;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, result?.DisplayName, "GetUserInfo");

            return result;
        }
        #endregion

        #region CreateUsersXml
        /// <summary>
        /// CreateUsersXmlメソッド
        /// </summary>
        private DataSet CreateUsersXml()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "CreateUsersXml");
            DataSet xml = null;
            try
            {
                xml = new DataSet("UsersXml");

                // The Users columns are written by Save, and all of them except OneDriveId and
                // WorkspaceId are read back by Load.
                DataTable UsersTable = new DataTable("Users");
                UsersTable.Columns.Add("Sid", typeof(string));
                UsersTable.Columns.Add("Name", typeof(string));
                UsersTable.Columns.Add("DomainName", typeof(string));
                UsersTable.Columns.Add("DisplayName", typeof(string));
                UsersTable.Columns.Add("UserProfileDir", typeof(string));
                UsersTable.Columns.Add("AppDataDir", typeof(string));
                UsersTable.Columns.Add("LocalAppDataDir", typeof(string));
                UsersTable.Columns.Add("PsgdUserDataDir", typeof(string));
                UsersTable.Columns.Add("OneDriveId", typeof(string));
                UsersTable.Columns.Add("WorkspaceId", typeof(string));
                UsersTable.Columns.Add("LastUseTime", typeof(DateTime));
                UsersTable.Columns.Add("LastUseOneDriveId", typeof(string));
                UsersTable.Columns.Add("LastUseWorkspaceId", typeof(string));
                UsersTable.Columns.Add("Migrated", typeof(bool));
                UsersTable.Columns.Add("RecordDate", typeof(DateTime));

                DataTable MigrateUserShellFoldersTable = new DataTable("MigrateUserShellFolders");
                MigrateUserShellFoldersTable.Columns.Add("Sid", typeof(string));
                MigrateUserShellFoldersTable.Columns.Add("Id", typeof(int));
                MigrateUserShellFoldersTable.Columns.Add("Name", typeof(string));
                MigrateUserShellFoldersTable.Columns.Add("From", typeof(string));
                MigrateUserShellFoldersTable.Columns.Add("To", typeof(string));

                DataTable OnetimeUserShellFoldersTable = new DataTable("OnetimeUserShellFolders");
                OnetimeUserShellFoldersTable.Columns.Add("Sid", typeof(string));
                OnetimeUserShellFoldersTable.Columns.Add("Id", typeof(int));
                OnetimeUserShellFoldersTable.Columns.Add("Name", typeof(string));
                OnetimeUserShellFoldersTable.Columns.Add("Path", typeof(string));

                // These table names must match the Contains checks in Load and the table lookups
                // in Save.
                xml.Tables.Add(UsersTable);
                xml.Tables.Add(MigrateUserShellFoldersTable);
                xml.Tables.Add(OnetimeUserShellFoldersTable);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "CreateUsersXml");
                xml = null;
            }
            // The exit log carries -1 when creation failed, with null as the return value.
            Log.Write(LogLevels.Debug, LogTypes.Exit, (xml == null) ? -1 : 0, null, "CreateUsersXml");
            return xml;
        }
        #endregion
    }
}
