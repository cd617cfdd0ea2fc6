using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// 常時ワンタイム ポリシー設定
	/// (同期ストレージを使わないため、ポリシーは無い)
	/// </summary>
	public class AlwaysOnetimePolicy : IRemoteStoragePolicy
	{
		/// <summary>
		/// ファイルオンデマンド機能(同期ストレージが無いため設定しない)
		/// </summary>
		public Nullable<int> FilesOnDemandEnabled { get; set; }

		/// <summary>
		/// ポリシー設定ができているかどうか
		/// </summary>
		public PsgdErr CheckAccountValid(IRemoteStorageAccount account)
		{
			return PsgdErr.Success_Start;
		}

		/// <summary>
		/// システム要件のチェック
		/// </summary>
		public PsgdErr CheckSystemRequirements()
		{
			return PsgdErr.Success_Start;
		}

		/// <summary>
		/// ポリシー設定
		/// </summary>
		public int SetPolicy()
		{
			return 0;
		}

		/// <summary>
		/// ポリシー設定削除
		/// </summary>
		public int ResetPolicy()
		{
			this.FilesOnDemandEnabled = null;
			return 0;
		}

		/// <summary>
		/// 設定変更防止
		/// </summary>
		public int SetProtect()
		{
			return 0;
		}

		/// <summary>
		/// 設定変更防止 解除
		/// </summary>
		public int Unprotect()
		{
			return 0;
		}
	}
}
