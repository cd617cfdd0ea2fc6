/*
 * Holds the list of workspaces available to one remote storage account and keeps it in step with
 * XML files in the account's workspace root folder. The constructor chooses a file name for this
 * computer and user, then fills the list either from XML files (multi-workspace mode with an info
 * file) or with one fixed workspace taken from Env. Load reads the user's own file first and then
 * merges every other valid workspace-*.xml file in the same folder into one DataSet. Each row is
 * passed through Add, which drops duplicates. Save writes each workspace back to the file named in
 * its FileName, updating or inserting a row keyed by Id and UserId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// The class extends List&lt;WorkspaceInfo&gt;, so callers can use it as a list. Only calls
    /// made through this type get the duplicate filtering in Add.
    /// </summary>
    public class Workspaces : List<WorkspaceInfo>
    {
        #region Property
        /// <summary>
        /// Constructor Status
        /// </summary>
        public bool CtorStatus { get; set; }

        /// <summary>
        /// RemoteStorageAccount
        /// </summary>
        public IRemoteStorageAccount RemoteStorageAccount { get; private set; } = null;

        /// <summary>
        /// WOP login user worksacce file name
        /// </summary>
        public string WorkspaceFileName { get; private set; } = null;

        /// <summary>
        /// WOP login user worksacce file search spec
        /// </summary>
        public string WorkspaceSearchFileName { get; private set; } = null;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public Workspaces(IRemoteStorageAccount remoteStorageAccount)
        {
            // The ret codes only set CtorStatus: 1 means no account, 2 means no file name could be
            // built, and 3 means loading failed. Callers must check CtorStatus, because the
            // constructor does not throw on these failures.
            int ret = 0;
            if (remoteStorageAccount == null) Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "remoteStorageAccount[<null>]", nameof(Workspaces));
            else Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "remoteStorageAccount.DisplayName[" + remoteStorageAccount.DisplayName + "] remoteStorageAccount.UserEmail[" + remoteStorageAccount.UserEmail + "] remoteStorageAccount.UserFolder[" + remoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "]", nameof(Workspaces));

            if (remoteStorageAccount == null)
            {
                ret = 1;
            }

            if (ret == 0)
            {
                RemoteStorageAccount = remoteStorageAccount;
                // The file name depends on UserSettings.UserId and the computer name, so two
                // computers or two users sharing the folder write to different files.
                WorkspaceFileName = GetWorkspaceFileName(UserSettings.UserId);
                WorkspaceSearchFileName = GetWorkspaceSearchFileName();
                if (WorkspaceFileName == null || WorkspaceSearchFileName == null)
                {
                    ret = 2;
                }
            }

            if (ret == 0)
            {
                if (Env.WorkspaceModeType == WorkspaceModeType.Multi && RemoteStorageAccount.IsUseWorkspaceInfoFile)
                {
                    if (Load() != 0)
                    {
                        ret = 3;
                    }
                }
                else
                {
                    // LoadFixedWorkspace returns a PsgdErr, and comparing it with 0 counts as
                    // success only when the returned enum value is zero.
                    if (LoadFixedWorkspace() != 0)
                    {
                        ret = 3;
                    }
                }
            }

            if (ret == 0)
                CtorStatus = true;
            else
                CtorStatus = false;
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, string.Format("CtorStatus[{0}]", CtorStatus), nameof(Workspaces));
        }

        #region Public
        /// <summary>
        /// Add
        /// </summary>
        public void Add(WorkspaceInfo workspaceInfo)
        {
            // This Add hides List.Add rather than overriding it. Code that holds the object as
            // List<WorkspaceInfo> or IList<WorkspaceInfo> reaches the base method and skips the
            // checks below.
            if (workspaceInfo != null) Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "workspaceInfo.DisplayName[" + workspaceInfo.DisplayName + "] workspaceInfo.FileName[" + workspaceInfo.FileName + "]", nameof(Add));
            else Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "workspaceInfo[<null>]", nameof(Add));

            if (workspaceInfo == null)
                return;

            // A workspace without an Id is dropped without any error being logged.
            if (workspaceInfo.Id == null)
                return;
            try
            {
                // Check Duplicate
                IEnumerable<WorkspaceInfo> matches = from w in this
                                                    where string.Compare(w.Id, workspaceInfo.Id, true) == 0
                                                    || string.Compare(w.FolderName, workspaceInfo.FolderName, true) == 0
                                                    select w;
                if (matches != null)
                {
                    if (matches.Count() > 0)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // If the duplicate check throws, the item is still added below.
                Log.WriteException(ex.HResult, ex, nameof(Add));
            }
            base.Add(workspaceInfo);
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, nameof(Add));
        }

        /// <summary>
        /// FindId
        /// </summary>
        public WorkspaceInfo FindId(string id)
        {
            // Returns the first workspace whose Id matches, ignoring case, or null.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(FindId));
            WorkspaceInfo retObj = null;
            try
            {
                IEnumerable<WorkspaceInfo> matches = from w in this
                                                    where string.Compare(w.Id, id, true) == 0
                                                    select w;
                if (matches != null)
                {
                    // First throws InvalidOperationException when nothing matches, and the catch
                    // turns that into null. So null means either no match or an error, and each
                    // miss also writes an exception to the log.
                    retObj = matches.First();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(FindId));
                retObj = null;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, retObj?.DisplayName, nameof(FindId));
            return retObj;
        }

        /// <summary>
        /// FindFolderName
        /// </summary>
        public WorkspaceInfo FindFolderName(string folderName)
        {
            // Same lookup as FindId, by FolderName.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(FindFolderName));
            WorkspaceInfo retObj = null;
            try
            {
                IEnumerable<WorkspaceInfo> matches = from w in this
                                                    where string.Compare(w.FolderName, folderName, true) == 0
                                                    select w;
                if (matches != null)
                {
                    retObj = matches.First();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(FindFolderName));
                retObj = null;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, retObj?.DisplayName, nameof(FindFolderName));
            return retObj;
        }

        /// <summary>
        /// FindDisplayName
        /// </summary>
        public WorkspaceInfo FindDisplayName(string displayName)
        {
            // Same lookup as FindId, by DisplayName.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(FindDisplayName));
            WorkspaceInfo retObj = null;
            try
            {
                IEnumerable<WorkspaceInfo> matches = from w in this
                                                    where string.Compare(w.DisplayName, displayName, true) == 0
                                                    select w;
                if (matches != null)
                {
                    retObj = matches.First();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(FindDisplayName));
                retObj = null;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, retObj?.DisplayName, nameof(FindDisplayName));
            return retObj;
        }

        /// <summary>
        /// Can not remove Onetime workspace permanently, if is it removed workspace list will be empty.
        /// </summary>
        /// <returns></returns>
        public int Load()
        {
            // Return codes: 0 success, 3 when the user's own file cannot be parsed, and 6 when
            // converting rows fails. A missing own file is not an error and leaves the DataSet
            // empty before the other files are merged in.
            int ret = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(Load));

            if (RemoteStorageAccount == null) ret = 1;
            if (RemoteStorageAccount.UserFolder == null || RemoteStorageAccount.UserFolder.Path == null) ret = 2;

            // Read Workspace configuration file
            string filePath = RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME + "\\" + WorkspaceFileName;

            DataSet ds = new DataSet("WorkspacesXml");
            if (System.IO.File.Exists(filePath))
            {
                try
                {
                    ds.ReadXml(filePath, XmlReadMode.ReadSchema);

                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, nameof(Load));
                    ret = 3;
                    Log.Write(LogLevels.Normal, LogTypes.Error, ret, "filePath[" + filePath + "]", nameof(Load));
                }
            }
            // Read other workspace configuration file(file name is not WorkspaceFileName)
            if (ret == 0)
            {
                // Merges other valid workspace files into the same DataSet. Its return value is
                // not checked, so a failure there only means fewer rows are loaded.
                LoadOtherWorkspaces(ds, filePath);
            }

            if (ret == 0)
            {
                try
                {
                    if (ds != null 
                        && ds.Tables != null
                        && ds.Tables.Contains("Workspaces") == true
                        && ds.Tables["Workspaces"].Rows != null
                        && ds.Tables["Workspaces"].Rows.Count > 0)
                    {
                        // Rows are added in table order, and the rows of the user's own file were
                        // read first. Because of the duplicate rule in Add, those rows win over
                        // rows from other files that have the same Id or FolderName.
                        foreach (DataRow row in ds.Tables["Workspaces"].Rows)
                        {
                            WorkspaceInfo info = new WorkspaceInfo(null, null, null);
                            // The direct cast throws when RecordDate is DBNull. The catch then
                            // returns 6, and rows already added stay in the list.
                            info.RecordDate = (DateTime)row["RecordDate"];
                            info.Id = row["Id"].ToString();
                            info.CreateComputerSid = row["CreateComputerSid"].ToString();
                            info.CreateComputerDomainName = row["CreateComputerDomainName"].ToString();
                            info.CreateComputerName = row["CreateComputerName"].ToString();
                            info.CreateUserSid = row["CreateUserSid"].ToString();
                            info.CreateUserDomainName = row["CreateUserDomainName"].ToString();
                            info.CreateUserName = row["CreateUserName"].ToString();
                            info.CreateUserDisplayName = row["CreateUserDisplayName"].ToString();
                            info.DisplayName = row["DisplayName"].ToString();
                            info.FolderName = row["FolderName"].ToString();
                            info.Description = row["Description"].ToString();
                            info.UserId = row["UserId"].ToString();
                            info.FileName = row["FileName"].ToString();
                            // Only an Id equal to ONETIME, ignoring case, marks the one-time
                            // workspace; every other Id is a regular workspace.
                            if (String.Compare(info.Id, "ONETIME", true) != 0)
                            {
                                info.IsOnetime = false;
                            }
                            else
                            {
                                info.IsOnetime = true;
                            }
                            Add(info);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, nameof(Load));
                    ret = 6;
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(Load));
            return ret;
        }

        /// <summary>
        /// LoadFixedWorkspace
        /// </summary>
        public PsgdErr LoadFixedWorkspace()
        {
            // Used when workspaces are not read from files. It adds one workspace whose display
            // name, folder name and Id all come from Env.WorkspaceName.
            PsgdErr err = PsgdErr.Success_Start;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(LoadFixedWorkspace));

            // Account info
            if (RemoteStorageAccount == null) err = PsgdErr.StorageAccountNotExist;

            try
            {
                WorkspaceInfo w = new WorkspaceInfo(Env.WorkspaceName, Env.WorkspaceName, "");
                w.Id = Env.WorkspaceName;
                Add(w);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(LoadFixedWorkspace));
                err = PsgdErr.WorkspaceCreate;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err, null, nameof(LoadFixedWorkspace));
            return err;
        }

        /// <summary>
        /// LoadOtherWorkspaces
        /// </summary>
        private int LoadOtherWorkspaces(DataSet ds, string exclusionFile)
        {
            int ret = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(LoadOtherWorkspaces));

            if (ds == null)
            {
                ret = 1;
            }
            if (ret == 0)
            {
                try
                {
                    // SearchOption.TopDirectoryOnly
                    var fileList = System.IO.Directory.GetFiles(RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME, WorkspaceSearchFileName);
                    if (fileList != null && fileList.Length > 0)
                    {
                        int rc = 0;
                        foreach (string f in fileList)
                        {
                            // The user's own file has already been read by Load. Both paths are
                            // built from the same ExpandPathWithoutBackslash prefix, so a
                            // case-insensitive compare of full paths is enough to exclude it.
                            if (String.Compare(f, exclusionFile, true) != 0)
                            {
                                rc = IsWorkspaceFile(f);
                                // IsWorkspaceFile returns 1 when the file's first row names the
                                // file itself, and then the file is merged. It returns 0 when the
                                // row names another file, and then the file is deleted. It returns
                                // 2 when the name cannot be read, and then the file is left alone.
                                // For example, a copy saved as workspace-pc1-u1.xml whose row says
                                // workspace-pc2-u1.xml returns 0.
                                if (rc == 1)
                                {
                                    // ReadXml into an existing DataSet adds these rows to those
                                    // already loaded. A parse error here leaves this loop through
                                    // the outer catch and skips the remaining files.
                                    ds.ReadXml(f, XmlReadMode.ReadSchema);
                                }
                                else if (rc == 0)
                                {
                                    // invalid file so delete
                                    try
                                    {
                                        System.IO.File.Delete(f);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteException(ex.HResult, ex, nameof(LoadOtherWorkspaces));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, nameof(LoadOtherWorkspaces));
                    ret = 2;
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(LoadOtherWorkspaces));
            return ret;
        }

        /// <summary>
        /// Save
        /// </summary>
        /// <returns></returns>
        public PsgdErr Save()
        {
            // Returns success without writing when the current user is the system account or when
            // the account does not use an info file. Otherwise it returns WorkspaceCreate as soon
            // as one workspace fails to save, and the workspaces after it are not saved.
            PsgdErr err = PsgdErr.Success_Start;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(Save));
            if (Env.User.IsSystem)
            {
                return PsgdErr.Success_Start;
            }
            if (RemoteStorageAccount?.IsUseWorkspaceInfoFile == false)
            {
                return PsgdErr.Success_Start;
            }
            if (RemoteStorageAccount == null)
            {
                err = PsgdErr.StorageAccountNotExist;
                Log.Write(LogLevels.Normal, LogTypes.Error, (int)err, "RemoteStorageAccount does not exist", nameof(Save));
            }
            if (RemoteStorageAccount.UserFolder == null || RemoteStorageAccount.UserFolder.Path == null)
            {
                err = PsgdErr.UserFolderNotFound;
                Log.Write(LogLevels.Normal, LogTypes.Error, (int)err, "UserFolder or UserFolder path does not exist", nameof(Save));
            }

            string workspaceRootDir = RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME;
            if (Count > 0)
            {
                foreach (WorkspaceInfo info in this)
                {
                    // A workspace with no FileName is given this user's file name. The assignment
                    // stays on the WorkspaceInfo, so later saves use the same file.
                    if (info.FileName == null || info.FileName.Length <= 0)
                    {
                        info.FileName = WorkspaceFileName;
                    }
                    string filePath = workspaceRootDir + "\\" + info.FileName;
                    if (Save(info, filePath) != 0)
                    {
                        err = PsgdErr.WorkspaceCreate;
                        break;
                    }
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err, null, nameof(Save));
            return err;
        }

        /// <summary>
        /// Save
        /// </summary>
        public int Save(WorkspaceInfo info, string filePath)
        {
            // Return codes: 1 when the existing file cannot be parsed (nothing is written then), 2
            // when a new DataSet cannot be built, 3 when updating the row fails, 5 when the file
            // still fails the read-back check after 10 attempts, and 6 for other write errors.
            int ret = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(Save));
            string workspaceRootDir = RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME;
            // Read Existing Workspace configuration file
            DataSet ds = null;
            if (ret == 0)
            {
                if (System.IO.File.Exists(filePath))
                {
                    try
                    {
                        ds = new DataSet("WorkspacesXml");
                        ds.ReadXml(filePath, XmlReadMode.ReadSchema);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, nameof(Save));
                        ret = 1;
                        Log.Write(LogLevels.Normal, LogTypes.Error, ret, "filePath[" + filePath + "]", nameof(Save));
                    }
                }
                else
                {
                    // A missing file starts from an empty DataSet whose columns match what Load
                    // reads.
                    ds = CreateWorkspacesXml();
                    if (ds == null)
                    {
                        ret = 2;
                    }
                }
            }

            if (ret == 0)
            {
                if (Directory.Exists(workspaceRootDir) == false)
                {
                    Directory.CreateDirectory(workspaceRootDir);
                }
            }

            if (ret == 0)
            {
                try
                {
                    // Add a common workspace to the xml file.
                    // For Windows 10x64 Japanese UI, ds.WriteXml(filePath, XmlWriteMode.WriteSchema) resulted in "illegal characters" Exception
                    // Work around for the issue. Check updated table data if it does not have row with workspace-*.xml, Add update table data

                    string Filter = "Id = '" + info.Id?.Replace("'", "''") + "' and UserId = '" + info.UserId?.Replace("'", "''") + "'";
                    DataRow[] rows = ds.Tables["Workspaces"].Select(Filter);

                    if (rows != null && rows.Length > 0)
                    {
                        // An existing row keeps its RecordDate, Id and FileName; only the
                        // descriptive fields are overwritten.
                        rows[0]["CreateComputerSid"] = info.CreateComputerSid;
                        rows[0]["CreateComputerDomainName"] = info.CreateComputerDomainName;
                        rows[0]["CreateComputerName"] = info.CreateComputerName;
                        rows[0]["CreateUserSid"] = info.CreateUserSid;
                        rows[0]["CreateUserDomainName"] = info.CreateUserDomainName;
                        rows[0]["CreateUserName"] = info.CreateUserName;
                        rows[0]["CreateUserDisplayName"] = info.CreateUserDisplayName;
                        rows[0]["DisplayName"] = info.DisplayName;
                        rows[0]["FolderName"] = info.FolderName;
                        rows[0]["Description"] = info.Description;
                        rows[0]["UserId"] = info.UserId;
                    }
                    else
                    {
                        DataRow row = ds.Tables["Workspaces"].NewRow();
                        // RecordDate is set only when a row is first created, and it uses the
                        // local time.
                        row["RecordDate"] = DateTime.Now;
                        row["Id"] = info.Id;
                        row["CreateComputerSid"] = info.CreateComputerSid;
                        row["CreateComputerDomainName"] = info.CreateComputerDomainName;
                        row["CreateComputerName"] = info.CreateComputerName;
                        row["CreateUserSid"] = info.CreateUserSid;
                        row["CreateUserDomainName"] = info.CreateUserDomainName;
                        row["CreateUserName"] = info.CreateUserName;
                        row["CreateUserDisplayName"] = info.CreateUserDisplayName;
                        row["DisplayName"] = info.DisplayName;
                        row["FolderName"] = info.FolderName;
                        row["Description"] = info.Description;
                        row["UserId"] = info.UserId;
                        row["FileName"] = info.FileName;
                        ds.Tables["Workspaces"].Rows.Add(row);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, nameof(Save));
                    ret = 3;
                }
            }

            if (ret == 0)
            {
                try
                {
                    // AcceptChanges marks every row as unchanged before the DataSet is written
                    // out.
                    ds.AcceptChanges();
                    // Up to 10 write attempts, with a 100 ms pause after each failed check, so
                    // about one second in the worst case. Success is decided only by whether
                    // Utility.CheckReadXmlFile accepts the file afterwards, not by whether the
                    // write threw.
                    for (int loop = 0; loop < 10; loop++)
                    {
                        try
                        {
                            // Write workspaces information into xml
                            ds.WriteXml(filePath, XmlWriteMode.WriteSchema);
                            // Pin workspaces file to Local
                            Win32API.FileAttributes attributes = Win32API.GetFileAttributes(filePath);
                            // The Pinned flag is added to the file's existing attributes, and the
                            // other attributes are kept.
                            attributes |= Win32API.FileAttributes.Pinned;
                            Win32API.SetFileAttributes(filePath, attributes);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex, nameof(Save));
                            ret = 4;
                        }
                        // Check Xml resutl file
                        if (Utility.CheckReadXmlFile(filePath) == true)
                        {
                            ret = 0;
                            break;
                        }
                        else
                        {
                            ret = 5;
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, nameof(Save));
                    ret = 6;
                    Log.Write(LogLevels.Normal, LogTypes.Error, ret, "filePath[" + filePath + "]", nameof(Save));
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(Save));
            return ret;
        }

        /// <summary>
        /// Create Workspaces XML
        /// </summary>
        private DataSet CreateWorkspacesXml()
        {
            // The table and column names must stay identical to those read in Load and written in
            // Save, because files are read back with their written schema.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(CreateWorkspacesXml));
            DataSet ds = null;

            try
            {
                ds = new DataSet("WorkspacesXml");
                DataTable table = new DataTable("Workspaces");
                table.Columns.Add("RecordDate", typeof(DateTime));
                table.Columns.Add("Id", typeof(string));
                table.Columns.Add("CreateComputerSid", typeof(string));
                table.Columns.Add("CreateComputerDomainName", typeof(string));
                table.Columns.Add("CreateComputerName", typeof(string));
                table.Columns.Add("CreateUserSid", typeof(string));
                table.Columns.Add("CreateUserDomainName", typeof(string));
                table.Columns.Add("CreateUserName", typeof(string));
                table.Columns.Add("CreateUserDisplayName", typeof(string));
                table.Columns.Add("DisplayName", typeof(string));
                table.Columns.Add("FolderName", typeof(string));
                table.Columns.Add("Description", typeof(string));
                table.Columns.Add("UserId", typeof(string));
                table.Columns.Add("FileName", typeof(string));
                ds.Tables.Add(table);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(CreateWorkspacesXml));
                ds = null;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, nameof(CreateWorkspacesXml));
            return ds;
        }

        /// <summary>
        /// GetWorkspaceFileName
        /// </summary>
        private string GetWorkspaceFileName(string userId)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(GetWorkspaceFileName));
            string ret = null;
            try
            {
                // A system user with no user id gets a per-computer name such as
                // workspace-pc01.xml. A user id gives workspace-pc01-u1.xml for computer PC01 and
                // id u1, with the computer name lowercased. A null result makes the constructor
                // fail with ret 2.
                if (userId == null)
                {
                    if (Env.User.IsSystem)
                    {
                        ret = "workspace-" + Env.Computer.Name.ToLower() + ".xml";
                    }
                }
                else
                {
                    ret = "workspace-" + Env.Computer.Name.ToLower() + "-" + userId + ".xml";
                }
                ret = Utility.RemoveInvalidFileNameChars(ret);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(GetWorkspaceFileName));
                ret = null;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, ret, nameof(GetWorkspaceFileName));
            return ret;
        }

        /// <summary>
        /// GetWorkspaceSearchFileName
        /// </summary>
        private string GetWorkspaceSearchFileName()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, nameof(GetWorkspaceSearchFileName));
            string ret = null;
            try
            {
                // Gives the pattern workspace-*.xml when the prefix has no characters to remove.
                // Only the prefix is passed through the filter, so the * wildcard is kept.
                ret = Utility.RemoveInvalidFileNameChars("workspace-") + "*.xml";
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(GetWorkspaceSearchFileName));
                ret = null;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, ret, nameof(GetWorkspaceSearchFileName));
            return ret;
        }

        /// <summary>
        /// LoadWorkspaceFileName
        /// </summary>
        private string LoadWorkspaceFileName(string filePath)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "filePath:" + filePath, nameof(LoadWorkspaceFileName));
            string retStr = null;
            try
            {
                // Only the FileName of the first row in the Workspaces table is read. A missing
                // table, no rows, or a DBNull value that makes the string cast throw all give
                // null.
                DataSet ds = new DataSet("Work");
                ds.ReadXml(filePath, XmlReadMode.ReadSchema);
                DataRowCollection rows = ds.Tables["Workspaces"]?.Rows;
                if (rows != null && rows.Count > 0)
                {
                    retStr = (string)rows[0]["FileName"];
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(LoadWorkspaceFileName));
                retStr = null;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, retStr, nameof(LoadWorkspaceFileName));
            return retStr;
        }

        /// <summary>
        /// IsWorkspaceFile
        /// </summary>
        private int IsWorkspaceFile(string filePath)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "filePath:" + filePath, nameof(IsWorkspaceFile));
            int ret = 0;
            int retIs = 0;
            // An empty path sets ret to 2, but the method returns retIs, which stays 0 in that
            // case. ret is only written to the log.
            if (filePath == null || filePath.Length <= 0)
            {
                ret = 2;
            }
            if (ret == 0)
            {
                try
                {
                    string fName = Path.GetFileName(filePath);
                    string fNameFile = LoadWorkspaceFileName(filePath);
                    // If either name is missing, the result is 2, so files whose contents cannot
                    // be read are kept rather than deleted.
                    if (fName != null && fName.Length > 0
                        && fNameFile != null && fNameFile.Length > 0)
                    {
                        if (String.Compare(fNameFile, fName, true) == 0)
                        {
                            retIs = 1;
                        }
                    }
                    else
                    {
                        retIs = 2;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, nameof(IsWorkspaceFile));
                    ret = 2;
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, nameof(IsWorkspaceFile));
            return retIs;
        }
        #endregion
    }
}
