/*
 * Provides the sync app's policy hooks. The on-demand flag always reads back as 1 and its setter
 * only logs, so ResetPolicy makes no visible change through this class. CheckSystemRequirements
 * rejects a missing installation first, then a version refused by
 * Settings.ConditionBoxDriveVersion.
 */
using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// BoxDrive ポリシー設定
	/// </summary>
	public class BoxDrivePolicy : IRemoteStoragePolicy
	{
		/// <summary>
		/// ファイルオンデマンド機能の有効（Win10 1709以上）
		/// </summary>
		public Nullable<int> FilesOnDemandEnabled
		{
			get { return this.GetFilesOnDemandEnabled(); }
			set { this.SetFilesOnDemandEnabled(value); }
		}

		/// <summary>
		/// 値を取得する
		/// </summary>
		/// <returns>FilesOnDemandEnabled</returns>
		public Nullable<int> GetFilesOnDemandEnabled()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			Nullable<int> filesOnDemandEnabled = null;

			try
			{
				filesOnDemandEnabled = 1;
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, 0, string.Format("FilesOnDemandEnabled:{0}", filesOnDemandEnabled));
			return filesOnDemandEnabled;
		}

		/// <summary>
		/// 値を設定する
		/// </summary>
		/// <param name="value">1:ファイルオンデマンド機能を有効にする 0:無効にする</param>
		public void SetFilesOnDemandEnabled(Nullable<int> value)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);

			// Non-system callers return here without the exit log; system callers log the exit and
			// change nothing.
			if (!Env.User.IsSystem)
			{
				return;
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, 0);
		}

		/// <summary>
		/// ポリシー設定ができているかどうか
		/// </summary>
		/// <param name="account"></param>
		/// <returns></returns>
		public PsgdErr CheckAccountValid(IRemoteStorageAccount account)
		{
			// Every account is accepted.
			return PsgdErr.Success_Start;
		}

		/// <summary>
		/// ポリシー設定
		/// </summary>
		/// <returns></returns>
		public int SetPolicy()
		{
			int res = 0;
			// The nullable setting is mapped onto the active policy: false gives 0, true gives 1
			// and an unset value gives null. The method always returns 0.
			if (Settings.OneDrivePolicyFilesOnDemandEnabled != null)
			{
				if (Settings.OneDrivePolicyFilesOnDemandEnabled == false)
				{
					Policy.RemoteStoragePolicy.FilesOnDemandEnabled = 0;
				}
				else
				{
					Policy.RemoteStoragePolicy.FilesOnDemandEnabled = 1;
				}
			}
			else
			{
				Policy.RemoteStoragePolicy.FilesOnDemandEnabled = null;
			}

			return res;
		}

		/// <summary>
		/// ポリシー設定削除
		/// </summary>
		/// <returns></returns>
		public int ResetPolicy()
		{
			int res = 0;
			this.FilesOnDemandEnabled = null;
			return res;
		}

		/// <summary>
		/// システム要件のチェック アプリ個別
		/// </summary>
		public PsgdErr CheckSystemRequirements()
		{
			PsgdErr err = PsgdErr.Success_Start;

			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);

			//アプリ導入確認
			if (!Env.RemoteStorageApp.AppInstalled)
			{
				err = PsgdErr.SyncAppNotInstalled;
				Log.Write(LogLevels.Normal, LogTypes.Error, (int)err, "Reason[BoxDrive does not install]");
			}
			else
			{
				Version ver = Env.RemoteStorageApp.Version;
				if (!Settings.ConditionBoxDriveVersion.Compare(ver))
				{
					err = PsgdErr.WorkspaceTypeVersionNotSupported;
					Log.Write(LogLevels.Normal, LogTypes.Error, (int)err, "Reason[BoxDrive Version]");
				}
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err);
			return err;
		}

		/// <summary>
		/// BoxDrive設定変更防止
		/// </summary>
		/// <returns></returns>
		public int SetProtect()
		{
			// 不要
			return 0;
		}

		/// <summary>
		/// BoxDrive設定変更防止 解除
		/// </summary>
		/// <returns></returns>
		public int Unprotect()
		{
			// 不要
			return 0;
		}
	}
}
