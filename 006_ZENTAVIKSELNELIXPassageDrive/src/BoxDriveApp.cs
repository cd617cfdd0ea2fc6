/*
 * Reads the sync app's installation details from the local machine registry once, in the
 * constructor, and answers later questions from that snapshot. AppInstalled and IsInstalled depend
 * only on whether a Version was read, so a missing key or an unparsable version means not
 * installed. The attribute conversion methods map Win32 file attributes to cache states, mainly
 * through the Offline flag. WaitProcessFinish polls for the "Box" process to exit.
 */
using System;
using System.Data;
using System.Diagnostics;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// BoxDriveアプリ情報
	/// </summary>
	public class BoxDriveApp : IRemoteStorageApp
	{
		/// <summary>
		/// BoxDrive バージョン
		/// </summary>
		public Version Version { get; private set; }

		/// <summary>
		/// ログファイル格納フォルダ名
		/// </summary>
		public string CacheDirName { get { return "BoxDriveCacheLog"; } }

		/// <summary>
		/// アプリインストール パス
		/// </summary>
		public string InstallPath { get; private set; }

		/// <summary>
		/// CustomBoxLocation
		/// </summary>
		public string CustomBoxLocation { get; private set; }

		/// <summary>
		/// Startup ログイン時実行コマンド
		/// </summary>
		public string RunCommand { get; private set; }


		/// <summary>
		/// Uncacheサポートかどうか
		/// </summary>
		public bool IsUncacheSupport { get { return false; } }



		/// <summary>
		/// アプリインストール有無
		/// </summary>
		public bool AppInstalled { get { return this.IsInstalled(); } }



		/// <summary>
		/// コンストラクタ
		/// </summary>
		public BoxDriveApp()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "BoxDriveApp");

			try
			{
				using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Box\Box\", false))
				{
					if (regKey != null)
					{
						// If the key exists without a Version value, "0.0.0" is used and still
						// counts as installed. If the value cannot be parsed, Version throws, the
						// exception is logged, and Version and all later fields stay unset.
						this.Version = new Version((string)regKey.GetValue("Version", "0.0.0"));
						this.InstallPath = regKey.GetValue("InstallPath", null)?.ToString();
						this.CustomBoxLocation = regKey.GetValue("CustomBoxLocation", null)?.ToString();
					}
				}

				using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
				{
					if (regKey != null)
					{
						// A missing "Box" run entry yields an empty string, while a missing Run
						// key leaves RunCommand null.
						this.RunCommand = regKey.GetValue("Box", string.Empty)?.ToString();
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "BoxDriveApp");
		}


		/// <summary>
		/// アプリインストール有無確認 アプリ個別
		/// </summary>
		/// <returns>true：インストール済み</returns>
		public bool IsInstalled()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			bool isInstalled = false;

			try
			{
				if (this.Version != null)
				{
					isInstalled = true;
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, 0, isInstalled.ToString());
			return isInstalled;
		}


		/// <summary>
		/// ファイルがクラウド上にアップロードされ、コンピュータ上のファイルサイズがゼロバイトになることを確認します。
		/// </summary>
		/// <param name="path">ファイルフルパス</param>
		/// <returns>0:正常 -1:一部のデータがローカルのコンピュータ上に存在 1:データがローカルのコンピュータ上に存在ない 2:ローカルパスが不正</returns>
		public int UncacheFile(string path)
		{
			//現状Uncacheはできません!
			return 0;
		}



		/// <summary>
		/// 引数で指定した属性をキャッシュステータスに変換する
		/// </summary>
		/// <param name="attributes"></param>
		/// <returns></returns>
		public RemoteStorageFileCacheLogStatus ConvertAttributesToLogStatus(Win32API.FileAttributes attributes)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, string.Format("attrib:{0:X}", attributes));
			RemoteStorageFileCacheLogStatus status = RemoteStorageFileCacheLogStatus.Uncached;
			// Directories always map to Uncached. For files, the Offline flag alone decides:
			// Offline with Archive gives Uncached, and Archive alone gives Cached.
			if ((attributes & Win32API.FileAttributes.Directory) == 0)
			{
				if ((attributes & Win32API.FileAttributes.Offline) == Win32API.FileAttributes.Offline)
				{
					status = RemoteStorageFileCacheLogStatus.Uncached;
				}
				else
				{
					status = RemoteStorageFileCacheLogStatus.Cached;
				}
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, 0, "status=" + status.ToString());
			return status;
		}



		/// <summary>
		/// 引数で指定した属性をキャッシュステータスに変換する
		/// </summary>
		/// <param name="attributes"></param>
		/// <returns></returns>
		public RemoteStorageFileCacheViewStatus ConvertAttributesToViewStatus(Win32API.FileAttributes attributes)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, string.Format("attrib:{0:X}", attributes));
			RemoteStorageFileCacheViewStatus status = RemoteStorageFileCacheViewStatus.NoCache;
			// Offline is tested first, so Offline with System gives NoCache. System without
			// Offline gives LocalFile, and anything else gives Unpinned; directories get no
			// separate handling.
			if ((attributes & Win32API.FileAttributes.Offline) == Win32API.FileAttributes.Offline)
			{
				status = RemoteStorageFileCacheViewStatus.NoCache;
			}
			else if ((attributes & Win32API.FileAttributes.System) == Win32API.FileAttributes.System) //Pinned
			{
				status = RemoteStorageFileCacheViewStatus.LocalFile;
			}
			else //Unpinned
			{
				status = RemoteStorageFileCacheViewStatus.Unpinned;
			}


			Log.Write(LogLevels.Debug, LogTypes.Exit, 0, "status=" + status.ToString());
			return status;
		}

		public bool IsFileCacheExist(Win32API.FileAttributes attributes)
		{
			bool result = false;
			// Data counts as present locally whenever the Offline flag is clear, whatever the
			// other attributes.
			if ((attributes & Win32API.FileAttributes.Offline) == Win32API.FileAttributes.Offline)
			{
				result = false;
			}
			else
			{
				result = true;
			}

			return result;
		}

		/// <summary>
		/// テーブルのカラムを作成する
		/// </summary>
		/// <returns></returns>
		public void GetAppInfoHeader(DataTable dt)
		{
			dt.Columns.Add("RecordDate", typeof(DateTime));
			dt.Columns.Add("Version", typeof(string));
			dt.Columns.Add("InstallPath", typeof(string));
			dt.Columns.Add("CustomBoxLocation", typeof(string));
			dt.Columns.Add("RunCommand", typeof(string));
		}


		/// <summary>
		/// テーブルに書き込む
		/// </summary>
		/// <returns></returns>
		public void GetAppInfo(DataRow dr)
		{
			dr["RecordDate"] = DateTime.Now;
			// Version must be non-null here, which holds only when the constructor read it.
			dr["Version"] = this.Version.ToString();
			dr["InstallPath"] = this.InstallPath;
			dr["CustomBoxLocation"] = this.CustomBoxLocation;
			dr["RunCommand"] = this.RunCommand;
		}

		/// <summary>
		/// 同期アプリが終了するのを待機する　アプリ個別
		/// </summary>
		/// <param name="waitsec">待機秒</param>
		/// <returns>エラーコード</returns>
		public int WaitProcessFinish(int waitsec)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			int err = 0;

			try
			{
				string processName = "Box";
				// Checks once per second, up to waitsec checks: 30 gives about 30 seconds, and 0
				// or less returns at once. Timing out returns 0 just like a normal exit; 10000
				// comes only from an exception.
				for (int i = 0; i < waitsec; i++)
				{
					if (Process.GetProcessesByName(processName).Length == 0)
					{
						Log.Write(LogLevels.Debug, LogTypes.Information, 0, processName + " was finished.");
						break;
					}
					Log.Write(LogLevels.Debug, LogTypes.Information, 0, processName + " is running.");
					System.Threading.Tasks.Task.Delay(1000).Wait();
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				err = 10000;
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, err);
			return err;
		}

		/// <summary>
		/// EphemeralDriveがサポートされているかどうか
		/// </summary>
		/// <returns></returns>
		public bool IsSupportEphemeralDrive()
		{
			return true;
		}
	}



}
