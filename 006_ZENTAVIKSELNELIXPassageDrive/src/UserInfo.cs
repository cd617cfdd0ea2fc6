/*
 * Holds one user's identity, profile folders and the shell folders to be moved, and prepares
 * per-user "onetime" folders. The constructor fills identity from Env.User and reads the current
 * shell folder paths from the registry into MigrateUserShellFolders. It then derives
 * OnetimeUserShellFolders from the same keys, so the second step depends on the first, and
 * CtorStatus records whether both succeeded. SelectEnv later sets each entry's To path under the
 * chosen account and workspace, and UpdateIgnoreShellFoldersFrom rewrites From paths that lie
 * under ignored roots. CreateOnetimeEnv and DeleteOnetimeEnv build and remove the onetime folders
 * on disk, and most methods report failure by return code after logging.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.IO;
namespace ZENTAVIK.SELNELIX.PassageDrive
{
	[Serializable]
	public class UserInfo : IUserInfo
	{
		/// <summary>
		/// Backing field for Migrated; SetMigrated never turns it back to false.
		/// </summary>
		bool _Migrated = false;

		// Properties
		public bool CtorStatus { get; private set; }

		public DateTime RecordDate { get; set; }

		/// <summary>ユーザーのSid</summary>
		public string Sid { get; set; }

		public string DomainName { get; set; }
		public string Name { get; set; }

		public string DisplayName { get; set; }
		public bool IsAdminUser { get; set; }

		public XDir UserProfileDir { get; set; }

		public XDir AppDataDir { get; set; }

		public XDir LocalAppDataDir { get; set; }

		public XDir PsgdUserDataDir { get; set; }

        public string ProfileFolderName
        {
            get
            {
                Log.Write(LogLevels.Debug, LogTypes.Information, 0, Path.GetFileName(UserProfileDir.ExpandPathWithoutBackslash), "ProfileFolderName");
                return Path.GetFileName(UserProfileDir.ExpandPathWithoutBackslash);
            }
        }

		/// <summary>
		/// After SetMigrateUserShellFoldersFrom this holds one entry per UserShellFolder value.
		/// From is the current location, or null when the registry has no value, and To is filled
		/// by SelectEnv.
		/// </summary>
		public Dictionary<UserShellFolder, MigrateUserShellFolder> MigrateUserShellFolders { get; set; }
        /// <summary>
        /// Becomes true whenever SetMigrateUserShellFoldersFrom finishes without an exception, even
        /// if the registry key was absent and the dictionary is empty; SelectEnv refuses to map
        /// folders while it is false.
        /// </summary>
        public bool IsSetMigrateUserShellFoldersFrom { get; set; }
        public DateTime LastUseTime { get; set; }

		public string LastUseOneDriveId { get; set; }

		public string LastUseWorkspaceId { get; set; }

		/// <summary>
		/// The setter goes through SetMigrated, so assigning false after true has no effect.
		/// </summary>
		public bool Migrated { get { return _Migrated; } set { SetMigrated(value); } }

		public IRemoteStorageAccount RemoteStorageAccount { get; set; }
		public WorkspaceInfo Workspace { get; set; }
		/// <summary>
		/// Built from the keys of MigrateUserShellFolders and stays null if that dictionary was
		/// empty.
		/// </summary>
		public Dictionary<UserShellFolder, XDir> OnetimeUserShellFolders { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public UserInfo(bool _new = true)
		{
			// 0 means success, 1 means reading shell folders failed, 2 means onetime folder setup
			// failed and 3 means an exception; any non-zero value leaves CtorStatus false.
			int result = 0;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "UserInfo");
			try
			{
				IsAdminUser = false;
				RemoteStorageAccount = null;
				Workspace = null;

				// With _new false only the three fields above are set, everything else keeps its
				// default, and CtorStatus still becomes true.
				if (_new)
				{
					RecordDate = DateTime.Now;

					// 初期設定
					Sid = Env.User.Sid;
					DomainName = Env.User.DomainName;
					Name = Env.User.Name;
					DisplayName = Env.User.DisplayName;

					UserProfileDir = new XDir("%USERPROFILE%");
					AppDataDir = new XDir("%APPDATA%");
					LocalAppDataDir = new XDir("%LOCALAPPDATA%");
					PsgdUserDataDir = new XDir(Env.CurrentUserDataDir.Path);
					LastUseTime = default(DateTime);
					LastUseOneDriveId = null;
					LastUseWorkspaceId = null;
                    _Migrated = false;

                    // The onetime folders are derived from the keys of MigrateUserShellFolders, so
                    // they are only set up when reading the shell folders succeeded.
                    if (SetMigrateUserShellFoldersFrom() != 0)
                    {
                        result = 1;
                    }
                    if (result == 0)
                    {
                        if (SetOnetimeUserShellFolders() != 0)
                        {
                            result = 2;
                        }
                    }
					Log.Write(LogLevels.Debug, LogTypes.Information, 0, ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "UserInfo");
				result = 3;
			}
			if (result == 0)
			{
				CtorStatus = true;
			}
			else
			{
				CtorStatus = false;
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, result, null, "UserInfo");
		}

		/// <summary>
		/// Single-line dump of every field, written to the debug log by the constructor; the
		/// dictionaries and XDir values print through their own ToString.
		/// </summary>
		public override string ToString()
		{
			return "Name:" + Name + ", "
				+ "Sid:" + Sid + ", "
				+ String.Format("CtorStatus:{0}, ", CtorStatus)
				+ String.Format("IsAdminUser:{0}, ", IsAdminUser)
				+ "DomainName:" + DomainName + ", "
				+ "DisplayName:" + DisplayName + ", "
				+ String.Format("LastUseTime:{0}, ", LastUseTime)
				+ String.Format("AppDataDir:{0}, ", AppDataDir)
				+ String.Format("UserProfileDir:{0}, ", UserProfileDir)
				+ String.Format("LocalAppDataDir:{0}, ", LocalAppDataDir)
				+ String.Format("PsgdUserDataDir:{0}, ", PsgdUserDataDir)
				+ String.Format("Migrated:{0}, ", Migrated)
				+ String.Format("IsSetMigrateUserShellFoldersFrom:{0}, ", IsSetMigrateUserShellFoldersFrom)
				+ String.Format("MigrateUserShellFolders:{0}, ", MigrateUserShellFolders)
				+ String.Format("OnetimeUserShellFolders:{0}, ", OnetimeUserShellFolders)
				+ String.Format("RecordDate:{0}, ", RecordDate)
				+ String.Format("RemoteStorageAccount:{0}, ", RemoteStorageAccount)
				+ "LastUseOneDriveId:" + LastUseOneDriveId + ", "
				+ "LastUseWorkspaceId:" + LastUseWorkspaceId + ", "
				+ String.Format("Workspace:{0}", Workspace);
		}

		/// <summary>
		/// 移行管理変数への値設定
		/// </summary>
		void SetMigrated(bool migrated)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, migrated.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
			// One-way latch: false can become true, but once true the value stays true whatever is
			// assigned.
			if (_Migrated == false)
			{
				_Migrated = migrated;
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		/// <summary>
		/// OneDriveビジネス/ワークスペースを選択し、移行先のシェルフォルダを設定する
		/// </summary>
		public PsgdErr SelectEnv(IRemoteStorageAccount remoteStorageAccount, WorkspaceInfo workspace)
		{
			// Success_Start doubles as the success code. With either argument null, nothing is
			// changed and Success_Start is returned.
			PsgdErr psgdErr = PsgdErr.Success_Start;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
			if (remoteStorageAccount != null && workspace != null)
			{
                // Without source folders there is nothing to map, so the call fails with
                // AssociateEnvStatus and leaves all state unchanged.
                if (this.IsSetMigrateUserShellFoldersFrom == false)
                {
                    psgdErr = PsgdErr.AssociateEnvStatus;
                    Log.Write(LogLevels.Normal, LogTypes.Error, (int)psgdErr, "Setting Migrate User Shell Folders failed", System.Reflection.MethodBase.GetCurrentMethod().Name);
                }

                if (psgdErr == PsgdErr.Success_Start)
                {
                    try
                    {
                        // Example: a UserFolder expanding to D:\OD and a workspace folder W give
                        // Documents a To of D:\OD\<WORKSPACE_ROOT_FOLDERNAME>\W\Documents, where
                        // the last segment is the key's enum name.
                        var workspacedir = remoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME;
                        foreach (var key in this.MigrateUserShellFolders.Keys)
                        {
                            MigrateUserShellFolders[key].To = new XDir(workspacedir + "\\" + workspace.FolderName + "\\" + key.ToString());
                        }

                        // The account, workspace and last-use fields are stored only after every
                        // To path is set. If the loop throws they keep their previous values, some
                        // To paths may already be overwritten, and the result is MigrateFolderSet.
                        this.RemoteStorageAccount = remoteStorageAccount;
                        this.Workspace = workspace;

                        LastUseTime = DateTime.Now;
                        LastUseOneDriveId = remoteStorageAccount.Id;
                        LastUseWorkspaceId = workspace.Id;
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, System.Reflection.MethodBase.GetCurrentMethod().Name);
                        psgdErr = PsgdErr.MigrateFolderSet;
                        Log.Write(LogLevels.Normal, LogTypes.Error, (int)psgdErr, "Setting destination folder to Migrate user shell folders failed", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    }
                }

                // These calls act on the object just stored in RemoteStorageAccount, which is the
                // same object the caller passed in.
                if (psgdErr == PsgdErr.Success_Start && Env.IsUsingEphemeralDrive && workspace.IsOnetime)
				{
					// テンポラリドライブの場合、OneDrive情報を保存しない
					RemoteStorageAccount.RestoreRemoteStoragePath("");
					RemoteStorageAccount.Reset();
				}
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)psgdErr, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
			return psgdErr;
		}

		/// <summary>
		/// Rebuilds the dictionary on every call from the per-user "Shell Folders" key, adding one
		/// entry per UserShellFolder value in enum order.
		/// </summary>
		public int SetMigrateUserShellFoldersFrom ()
		{
			int result = 0;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
			try
			{
				MigrateUserShellFolders = new Dictionary<UserShellFolder, MigrateUserShellFolder>();
				using (var userShellFoldersRegKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders"))
				{
					if (userShellFoldersRegKey != null)
					{
						foreach (UserShellFolder userShellFolder in Enum.GetValues(typeof(UserShellFolder)))
						{
							string valueName = null;
							// Three folders are read from GUID-named values and the rest from
							// named values. An enum member not matched here keeps a null value
							// name and gets a null From.
							if (userShellFolder == UserShellFolder.Downloads)
							{
								valueName = "{374DE290-123F-4565-9164-39C4925E467B}";
							}
							else if (userShellFolder == UserShellFolder.SavedGames)
							{
								valueName = "{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}";
							}
							else if (userShellFolder == UserShellFolder.Contacts)
							{
								valueName = "{56784854-C6CB-462B-8169-88E350ACB882}";
							}
							else if (userShellFolder == UserShellFolder.Desktop)
							{
								valueName = "Desktop";
							}
							else if (userShellFolder == UserShellFolder.Favorites)
							{
								valueName = "Favorites";
							}
							else if (userShellFolder == UserShellFolder.Music)
							{
								valueName = "My Music";
							}
							else if (userShellFolder == UserShellFolder.Pictures)
							{
								valueName = "My Pictures";
							}
							else if (userShellFolder == UserShellFolder.Videos)
							{
								valueName = "My Video";
							}
							else if (userShellFolder == UserShellFolder.Documents)
							{
								valueName = "Personal";
							}
							string fromPath = null;
							if(valueName != null)
							{
								fromPath = userShellFoldersRegKey.GetValue(valueName, null)?.ToString();
							}
							XDir _migrateUserShellFoldersFromDir = null;
							if (fromPath != null)
							{
								_migrateUserShellFoldersFromDir = new XDir(fromPath);
							}
							// Entries are added even when the registry value is missing, so later
							// code must cope with From being null.
							MigrateUserShellFolders.Add(userShellFolder, new MigrateUserShellFolder { From = _migrateUserShellFoldersFromDir, To = null });
							Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetMigrateUserShellFoldersFrom " + valueName + "=" + fromPath, System.Reflection.MethodBase.GetCurrentMethod().Name);
						}
					}
				}
				// Also reached when the key could not be opened, which leaves an empty dictionary
				// still marked as set.
				IsSetMigrateUserShellFoldersFrom = true;
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
				result = 1;
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, result, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
			return (result);
		}

        /// <summary>
        /// Opens "User Shell Folders" (not "Shell Folders") for writing and deletes two GUID-named
        /// values whose paths start with ignorePath, compared case-insensitively. Any exception,
        /// including an absent key or value, is logged and yields ShellFolderNotExist. A failure on
        /// the first value means the second is not examined.
        /// </summary>
        public PsgdErr CleanupShellFoldersOneDriveBackup(string ignorePath)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
            PsgdErr psgdErr = PsgdErr.Success_Start;
            using (var userShellFoldersRegKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders", true))
            {
                string fromPath = null;
                try
                {
                    var valueName = "{AB5FB87B-7CE2-4F83-915D-550846C9537B}";
                    fromPath = userShellFoldersRegKey.GetValue(valueName, null)?.ToString();
                    if (fromPath.StartsWith(ignorePath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Information, 0, "Ignore target name:" + valueName + ", path:" + fromPath, System.Reflection.MethodBase.GetCurrentMethod().Name);
                        userShellFoldersRegKey.DeleteValue(valueName);
                    }

                    valueName = "{B7BEDE81-DF94-4682-A7D8-57A52620B86F}";
                    fromPath = userShellFoldersRegKey.GetValue(valueName, null)?.ToString();
                    if (fromPath.StartsWith(ignorePath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Information, 0, "Ignore target name:" + valueName + ", path:" + fromPath, System.Reflection.MethodBase.GetCurrentMethod().Name);
                        userShellFoldersRegKey.DeleteValue(valueName);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    psgdErr = PsgdErr.ShellFolderNotExist;
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)psgdErr, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
            return (psgdErr);
        }

        /// <summary>
        /// For each ignored root, every From path starting with it (case-insensitive prefix) is
        /// replaced by the default folder under the user profile. For example, D:\Sync\Pictures
        /// with ignorePath D:\Sync becomes &lt;profile&gt;\Pictures. Only From changes; To is left
        /// as it was.
        /// </summary>
        public PsgdErr UpdateIgnoreShellFoldersFrom(string[] ignorePathList, bool create)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
            PsgdErr psgdErr = PsgdErr.Success_Start;
            try
            {
                foreach (string ignorePath in ignorePathList)
                {
                    Log.Write(LogLevels.Debug, LogTypes.Information, 0, "Ignore target path:" + ignorePath, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    foreach (var key in this.MigrateUserShellFolders.Keys)
                    {
                        // Entries with a null From are skipped; the others are compared through
                        // their string form.
                        var checkPath = MigrateUserShellFolders[key].From == null ? null : (string)MigrateUserShellFolders[key].From;
                        Log.Write(LogLevels.Debug, LogTypes.Information, 0, "check path:" + checkPath, System.Reflection.MethodBase.GetCurrentMethod().Name);
                        if (checkPath != null && checkPath.StartsWith(ignorePath, StringComparison.CurrentCultureIgnoreCase))
                        {
                            string replacePath = null;
                            switch (key)
                            {
                                case UserShellFolder.Downloads:
                                    replacePath = this.UserProfileDir.ExpandPathWithoutBackslash + "\\Downloads";
                                    break;
                                case UserShellFolder.SavedGames:
                                    replacePath = this.UserProfileDir.ExpandPathWithoutBackslash + "\\Saved Games";
                                    break;
                                case UserShellFolder.Contacts:
                                    replacePath = this.UserProfileDir.ExpandPathWithoutBackslash + "\\Contacts";
                                    break;
                                case UserShellFolder.Desktop:
                                    replacePath = this.UserProfileDir.ExpandPathWithoutBackslash + "\\Desktop";
                                    break;
                                case UserShellFolder.Favorites:
                                    replacePath = this.UserProfileDir.ExpandPathWithoutBackslash + "\\Favorites";
                                    break;
                                case UserShellFolder.Music:
                                    replacePath = this.UserProfileDir.ExpandPathWithoutBackslash + "\\Music";
                                    break;
                                case UserShellFolder.Pictures:
                                    replacePath = this.UserProfileDir.ExpandPathWithoutBackslash + "\\Pictures";
                                    // Pictures also triggers the registry cleanup for the same
                                    // root, and that call's return value is ignored.
                                    CleanupShellFoldersOneDriveBackup(ignorePath);
                                    break;
                                case UserShellFolder.Videos:
                                    replacePath = this.UserProfileDir.ExpandPathWithoutBackslash + "\\Videos";
                                    break;
                                case UserShellFolder.Documents:
                                    replacePath = this.UserProfileDir.ExpandPathWithoutBackslash + "\\Documents";
                                    break;
                            }
                            Log.Write(LogLevels.Normal, LogTypes.Information, 0, "Ignore path:" + checkPath + " -> " + replacePath, System.Reflection.MethodBase.GetCurrentMethod().Name);
                            // Later ignore paths in the list are tested against this replaced
                            // value, since the inner loop rereads From on each pass.
                            MigrateUserShellFolders[key].From = new XDir(replacePath);
                            // With create true, any missing replacement folder is also made on
                            // disk.
                            if (create)
                            {
                                if (MigrateUserShellFolders[key].From.Exists == false)
                                {
                                    MigrateUserShellFolders[key].From.Create();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
                psgdErr = PsgdErr.UserDataSet;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)psgdErr, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
            return (psgdErr);
        }

        int SetOnetimeUserShellFolders()
		{
			int result = 0;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
			try
			{
				// 一時的なユーザーフォルダを設定する
				string _user_root;
				// Only on the ephemeral drive with IsOnetimeFixedPath false does the root move to
				// the sync drive. For example, when DriveLetter is Z: and the path type is Sid,
				// the root is Z:\<Sid>\OnetimeWorkspace; otherwise it is
				// <CurrentUserDataDir>\OnetimeWorkspace.
				if (Env.IsUsingEphemeralDrive)
				{
					// テンポラリドライブの場合
					// テンポラリドライブに保存する
					_user_root = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + "\\OnetimeWorkspace";
					if (!Settings.IsOnetimeFixedPath)
					{
						_user_root = SyncDriveUserRootPath + "\\OnetimeWorkspace";
					}
				}
				else
				{
					_user_root = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + "\\OnetimeWorkspace";
				}
				// The dictionary is created only when there is at least one key. Add throws on a
				// key already present, and the catch turns that into result 1.
				foreach (UserShellFolder userShellFolder in MigrateUserShellFolders.Keys)
				{
					if (OnetimeUserShellFolders == null)
					{
						OnetimeUserShellFolders = new Dictionary<UserShellFolder, XDir>();
					}
					OnetimeUserShellFolders.Add(userShellFolder, new XDir(_user_root.TrimEnd('\\') + "\\" + userShellFolder.ToString()));
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
				result = 1;
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, result, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
			return (result);
		}

		/// <summary>
		/// Deletes each onetime folder recursively. A failure on one folder sets result 1, but the
		/// loop continues with the rest.
		/// </summary>
		public int DeleteOnetimeEnv()
		{
			int result = 0;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
			if (OnetimeUserShellFolders != null)
			{
				foreach (UserShellFolder userShellFolder in OnetimeUserShellFolders.Keys)
				{
					try
					{
						string folder = this.OnetimeUserShellFolders[userShellFolder].ExpandPathWithoutBackslash;
						if (Directory.Exists(folder))
						{
							// The read-only bit that CreateOnetimeEnv puts on the folder itself is
							// cleared first.
							Win32API.FileAttributes attr = Win32API.GetFileAttributes(folder);
							attr = attr & ~Win32API.FileAttributes.Readonly;
							Win32API.SetFileAttributes(folder, attr);
							// Up to three silent attempts; the loop stops as soon as the folder is
							// gone.
							for (int i = 0; i < 3; i++)
							{
								try
								{
									Directory.Delete(folder, true);
								}
								catch (Exception)
								{
								}
								if (Directory.Exists(folder) == false)
								{
									break;
								}
							}
							// Final attempt after Utility clears read-only attributes. This
							// attempt's exception is not swallowed, so it reaches the per-folder
							// catch.
							if (Directory.Exists(folder) == true)
							{
								Utility.RemoveReadonlyAttribute(folder);
								Directory.Delete(folder, true);
							}
						}
					}
					catch (Exception ex)
					{
						Log.WriteException(ex.HResult, ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
						result = 1;
					}
				}
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, result, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
			return (result);
		}

		/// <summary>
		/// Works in two phases: create each onetime folder and mark it read-only, then copy
		/// desktop.ini from the matching source folder. A missing dictionary returns
		/// OnetimeUserShellFolder without touching disk, and a failure in the first phase
		/// (OnetimeEnviromentCreate) skips the second.
		/// </summary>
		public PsgdErr CreateOnetimeEnv()
		{
			PsgdErr ret = PsgdErr.Success_Start;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
			if (OnetimeUserShellFolders == null)
			{
				ret = PsgdErr.OnetimeUserShellFolder;
			}
			if (ret == PsgdErr.Success_Start)
			{
				try
				{
					foreach (UserShellFolder userShellFolder in OnetimeUserShellFolders.Keys)
					{
						if (OnetimeUserShellFolders[userShellFolder].Exists == false)
						{
							// フォルダが存在しなければ作成する
							OnetimeUserShellFolders[userShellFolder].Create();
						}
						string folder = OnetimeUserShellFolders[userShellFolder].ExpandPathWithoutBackslash;
						Win32API.FileAttributes attr = Win32API.GetFileAttributes(folder);
						// Adds Readonly to the existing attributes rather than replacing them;
						// DeleteOnetimeEnv removes it again before deleting.
						Win32API.SetFileAttributes(folder, attr | Win32API.FileAttributes.Readonly);
					}
				}
				catch (Exception ex)
				{
					Log.WriteException(ex.HResult, ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
					ret = PsgdErr.OnetimeEnviromentCreate;
				}
			}
			if (ret == PsgdErr.Success_Start)
			{
				try
				{
					foreach (UserShellFolder userShellFolder in OnetimeUserShellFolders.Keys)
					{
						// Indexing MigrateUserShellFolders with these keys works because the
						// onetime keys were taken from it; folders with no source are skipped.
						if (MigrateUserShellFolders[userShellFolder].From == null)
						{
							continue;
						}
						string srcDesktopIni = MigrateUserShellFolders[userShellFolder].From.ExpandPathWithoutBackslash + "\\desktop.ini";
						string dstDesktopIni = OnetimeUserShellFolders[userShellFolder].ExpandPathWithoutBackslash + "\\desktop.ini";
						if (File.Exists(srcDesktopIni))
						{
							// Overwrites any desktop.ini already in the destination folder.
							File.Copy(srcDesktopIni, dstDesktopIni, true);
						}
					}
				}
				catch (Exception ex)
				{
					Log.WriteException(ex.HResult, ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
					ret = PsgdErr.OnetimeInfomationSetting;
				}
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
			return ret;
		}


		/// <summary>
		/// ユーザー名で出力する
		/// </summary>
		public static implicit operator string(UserInfo u)
		{
			// Lets a UserInfo stand wherever a string is expected, giving its Name.
			return u.Name;
		}

		public string SyncDriveUserRootPath
		{
			get
			{
				var _syncDriveUserRootPath = EphemeralDrive.DriveLetter + "\\";
				if (Settings.SystemSyncFolderPathType == SyncFolderPathType.Sid)
				{
					_syncDriveUserRootPath += Sid;
				}
				else
				{
					_syncDriveUserRootPath += ProfileFolderName;
				}
				return _syncDriveUserRootPath;
			}
		}
	}
}
