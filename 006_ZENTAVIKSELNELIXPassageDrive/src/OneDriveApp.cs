/*
 * Reports whether the OneDrive client is installed by reading its Version registry value, and maps
 * file attributes for OneDrive Files On-Demand to cache states. IsFileCacheExist is the shared
 * test: data counts as local only when neither Offline nor RecallOnDataAccess is set, and both
 * Convert methods build on it. UncacheFile moves a file from Pinned to Unpinned, and
 * WaitProcessFinish polls until no OneDrive process is left. The methods log entry and exit at
 * Debug level and turn exceptions into the code 10000 instead of throwing, while the constructor
 * leaves Version null when reading fails.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// OneDriveアプリ情報 (Files On-Demand: Pinned / Unpinned / RecallOnDataAccess attributes)
	/// </summary>
	public class OneDriveApp : IRemoteStorageApp
	{
		/// <summary>
		/// OneDrive バージョン
		/// </summary>
		public Version Version { get; private set; }

		/// <summary>
		/// Uncacheサポートかどうか
		/// </summary>
		public bool IsUncacheSupport { get { return true; } }

		/// <summary>
		/// アプリインストール有無
		/// </summary>
		public bool AppInstalled { get { return this.Version != null; } }

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public OneDriveApp()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "OneDriveApp");

			try
			{
				// HKCU is tried before HKLM, so a per-user install's version wins; the loop stops
				// at the first root that has a Version value.
				foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
				{
					using (RegistryKey regKey = root.OpenSubKey(@"Software\Microsoft\OneDrive", false))
					{
						// regKey is null when the key is absent, so the chain yields null and the
						// next root is tried.
						string version = regKey?.GetValue("Version", null)?.ToString();
						if (version != null)
						{
							// new Version throws on a string it cannot parse; the catch then
							// leaves Version null, HKLM is not tried, and AppInstalled reports
							// false.
							this.Version = new Version(version);
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, 0, this.Version?.ToString(), "OneDriveApp");
		}

		/// <summary>
		/// ローカルのデータを解放する (attrib -P +U と同じ: Pinned を外し Unpinned を付ける)
		/// </summary>
		/// <param name="path">ファイルフルパス</param>
		/// <returns>0:正常 2:ローカルパスが不正 10000:例外</returns>
		public int UncacheFile(string path)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, path);
			int err = 0;

			try
			{
				// The current attributes are read first so that the set call keeps every other
				// bit: only Pinned is cleared and Unpinned added, so Archive|Pinned becomes
				// Archive|Unpinned.
				Win32API.FileAttributes attributes = Win32API.GetFileAttributes(path);
				// The all-ones value, -1 as an int, marks a path whose attributes could not be
				// read; it is reported as 2, the same as a failed set.
				if ((int)attributes == -1)
				{
					err = 2;
				}
				else if (!Win32API.SetFileAttributes(path, (attributes & ~Win32API.FileAttributes.Pinned) | Win32API.FileAttributes.Unpinned))
				{
					err = 2;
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
		/// 属性をキャッシュステータスに変換する: ディレクトリとクラウドのみのファイルは Uncached
		/// </summary>
		public RemoteStorageFileCacheLogStatus ConvertAttributesToLogStatus(Win32API.FileAttributes attributes)
		{
			// Directories always count as Uncached for the log status, even with local data; a
			// file is Cached only when IsFileCacheExist holds.
			if ((attributes & Win32API.FileAttributes.Directory) == 0 && this.IsFileCacheExist(attributes))
			{
				return RemoteStorageFileCacheLogStatus.Cached;
			}
			return RemoteStorageFileCacheLogStatus.Uncached;
		}

		/// <summary>
		/// 属性をキャッシュ表示ステータスに変換する
		/// </summary>
		public RemoteStorageFileCacheViewStatus ConvertAttributesToViewStatus(Win32API.FileAttributes attributes)
		{
			if (!this.IsFileCacheExist(attributes))
			{
				return RemoteStorageFileCacheViewStatus.NoCache;
			}
			// Local data with the Pinned bit shows as LocalFile; local data without it shows as
			// Unpinned, whatever other bits are set.
			if ((attributes & Win32API.FileAttributes.Pinned) == Win32API.FileAttributes.Pinned)
			{
				return RemoteStorageFileCacheViewStatus.LocalFile;
			}
			return RemoteStorageFileCacheViewStatus.Unpinned;
		}

		/// <summary>
		/// ローカルにデータがあるか: Offline も RecallOnDataAccess も無いとき
		/// </summary>
		public bool IsFileCacheExist(Win32API.FileAttributes attributes)
		{
			// Example: Archive alone gives true; Archive|RecallOnDataAccess or Archive|Offline
			// gives false.
			return (attributes & (Win32API.FileAttributes.Offline | Win32API.FileAttributes.RecallOnDataAccess)) == 0;
		}

		/// <summary>
		/// 同期アプリが終了するのを待機する
		/// </summary>
		/// <param name="waitsec">待機秒</param>
		/// <returns>エラーコード</returns>
		public int WaitProcessFinish(int waitsec)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			int err = 0;

			try
			{
				// Polls once per second for up to waitsec seconds, so zero or a negative value
				// checks nothing; the result stays 0 whether or not the process exited, and only
				// an exception changes it.
				for (int i = 0; i < waitsec; i++)
				{
					if (Process.GetProcessesByName("OneDrive").Length == 0)
					{
						break;
					}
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
	}
}
