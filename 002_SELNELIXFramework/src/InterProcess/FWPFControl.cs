/*
 * Connects to a service over four named-pipe WCF endpoints and through a VDriveControlClient, then
 * hands out the resulting proxies. ConnectService must run first: it builds and opens a
 * ChannelFactory per endpoint, creates a proxy from each, and probes the service with
 * GetRunningStatus, retrying once a second. GetRunningStatus and the getters only read the fields
 * that ConnectService fills, so before it succeeds they see null. Close shuts down the factories
 * and the drive client, and the finalizer calls Close. The CallbackBehavior attribute lets WCF run
 * callbacks on this type concurrently, without posting them to a synchronization context.
 */
using System;
using System.ServiceModel;
using System.Threading;
using SELNELIXFramework.Interface;

namespace SELNELIXFramework.InterProcess
{
	/// <summary>
	/// FWPFSvcを操作する機能を公開するクラス
	/// </summary>
	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	public class FWPFControl
	{
		/// <summary>
		/// サービス側インターフェース
		/// </summary>
		private IFWPFSvcCtrl svcCtrl;
		/// <summary>
		/// サービス側インターフェースチャネル
		/// </summary>
		private ChannelFactory<IFWPFSvcCtrl> svcCtrlChannel;
		/// <summary>
		/// サービス側ファイルフィルターデータレス
		/// </summary>
		private IDatalessCtrl datalessCtrl;
		/// <summary>
		/// サービス側ファイルフィルターデータレスチャネル
		/// </summary>
		private ChannelFactory<IDatalessCtrl> datalessCtrlChannel;
		/// <summary>
		/// サービス側ファイルフィルター
		/// </summary>
		private IAccessCtrl accessCtrl;
		/// <summary>
		/// サービス側ファイルフィルターチャネル
		/// </summary>
		private ChannelFactory<IAccessCtrl> accessCtrlChannel;
		/// <summary>
		/// サービス側プロセス情報
		/// </summary>
		private IProcessCtrl processCtrl;
		/// <summary>
		/// サービス側プロセス情報チャネル
		/// </summary>
		private ChannelFactory<IProcessCtrl> processCtrlChannel;
		/// <summary>
		/// 仮想DriveClient
		/// </summary>
		private VDriveControlClient vdriveCtrl;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public FWPFControl()
		{
		}

		/// <summary>
		/// デストラクタ
		/// </summary>
		~FWPFControl()
		{
			// Runs Close when the object is collected, so the factory and drive closes can happen
			// on the finalizer thread.
			this.Close();
		}

		/// <summary>
		/// 接続
		/// </summary>
		public void ConnectService()
		{
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);
			// Up to 60 attempts, one second apart, so about a minute in all. If every attempt
			// fails, all handles are left null and the last failure is thrown to the caller.
			int count = 60;
			// Only a probe failure on the last attempt sets this, so failures on earlier attempts
			// are neither logged nor kept.
			Exception connectError = null;
			while (count > 0)
			{
				if (this.svcCtrlChannel == null)
				{
					NetNamedPipeBinding binding = new NetNamedPipeBinding();
					// MaxValue means sends over this pipe never time out; the other three
					// endpoints repeat these settings with their own ConstValue addresses.
					binding.SendTimeout = TimeSpan.MaxValue;
					Uri endPointAddress = new Uri(ConstValue.SvcCtrlEndPoint);
					EndpointAddress address = new EndpointAddress(endPointAddress);
					this.svcCtrlChannel = new ChannelFactory<IFWPFSvcCtrl>(binding, address);
				}
				if (this.datalessCtrlChannel == null)
				{
					NetNamedPipeBinding binding = new NetNamedPipeBinding();
					binding.SendTimeout = TimeSpan.MaxValue;
					Uri endPointAddress = new Uri(ConstValue.DatalessCtrlEndPoint);
					EndpointAddress address = new EndpointAddress(endPointAddress);
					this.datalessCtrlChannel = new ChannelFactory<IDatalessCtrl>(binding, address);
				}
				if (this.accessCtrlChannel == null)
				{
					NetNamedPipeBinding binding = new NetNamedPipeBinding();
					binding.SendTimeout = TimeSpan.MaxValue;
					Uri endPointAddress = new Uri(ConstValue.AccessCtrlEndPoint);
					EndpointAddress address = new EndpointAddress(endPointAddress);
					this.accessCtrlChannel = new ChannelFactory<IAccessCtrl>(binding, address);
				}
				if (this.processCtrlChannel == null)
				{
					NetNamedPipeBinding binding = new NetNamedPipeBinding();
					binding.SendTimeout = TimeSpan.MaxValue;
					Uri endPointAddress = new Uri(ConstValue.ProcessCtrlEndPoint);
					EndpointAddress address = new EndpointAddress(endPointAddress);
					this.processCtrlChannel = new ChannelFactory<IProcessCtrl>(binding, address);
				}
				// A factory that is Opening or Opened is reused. Otherwise it is opened and a new
				// proxy is made. A failure here, in CreateChannel or in Connect is outside the
				// try, so it leaves the method at once with no retry.
				if (this.svcCtrlChannel.State != CommunicationState.Opening
					&& this.svcCtrlChannel.State != CommunicationState.Opened)
				{
					this.svcCtrlChannel.Open();
					this.svcCtrl = this.svcCtrlChannel.CreateChannel();
				}
				if (this.datalessCtrlChannel.State != CommunicationState.Opening
					&& this.datalessCtrlChannel.State != CommunicationState.Opened)
				{
					this.datalessCtrlChannel.Open();
					this.datalessCtrl = this.datalessCtrlChannel.CreateChannel();
				}
				if (this.accessCtrlChannel.State != CommunicationState.Opening
					&& this.accessCtrlChannel.State != CommunicationState.Opened)
				{
					this.accessCtrlChannel.Open();
					this.accessCtrl = this.accessCtrlChannel.CreateChannel();
				}
				if (this.processCtrlChannel.State != CommunicationState.Opening
					&& this.processCtrlChannel.State != CommunicationState.Opened)
				{
					this.processCtrlChannel.Open();
					this.processCtrl = this.processCtrlChannel.CreateChannel();
				}
				if (this.vdriveCtrl == null)
				{
					this.vdriveCtrl = new VDriveControlClient();
				}
				// The same client instance is kept across attempts. The reset below closes it but
				// keeps the field, so each retry calls Connect on it again.
				this.vdriveCtrl?.Connect();
				// Decremented before the probe so that the catch sees zero on the 60th attempt;
				// starting at 60, the first attempt leaves 59.
				--count;
				try
				{
					// The returned status is discarded; the call only proves that the service
					// answers. processCtrl is not part of the check below.
					this.svcCtrl.GetRunningStatus();
					if (this.datalessCtrl != null && this.accessCtrl != null && this.vdriveCtrl != null)
					{
						break;
					}
				}
				catch (Exception exception)
				{
					// Only the final attempt's failure is logged and kept; the loop then ends
					// because count is zero.
					if (count == 0)
					{
						Log.Write(LogLevels.DeepDebug, LogTypes.Exception, exception.HResult, exception.ToString());
						connectError = exception;
					}
				}
				// Reached only when the attempt did not break. The factories are dropped without
				// being closed, so the next pass builds and opens new ones.
				this.svcCtrl = null;
				this.datalessCtrl = null;
				this.accessCtrl = null;
				this.processCtrl = null;
				this.vdriveCtrl?.Close();
				this.svcCtrlChannel = null;
				this.datalessCtrlChannel = null;
				this.accessCtrlChannel = null;
				this.processCtrlChannel = null;
				// The wait also happens after a failed final attempt, before the loop exits.
				Thread.Sleep(1000);
			}
			if (connectError != null)
			{
				throw connectError;
			}
			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null);
		}

		/// <summary>
		/// 切断
		/// </summary>
		public void Close()
		{
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);

			// Each factory is closed in its own try, so one failure does not stop the others. A
			// factory whose Close throws keeps its field, because the null assignment comes after
			// Close.
			try
			{
				this.svcCtrlChannel?.Close();
				this.svcCtrlChannel = null;
			}
			catch (Exception exception)
			{
				Log.WriteException(exception.HResult, exception);
			}

			try
			{
				this.datalessCtrlChannel?.Close();
				this.datalessCtrlChannel = null;
			}
			catch (Exception exception)
			{
				Log.WriteException(exception.HResult, exception);
			}

			try
			{
				this.accessCtrlChannel?.Close();
				this.accessCtrlChannel = null;
			}
			catch (Exception exception)
			{
				Log.WriteException(exception.HResult, exception);
			}

			try
			{
				this.processCtrlChannel?.Close();
				this.processCtrlChannel = null;
			}
			catch (Exception exception)
			{
				Log.WriteException(exception.HResult, exception);
			}

			// This call has no try, so its exception reaches the caller. The proxy fields are not
			// cleared, so the getters still return the old proxies after Close.
			this.vdriveCtrl?.Close();
			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null);
		}

		/// <summary>
		/// 動作状態取得
		/// </summary>
		/// <returns>動作状態</returns>
		public RunningStatus GetRunningStatus()
		{
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);
			// svcCtrl is set only by ConnectService, so calling this first throws
			// NullReferenceException. The enum is cast to int for the numeric slot of the exit
			// entry.
			RunningStatus result = this.svcCtrl.GetRunningStatus();
			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)result, null);
			return result;
		}

		/// <summary>
		/// サービス側ファイルフィルターデータレス取得
		/// </summary>
		/// <returns>サービス側ファイルフィルターデータレス</returns>
		public IDatalessCtrl GetDatalessCtrl()
		{
			// Returns the field as it stands: null before ConnectService succeeds, and the same
			// proxy after Close.
			return this.datalessCtrl;
		}

		/// <summary>
		/// サービス側ファイルフィルター取得
		/// </summary>
		/// <returns>サービス側ファイルフィルター</returns>
		public IAccessCtrl GetAccessCtrl()
		{
			return this.accessCtrl;
		}

		/// <summary>
		/// 仮想Driver取得
		/// </summary>
		/// <returns>仮想Driver</returns>
		public IVDriveCtrl GetVDriveCtrl()
		{
			return this.vdriveCtrl;
		}

		/// <summary>
		/// プロセス情報取得
		/// </summary>
		/// <returns>プロセス情報</returns>
		public IProcessCtrl GetProcessCtrl()
		{
			return this.processCtrl;
		}
	}
}
