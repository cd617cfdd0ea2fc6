/*
 * A serializable record of a workspace: who created it and on which computer, its display and
 * folder names, a description, and an Id that serves as its identity. The constructor fills the
 * creator fields from Env and UserSettings only when all three arguments are non-null.
 * CreateOnetime relies on that to build an otherwise empty instance with a fixed Id.
 * CreateWorkspace prepares every target shell folder listed in an IUserInfo migration map.
 */
using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    [Serializable]
    public class WorkspaceInfo
    {
        public DateTime RecordDate { get; set; }
        public string Id { get; set; }
        public string CreateComputerSid { get; set; } = null;
        public string CreateComputerDomainName { get; set; } = null;
        public string CreateComputerName { get; set; } = null;
        public string CreateUserSid { get; set; } = null;
        public string CreateUserDomainName { get; set; } = null;
        public string CreateUserName { get; set; } = null;
        public string CreateUserDisplayName { get; set; } = null;
        public string DisplayName { get; set; } = null;
        public string FolderName { get; set; } = null;
        public string Description { get; set; } = null;
        public string UserId { get; set; } = null;
        public string FileName { get; set; } = null;
        public bool IsOnetime { get; set; }

        /// <summary>
        /// All or nothing: if any argument is null, every property keeps its default, with null
        /// strings, a default RecordDate and IsOnetime false.
        /// </summary>
        public WorkspaceInfo(string displayName, string folderName, string description)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, $"displayName:{displayName}, folderName:{folderName}, description:{description}", "WorkspaceInfo");
            if ((displayName != null) && (folderName != null) && (description != null))
            {
                RecordDate = DateTime.Now;
                // The "D" format gives 36 characters with hyphens; lowercasing keeps Ids
                // consistent for the case-sensitive comparison in Compare.
                Id = Guid.NewGuid().ToString("D").ToLower();
                CreateComputerSid = Env.Computer.Sid;
                CreateComputerDomainName = Env.Computer.DomainName;
                CreateComputerName = Env.Computer.Name;
                CreateUserSid = Env.User.Sid;
                CreateUserDomainName = Env.User.DomainName;
                CreateUserName = Env.User.Name;
                CreateUserDisplayName = Env.User.DisplayName;
                DisplayName = displayName;
                FolderName = folderName;
                Description = description;
                IsOnetime = false;
                UserId = UserSettings.UserId;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, ".ctor");

        }

        /// <summary>
        /// Equality rests only on Id, compared case-sensitively; two null Ids count as equal, and a
        /// null info throws inside the try and gives false.
        /// </summary>
        public bool Compare(WorkspaceInfo info)
        {
            bool result = true;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Compare");

            try
            {
                if (this.Id != info.Id)
                {
                    result = false;
                }

            }
            catch (Exception excp)
            {
                Log.WriteException(excp.HResult, excp, "Compare");
                result = false;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, result.ToString(), "Compare");
            return result;
        }

        public PsgdErr CreateWorkspace(IUserInfo userInfo)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "CreateWorkspace");
            PsgdErr res = PsgdErr.Success_Start;
            XFile desktopIniFile;
            string desktopIniFileName = "desktop.ini";

            try
            {
                // Each folder has its own try, so a failure is logged and the remaining folders
                // still run; res changes only if enumerating the collection itself throws.
                foreach (var sFolder in userInfo.MigrateUserShellFolders)
                {
                    try
                    {
                        if (! sFolder.Value.To.Exists)
                        {
                            sFolder.Value.To.Create();
                        }

                        // The source folder's desktop.ini, if present, is copied over any existing
                        // one in the target.
                        desktopIniFile = new XFile($@"{sFolder.Value.From.ExpandPathWithoutBackslash}\{desktopIniFileName}");
                        if (desktopIniFile.Exists)
                        {
                            System.IO.File.Copy(desktopIniFile.ExpandPath, $@"{sFolder.Value.To.ExpandPathWithoutBackslash}\{desktopIniFileName}", true);
                        }


                        Win32API.FileAttributes attr = Win32API.GetFileAttributes(sFolder.Value.To.ExpandPathWithoutBackslash);
                        // Explorer applies a folder's desktop.ini only when the folder has the
                        // read-only or system attribute, so the target is marked read-only; the
                        // bit is added even when no desktop.ini was copied.
                        attr = attr | Win32API.FileAttributes.Readonly;
                        Win32API.SetFileAttributes(sFolder.Value.To.ExpandPathWithoutBackslash, attr);
                    }
                    catch (Exception excp)
                    {
                        Log.WriteException(excp.HResult, excp, "CreateWorkspace");
                        Log.Write(LogLevels.Debug, LogTypes.Error, (int)res, $"Failed to create ShellFolder {sFolder.Value.To.ExpandPathWithoutBackslash}. {excp.Message} ", "CreateWorkspace");
                    }
                }
            }
            catch (Exception excp)
            {
                Log.WriteException(excp.HResult, excp, "CreateWorkspace");
                res = PsgdErr.Exception_WorkspaceCreate;
                Log.Write(LogLevels.Normal, LogTypes.Error, (int)res, "Create Workspace failed", "CreateWorkspace");
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)res, null, "CreateWorkspace");
            return res;

        }

        /// <summary>
        /// Yields DisplayName, so an instance from CreateOnetime converts to null, and a null
        /// instance throws.
        /// </summary>
        public static implicit operator string(WorkspaceInfo w)
        {
            return w.DisplayName;
        }

        public static WorkspaceInfo CreateOnetime()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "CreateOnetime");
            WorkspaceInfo wInfo = null;

            try
            {
                wInfo = new WorkspaceInfo(null, null, null);
                // Every one-time instance shares this fixed Id, so Compare treats any two of them
                // as equal.
                wInfo.Id = "ONETIME";
                wInfo.IsOnetime = true;
            }
            catch (Exception excp)
            {
                Log.WriteException(excp.HResult, excp, "CreateOnetime");
                wInfo = null;

            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, wInfo?.DisplayName, "CreateOnetime");
            return wInfo;
        }
    }
}
