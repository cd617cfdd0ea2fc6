/*
 * Holds one sync-app account's identity and folder layout, and carries out the folder relocation
 * steps for it. ChangeCustomBoxLocation stores the user's sync drive root in BoxLocation and
 * writes it to the current user's registry. ChangeRemoteStoragePath then requires BoxLocation,
 * creates a "Box" folder under the same root and checks the app's registered sync path against
 * BoxLocation. It then either adopts that folder as UserFolder or calls RestoreRemoteStoragePath
 * to remove both registry values again. Assigning UserFolder recomputes WorkspaceManagePath and
 * IsChangedUserFolder, and Reset waits for and then ends the running "Box" processes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{

	/// <summary>
	/// BoxDrive 用户情報
	/// </summary>
	[Serializable]
	public class BoxDriveAccount : IRemoteStorageAccount
	{
		/// <summary>
		/// ユーザKEY
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// Box Drive ユーザID
		/// </summary>
		public string Cid { get; set; }

		/// <summary>
		/// Box Drive テナントID
		/// </summary>
		public string ConfiguredTenantId { get; set; }

		/// <summary>
		/// Box Drive 表示名
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// Box Drive メールアドレス
		/// </summary>
		public string UserEmail { get; set; }

		/// <summary>
		/// Box Location変更
		/// </summary>
		private bool IsChangeBoxLocation { get; set; }

		/// <summary>
		/// フォルダを移動する前のワークスペース管理フォルダのパス
		/// </summary>
		public XDir WorkspaceManagePath { get; set; }

		/// <summary>
		/// ユーザフォルダ
		/// </summary>
		public XDir UserFolder
		{
			get { return _userFolder; }
			set
			{
				// The value is stored only when either side is null or the expanded paths differ
				// ignoring case, so re-assigning the same folder with different letter case leaves
				// WorkspaceManagePath and IsChangedUserFolder untouched.
				if (_userFolder == null || value == null || string.Compare(_userFolder.ExpandPath, value.ExpandPath, true) != 0)
				{
					_userFolder = value;
					if (value != null)
					{
						// Env.WORKSPACE_ROOT_FOLDERNAME is appended directly to the expanded path
						// with no separator added here; assigning null keeps the previous
						// WorkspaceManagePath.
						WorkspaceManagePath = new XDir(value.ExpandPath + Env.WORKSPACE_ROOT_FOLDERNAME);
					}

					// The folder counts as unchanged when no original was recorded, or when both
					// paths match ignoring case and trailing backslash. Setting UserFolder to null
					// while an original exists compares a path with null, which gives a non-zero
					// result, so IsChangedUserFolder becomes true.
					if (string.IsNullOrEmpty(OriginalUserFolder) || string.Compare(OriginalUserFolder.ExpandPathWithoutBackslash, _userFolder?.ExpandPathWithoutBackslash, true) == 0)
					{
						IsChangedUserFolder = false;
					}
					else
					{
						IsChangedUserFolder = true;
					}
				}
			}
		}
		private XDir _userFolder = null;
		/// <summary>
		/// 元のユーザフォルダ
		/// </summary>
		public XDir OriginalUserFolder { get; set; }
		/// <summary>
		/// OnDemand(一部ダウンロード)機能が有効かどうか
		/// </summary>
		public bool EnabledOnDemand { get; set; }
		/// <summary>
		/// ユーザフォルダが変更されたかどうか
		/// </summary>
		public bool IsChangedUserFolder { get; set; } = false;
		/// <summary>
		/// ワークスペース情報をファイルから書き込む設定かどうか
		/// </summary>
		public bool IsUseWorkspaceInfoFile { get; private set; } = false;
		/// <summary>
		/// ライセンス要件
		/// </summary>
		public bool IsRequireLicense
		{
			get { return true; }
		}
		/// <summary>
		/// 管理者権限があるかどうか
		/// </summary>
		public bool IsAdminUser { get; set; }

		/// <summary>
		/// ワークスペース情報
		/// </summary>
		public List<WorkspaceInfo> Workspaces { get; set; }
		/// <summary>
		/// キャッシュフォルダの絶対パス
		/// </summary>
		public XDir CacheDir { get; set; }
		/// <summary>
		/// 同期の除外フォルダの絶対パス
		/// </summary>
		public XDir UnsyncdDir { get; set; }
		/// <summary>
		/// BoxDrive の保存場所
		/// </summary>
		public XDir BoxLocation { get; set; }

		/// <summary>
		/// Syncフォルダのルートフォルダ名
		/// </summary>
		public string SyncFolderRootName { get { return "Box"; } }

		public override string ToString()
		{
			// Folder values go through string.Format, so a null XDir prints as an empty field
			// instead of failing.
			return "Id:" + Id + ",Cid:" + Cid + ",ConfiguredTenantId:" + ConfiguredTenantId +
				",UserEmail:" + UserEmail + ",DisplayName:" + DisplayName + ","
				+ string.Format("UserFolder:{0},", UserFolder)
				+ string.Format("OriginalUserFolder:{0},", OriginalUserFolder)
				+ string.Format("IsChangedUserFolder:{0},", IsChangedUserFolder)
				+ string.Format("EnabledOnDemand:{0},", EnabledOnDemand)
				+ string.Format("IsAdminUser:{0},", IsAdminUser)
				+ string.Format("BoxLocation:{0},", BoxLocation)
				+ string.Format("IsChangeBoxLocation:{0},", IsChangeBoxLocation)
				+ string.Format("CacheDir:{0},", CacheDir)
				+ string.Format("UnsyncdDir:{0},", UnsyncdDir)
				;
		}

		/// <summary>
		/// テーブルのカラムを作成する
		/// </summary>
		/// <returns></returns>
		public void GetAccountInfoHeader(DataTable dt)
		{
			// Column names and types must match the keys GetAccountInfo writes; UserFolder is
			// stored as its expanded path string and EnabledOnDemand as a Boolean.
			dt.Columns.Add("Id", typeof(String));
			dt.Columns.Add("Cid", typeof(String));
			dt.Columns.Add("ConfiguredTenantId", typeof(String));
			dt.Columns.Add("DisplayName", typeof(String));
			dt.Columns.Add("UserEmail", typeof(String));
			dt.Columns.Add("UserFolder", typeof(String));
			dt.Columns.Add("EnabledOnDemand", typeof(Boolean));
		}

		/// <summary>
		/// テーブルに書き込む
		/// </summary>
		/// <returns></returns>
		public void GetAccountInfo(DataRow dr)
		{
			dr["Id"] = Id;
			dr["Cid"] = Cid;
			dr["ConfiguredTenantId"] = ConfiguredTenantId;
			dr["DisplayName"] = DisplayName;
			dr["UserEmail"] = UserEmail;
			// UserFolder must be set before this call because its ExpandPath is read without a
			// null check.
			dr["UserFolder"] = UserFolder.ExpandPath;
			dr["EnabledOnDemand"] = EnabledOnDemand;
		}

		public static implicit operator string(BoxDriveAccount o)
		{
			// Converting an account to a string yields only its DisplayName, not the ToString
			// summary.
			return o.DisplayName;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public BoxDriveAccount()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
			// The comparison ignores case: product id "700" turns workspace info file use off, and
			// every other id, including null, turns it on.
			if (string.Compare(Env.ProductId, "700", true) == 0)
			{
				IsUseWorkspaceInfoFile = false;
			}
			else
			{
				IsUseWorkspaceInfoFile = true;
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		/// <summary>
		/// リセット
		/// </summary>
		/// <returns>エラーコード</returns>
		public PsgdErr Reset()
		{
			PsgdErr err = PsgdErr.Success_Start;
			// Only a process running as the system account performs the reset, with killApp true
			// and a 5000 ms grace period; any other caller gets Success_Start and nothing happens.
			if (Env.User.IsSystem)
			{
				bool killApp = true;
				int wait = 5 * 1000;
				err = Reset(killApp, wait);
			}
			return err;
		}

		/// <summary>
		/// リセット
		/// </summary>
		/// <param name="killApp">アプリ強制終了フラグ true：する</param>
		/// <param name="wait">待ち時間（ミリ秒）</param>
		/// <returns>エラーコード</returns>
		public PsgdErr Reset(bool killApp, int wait)
		{
			PsgdErr err = PsgdErr.Success_Start;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);

			try
			{
				// A missing CacheDir or UserEmail only sets the returned error code; the wait and
				// termination steps below still run.
				if (CacheDir == null || UserEmail == null)
				{
					err = PsgdErr.PropertyFileNotExist;
				}

				//キャッシュフォルダにデータが残っている場合には、Box Driveが終了するまで待機する
				DirectoryInfo di = UnsyncdDir == null ? null : new DirectoryInfo(UnsyncdDir.ExpandPathWithoutBackslash);
				// The wait starts only when UnsyncdDir holds two or more files. Only the first
				// process named "Box" is waited on, for 5000 ms per file, so 3 files allow up to
				// 15000 ms.
				if (di != null && di.Exists && di.GetFiles().Length > 1)
				{
					try
					{
						Process[] p = Process.GetProcessesByName("Box");
						if (p.Length > 0)
						{
							p[0].WaitForExit(di.GetFiles().Length * 5000);
						}
						else
						{
							Log.Write(LogLevels.Normal, LogTypes.Information, 0, "Sync isn't complete, but I can't find box.exe");
						}
					}
					catch (Exception ex)
					{
						Log.WriteException(ex.HResult, ex);
					}
				}

				if (killApp)
				{
					// アプリを強制終了させる
					try
					{
						// Each process first gets a close-window request and is killed only if it
						// is still running after wait milliseconds. Because the catch is outside
						// the loop, an exception on one process skips the remaining ones.
						Process[] p = Process.GetProcessesByName("Box");
						foreach (Process pp in p)
						{
							Log.Write(LogLevels.Normal, LogTypes.Error, 0, "Request Box.exe termination.");
							pp.CloseMainWindow();
							if (!pp.WaitForExit(wait))
							{
								Log.Write(LogLevels.Normal, LogTypes.Error, 0, "Force Box.exe kill.");
								pp.Kill();
							}
						}
					}
					catch (Exception ex)
					{
						Log.WriteException(ex.HResult, ex);
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				// Exceptions escaping the inner try blocks return Exception_SyncAppReset directly
				// and skip the exit log.
				return PsgdErr.Exception_SyncAppReset;
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err, null);
			return err;
		}

		/// <summary>
		/// 同期フォルダの変更
		/// </summary>
		/// <param name="user">ユーザ情報</param>
		/// <returns>エラーコード</returns>
		public PsgdErr ChangeRemoteStoragePath(IUserInfo user)
		{
			PsgdErr err = PsgdErr.Success_Start;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);

			try
			{
				// Without the ephemeral drive the path is never changed: the result is
				// PropertyFileNotExist and IsChangedUserFolder is cleared.
				if (!Env.IsUsingEphemeralDrive)
				{
					err = PsgdErr.PropertyFileNotExist;
					IsChangedUserFolder = false;
				}
				else
				{
					if (UserFolder == null)
					{
						err = PsgdErr.UserFolderNotFound;
					}
					else if (this.BoxLocation == null)
					{
						err = PsgdErr.SyncAppLocationInvalid;
					}
					else
					{
						// The target is the "Box" folder directly under the user's sync drive
						// root, e.g. root D:\U gives D:\U\Box. A non-zero result from Create stops
						// the change.
						XDir destination_folder = new XDir(user.SyncDriveUserRootPath + "\\" + this.SyncFolderRootName);
						if (!destination_folder.Exists)
						{
							int res = destination_folder.Create();
							if (res != 0)
							{
								err = PsgdErr.UserFolderForDestinationNotExist;
							}
						}

						if (err == PsgdErr.Success_Start)
						{
							try
							{
								// A missing preferences key leaves err at Success_Start, so the
								// change proceeds without the path check. Otherwise the value must
								// be non-empty and contain BoxLocation.Path as a substring: an
								// empty value gives SyncAppDirectoryPath and any other location
								// gives SyncAppLocationInvalid.
								using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey("Software\\Box\\Box\\preferences", true))
								{
									if (regKey != null)
									{
										string regval = regKey.GetValue("sync_directory_path", null)?.ToString();
										if (string.IsNullOrEmpty(regval))
										{
											err = PsgdErr.SyncAppDirectoryPath;
										}
										else if (regval.Contains(this.BoxLocation?.Path))
										{
											err = PsgdErr.Success_Start;
										}
										else
										{
											err = PsgdErr.SyncAppLocationInvalid;
										}
									}
								}
							}
							catch (Exception ex)
							{
								Log.WriteException(ex.HResult, ex);
								err = PsgdErr.UserFolderRegistry;
							}
						}

						// On success the new folder is adopted through the UserFolder setter,
						// which recomputes WorkspaceManagePath and IsChangedUserFolder. Any
						// failure, including registry errors, runs RestoreRemoteStoragePath to
						// clear the app's location values.
						if (err == PsgdErr.Success_Start)
						{
							this.UserFolder = destination_folder;
						}
						else
						{
							this.RestoreRemoteStoragePath();
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				err = PsgdErr.SyncAppPathChange;
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err, null);

			return err;
		}

		/// <summary>
		/// 同期フォルダを復元する
		/// </summary>
		/// <param name="userSid">対象ユーザのSID 指定がない場合は現在のユーザ</param>
		/// <returns>エラーコード</returns>
		public int RestoreRemoteStoragePath(string userSid = "")
		{
			int res = 0;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);
			Log.Write(LogLevels.Debug, LogTypes.Information, 0, "BoxLocation:" + this.BoxLocation?.ExpandPath + ", UserFolder:" + this.UserFolder?.ExpandPath);

			// Values are removed only when BoxLocation is set and UserFolder's expanded path
			// contains it. That holds after both ChangeCustomBoxLocation and
			// ChangeRemoteStoragePath succeed, since UserFolder then lies under BoxLocation.
			// UserFolder must be non-null when BoxLocation is set.
			if (!string.IsNullOrEmpty(this.BoxLocation?.ExpandPath) && this.UserFolder.ExpandPath.Contains(this.BoxLocation.ExpandPath))
			{
				RegistryKey hiveKey = null;
				try
				{
					// A system-account caller passing a SID edits that user's hive under
					// HKEY_USERS; all other callers edit the current user's hive. A SID that
					// cannot be opened leaves hiveKey null, and both deletions are skipped.
					if (Env.User.IsSystem && userSid.Length > 0)
					{
						hiveKey = Registry.Users.OpenSubKey(userSid, true);
					}
					else
					{
						hiveKey = Registry.CurrentUser;
					}

					if (hiveKey != null)
					{
						using (RegistryKey regkey = hiveKey.OpenSubKey("Software\\Box\\Box\\preferences", true))
						{
							if (regkey != null)
							{
								// DeleteValue with false does not throw when the value is absent,
								// so repeating a restore raises no error.
								regkey.DeleteValue("sync_directory_path", false);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log.WriteException(ex.HResult, ex);
				}

				try
				{
					// Like the step above, this targets the hive chosen for userSid.
					using (RegistryKey regkey = hiveKey?.OpenSubKey(@"Software\Box\Box", true))
					{
						if (regkey != null)
						{
							regkey.DeleteValue("CustomBoxLocation", false);
						}
					}
				}
				catch (Exception ex)
				{
					Log.WriteException(ex.HResult, ex);
				}

				if (hiveKey != null)
				{
					hiveKey.Close();
				}
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, res);
			// res is never changed, so this method always returns 0; errors are only logged.
			return res;
		}

		/// <summary>
		/// ユーザーフォルダを削除する
		/// </summary>
		public int DeleteUserFolder(bool delayDelete)
		{
			// 不要(ルートフォルダはただの同期フォルダ。削除しても意味がない。)
			return 0;
		}
		/// <summary>
		/// ディレクトリツリー以下を全て削除する
		/// </summary>
		/// <returns>0以外ならエラー</returns>
		private int DeleteDirTree(string dirPath, bool root)
		{
			// Files are deleted first, then subdirectories are handled recursively, then dirPath
			// itself is removed unless root is true, so the top folder is left empty. Codes: 1
			// means a file could not be deleted, 3 means listing failed and 4 means the directory
			// could not be removed.
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			int res = 0;

			try
			{
				//ファイルを削除する
				foreach (string fileName in Directory.GetFiles(dirPath))
				{
					// Set file attributes
					try
					{
						// Clearing attributes first lets read-only files be deleted, since
						// File.Delete refuses read-only files.
						File.SetAttributes(fileName, FileAttributes.Normal);
						File.Delete(fileName);
					}
					catch (Exception ex)
					{
						Log.WriteException(ex.HResult, ex);
						res = 1;
					}
				}
				// Recursively delete the contained directories
				foreach (string dir in Directory.GetDirectories(dirPath))
				{
					// Each recursive result replaces res, so an earlier file failure is
					// overwritten by the last subdirectory's code.
					res = DeleteDirTree(dir, false);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				res = 3;
			}

			try
			{
				// Delete the directory
				if (!root)
				{
					File.SetAttributes(dirPath, FileAttributes.Directory | FileAttributes.Normal);
					Directory.Delete(dirPath, true);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				res = 4;
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, res);
			return res;
		}

		/// <summary>
		/// ユーザフォルダをリネームして遅延削除する
		/// </summary>
		public int DelayDeleteUserFolder()
		{
			// 不要(ルートフォルダはただの同期フォルダ。削除しても意味がない。)
			return 0;
		}
		/// <summary>
		/// オリジナルのユーザーフォルダを削除する
		/// ユーザフォルダを変更して通常のユーザフォルダを再作成する前に呼び出します
		/// </summary>
		public int DeleteOriginalUserFolder()
		{
			// 不要(ルートフォルダはただの同期フォルダ。削除しても意味がない。)
			return 0;
		}

		/// <summary>
		/// BoxDriveで設定する追加のディレクトリを返す
		/// </summary>
		/// <returns>ディレクトリ名リスト</returns>
		public List<string> GetPermitPath()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);

			List<string> directoryList = new List<string>();
			// Each folder is added only when its expanded path is non-empty, giving at most three
			// entries. A null UserFolder, CacheDir or UnsyncdDir throws inside this try; the
			// exception is logged and the entries added before it are returned.
			try
			{
				// UserFolder path
				string userFolder = UserFolder.ExpandPathWithoutBackslash;
				if (!string.IsNullOrEmpty(userFolder))
				{
					directoryList.Add(userFolder);
					Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(UserFolder): " + userFolder);
				}
				// キャッシュフォルダ
				string cachePath = CacheDir.ExpandPathWithoutBackslash;
				if (!string.IsNullOrEmpty(cachePath))
				{
					directoryList.Add(cachePath);
					Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(cachePath): " + cachePath);
				}
				//キャッシュフォルダ(同期が除外されたフォルダ)
				string unsyncdDir = UnsyncdDir.ExpandPathWithoutBackslash;
				if (!string.IsNullOrEmpty(unsyncdDir))
				{
					directoryList.Add(unsyncdDir);
					Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(unsyncdDir): " + unsyncdDir);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0);
			return directoryList;
		}

		/// <summary>
		/// BoxDriveに関わるシェルフォルダ（ドキュメント、ピクチャ）へのリダイレクト設定情報を返す
		/// </summary>
		/// <returns>リダイレクト設定情報リスト</returns>
		public List<MigrateUserShellFolder> GetRedirectPath()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0);
			// Callers receive null rather than an empty list and must check for it.
			return null;
		}


		/// <summary>
		/// Change Box Drive location
		/// </summary>
		/// <param name="user">ユーザ情報</param>
		/// <returns>エラーコード</returns>
		public PsgdErr ChangeCustomBoxLocation(IUserInfo user)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			PsgdErr err = PsgdErr.Success_Start;

			// Without the ephemeral drive nothing is done: the result is Success_Start and
			// IsChangeBoxLocation keeps its previous value.
			if (Env.IsUsingEphemeralDrive)
			{

				if (Env.ServiceRequest == null)
				{
					err = PsgdErr.AbnormalCondition;
				}
				else if (!string.IsNullOrEmpty(EphemeralDrive.DriveLetter))
				{
					try
					{
						// BoxLocation becomes the sync drive user root itself, the parent of the
						// "Box" folder that ChangeRemoteStoragePath uses later; a null root
						// becomes an empty path.
						BoxLocation = new XDir(user.SyncDriveUserRootPath ?? "");

						DirectoryInfo dir = new DirectoryInfo(BoxLocation.ExpandPathWithoutBackslash);
						// Creation is tried up to 10 times with a one-second pause after each
						// failed attempt, so a folder that never appears costs about 10 seconds
						// before SyncAppPathChange is returned.
						for (int i = 0; i < 10; i++)
						{
							if (Directory.Exists(dir.FullName))
							{
								break;
							}
							try
							{
								dir.Create();
							}
							catch (Exception ex)
							{
								Log.WriteException(ex.HResult, ex);
							}

							if (Directory.Exists(dir.FullName))
							{
								break;
							}
							System.Threading.Thread.Sleep(1000);
						}

						if (!Directory.Exists(dir.FullName))
						{
							err = PsgdErr.SyncAppPathChange;
							Log.Write(LogLevels.Normal, LogTypes.Error, 0, "BoxLocation not exist. " + dir.FullName);
						}
						else
						{
							// If the Software\Box\Box key is missing under the current user, the
							// value is not written but success is still reported.
							using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(@"Software\Box\Box", true))
							{
								if (regkey != null)
								{
									regkey.SetValue("CustomBoxLocation", BoxLocation.Path, RegistryValueKind.String);
								}
							}
						}
					}
					catch (Exception ex)
					{
						Log.WriteException(ex.HResult, ex);
						err = PsgdErr.SyncAppNotPrepare;
					}
				}
				else
				{
					err = PsgdErr.EphemeralDriveNotFound;
				}

				// IsChangeBoxLocation records the outcome only for ephemeral-drive calls and is
				// shown by ToString.
				if (err == PsgdErr.Success_Start)
				{
					Log.Write(LogLevels.Debug, LogTypes.Information, 0, "CustomBoxLocation:" + BoxLocation.Path);
					IsChangeBoxLocation = true;
				}
				else
				{
					IsChangeBoxLocation = false;
				}
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err);
			return err;
		}
	}
}
