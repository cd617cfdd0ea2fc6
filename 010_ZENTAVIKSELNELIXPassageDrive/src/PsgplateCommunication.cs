/*
 * Acts as the client side of two WCF named-pipe links to the psgdsvc process: a duplex UpdateCtrl
 * channel whose callbacks land on this same instance, and a Support channel exposed through
 * m_SupportUtility. ConnectPsgdsvcChanel opens both links, and DisconnectPsgdsvcChanel or Dispose
 * closes them. The IUpdateCtrl methods forward directly to the open UpdateCtrl channel, while
 * service callbacks reach the two Display methods, which pass status and error to the handlers
 * subscribed to the matching events. Connect and disconnect failures are logged rather than
 * thrown, so a failed connect shows only as a channel that is still null.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// psgdsvcプロセスとの通信を管理するクラス
    /// </summary>
    public class PsgplateCommunication : IUpdateCtrCallback, IUpdateCtrl, IDisposable
    {
        // サーバーへの通信のためのチャネルファクトリー
        private ChannelFactory<IUpdateCtrl> m_ChannelFactory;
        /// <summary>
        /// Set only when the UpdateCtrl factory is opened, and cleared by DisconnectPsgdsvcChanel.
        /// The IUpdateCtrl forwarding methods below use it unchecked, so they need a successful
        /// connect first.
        /// </summary>
        private IUpdateCtrl m_UpdateCtrlChannel;
        private ChannelFactory<ISupportUtility> m_ChannelFactorySupportUtility;

        /// <summary>
        /// Public so callers can use the Support service directly. It is null before
        /// ConnectPsgdsvcChanelSupportUtility succeeds and again after a disconnect, so callers
        /// must check it.
        /// </summary>
        public ISupportUtility m_SupportUtility;

        // psgdsvcから通知されたモジュールアップデートに関する処理を呼び出すデリゲートの定義
        public event Action<PsgdSoftwareUpdateStatus, PsgdErr> DisplayModuleUpdateStatusEvent;

        // psgdsvcから通知された設定ファイルアップデートに関する処理を呼び出すデリゲートの定義
        public event Action<PsgdSettingUpdateStatus, PsgdErr> DisplaySettingUpdateStatusEvent;

        public PsgplateCommunication()
        {

        }

        #region IUpdateCtrCallbackの実装

        /// <summary>
        /// IUpdateCtrCallbackの実装
        /// psgdsvcから通知されたモジュールアップデートに関する処理を呼び出すメソッド。
        /// 登録されたハンドラを呼び出す.
        /// </summary>
        /// <param name="softwareUpdateStatus">モジュールアップデートの状態</param>
        /// <param name="psgdErr">エラーコード</param>
        public void DisplayModuleUpdateStatus(PsgdSoftwareUpdateStatus softwareUpdateStatus, PsgdErr psgdErr)
        {
            try
            {
                // Handlers are called one at a time from the invocation list. If one throws, the
                // loop stops, the remaining handlers are skipped, and the exception is logged
                // rather than returned to psgdsvc.
                if (this.DisplayModuleUpdateStatusEvent != null)
                {
                    Delegate[] delegates = this.DisplayModuleUpdateStatusEvent.GetInvocationList();

                    foreach (Action<PsgdSoftwareUpdateStatus, PsgdErr> d in delegates)
                    {
                        d(softwareUpdateStatus, psgdErr);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(DisplayModuleUpdateStatus));
            }

        }

        /// <summary>
        /// IUpdateCtrCallbackの実装
        /// psgdsvcから通知された設定ファイルに関する処理を呼び出すメソッド。
        /// 登録されたハンドラを呼び出す
        /// </summary>
        /// <param name="settingUpdateStatus">設定ファイルアップデートの状態</param>
        /// <param name="psgdErr">エラーコード</param>
        public void DisplaySettingUpdateStatus(PsgdSettingUpdateStatus settingUpdateStatus, PsgdErr psgdErr)
        {
            try
            {
                // Same dispatch as DisplayModuleUpdateStatus: an exception from any handler ends
                // the loop and is only logged.
                if (this.DisplaySettingUpdateStatusEvent != null)
                {
                    Delegate[] delegates = this.DisplaySettingUpdateStatusEvent.GetInvocationList();

                    foreach (Action<PsgdSettingUpdateStatus, PsgdErr> d in delegates)
                    {
                        d(settingUpdateStatus, psgdErr);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(DisplaySettingUpdateStatus));
            }
        }
        #endregion

        #region psgdsvcのComInterfaceServiceとの接続開閉管理
        /// <summary>
        /// psgdsvcプロセスとのチャンネルに接続する
        /// </summary>
        public void ConnectPsgdsvcChanel()
        {
            // The UpdateCtrl channel must exist before CreateCallback can register this instance.
            // Connect failures are logged and not thrown, so ?. skips the registration when no
            // channel was made, and a failed registration (service stopped) is logged too.
            this.ConnectPsgdsvcChanelUpdateCtrl();
            try
            {
                this.m_UpdateCtrlChannel?.CreateCallback();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(this.ConnectPsgdsvcChanel));
            }

            this.ConnectPsgdsvcChanelSupportUtility();
        }

        public void ConnectPsgdsvcChanelUpdateCtrl()
        {
            try
            {
                // 通信用チャンネルファクトリがヌルであれば、バインディング、エンドポイント, ファクトリを生成する。
                if (this.m_ChannelFactory == null)
                {

                    // Wrapping this instance as the callback context is what routes psgdsvc's
                    // callbacks into the two Display methods of this class.
                    InstanceContext callback = new InstanceContext(this);

                    NetNamedPipeBinding bindingUpdateCtrl = new NetNamedPipeBinding()
                    {
                        // Noneにすると、サーバー側での作業が1分経過後に進行しない事象が発生するので、サーバー側の処理が遅延が生じても処理ができるようにすCTimeoutをMaxValueにする
                        SendTimeout = TimeSpan.MaxValue
                    };

                    EndpointAddress endpointUpdateCtrl = new EndpointAddress("net.pipe://localhost/psgdsvc/UpdateCtrl");

                    this.m_ChannelFactory = new DuplexChannelFactory<IUpdateCtrl>(callback, bindingUpdateCtrl, endpointUpdateCtrl);
                }

                // The factory is built once and kept. It is opened and a channel created only when
                // it is not already Opening or Opened, so a repeat connect on a live factory
                // leaves the existing channel in place. A Closed or Faulted factory throws on
                // Open, which is logged; DisconnectPsgdsvcChanel sets the field to null so the
                // next connect builds a new factory.
                if (this.m_ChannelFactory.State != CommunicationState.Opening &&
                    this.m_ChannelFactory.State != CommunicationState.Opened)
                {
                    this.m_ChannelFactory.Open();
                    this.m_UpdateCtrlChannel = this.m_ChannelFactory.CreateChannel();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(this.ConnectPsgdsvcChanelUpdateCtrl));
            }
        }

        public void ConnectPsgdsvcChanelSupportUtility()
        {
            try
            {
                // Built the same way as the UpdateCtrl factory, but as a plain ChannelFactory,
                // because this endpoint takes no callback.
                if (this.m_ChannelFactorySupportUtility == null)
                {
                    NetNamedPipeBinding netNamedPipeBinding = new NetNamedPipeBinding()
                    {
                        // Noneにすると、サーバー側での作業が1分経過後に進行しない事象が発生するので、サーバー側の処理が遅延が生じても処理ができるようにすCTimeoutをMaxValueにする
                        SendTimeout = TimeSpan.MaxValue
                    };

                    EndpointAddress endpointAddress = new EndpointAddress("net.pipe://localhost/psgdsvc/Support");

                    this.m_ChannelFactorySupportUtility = new ChannelFactory<ISupportUtility>(netNamedPipeBinding, endpointAddress);
                }
                if (this.m_ChannelFactorySupportUtility.State != CommunicationState.Opening &&
                    this.m_ChannelFactorySupportUtility.State != CommunicationState.Opened)
                {
                    this.m_ChannelFactorySupportUtility.Open();
                    this.m_SupportUtility = this.m_ChannelFactorySupportUtility.CreateChannel();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(this.ConnectPsgdsvcChanelSupportUtility));
            }
        }

        /// <summary>
        /// psgdsvcプロセスとのチャンネルから切断する
        /// </summary>
        public void DisconnectPsgdsvcChanel()
        {
            try
            {
                // Channel references are cleared first, so forwarding calls made after a
                // disconnect find null rather than a closing channel. If either Close throws, only
                // the UpdateCtrl factory is aborted. Both fields are still set to null below, so
                // the next connect starts from new factories.
                this.m_UpdateCtrlChannel = null;
                this.m_SupportUtility = null;
                this.m_ChannelFactory?.Close();
                this.m_ChannelFactorySupportUtility?.Close();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(this.DisconnectPsgdsvcChanel));
                this.m_ChannelFactory?.Abort();
            }

            this.m_ChannelFactory = null;
            this.m_ChannelFactorySupportUtility = null;
        }

        public void Dispose()
        {
            try
            {
                this.DisconnectPsgdsvcChanel();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(this.Dispose));
            }
            ((IDisposable)this.m_ChannelFactory)?.Dispose();
        }
        #  endregion

        #region IUpdateCtrlのメソッド
        /// <summary>
        /// Each IUpdateCtrl method here passes its arguments straight to the service over
        /// m_UpdateCtrlChannel, with no logging or error handling of its own.
        /// </summary>
        public void ExecuteModuleUpdateProcessing()
        {
            this.m_UpdateCtrlChannel.ExecuteModuleUpdateProcessing();
        }

        public void ExecuteSettingsUpdateProcessing(string settingsFilePath)
        {
            this.m_UpdateCtrlChannel.ExecuteSettingsUpdateProcessing(settingsFilePath);
        }

        /// <summary>
        /// Unlike the call above, this one returns the service's error and final status as a tuple.
        /// With SendTimeout at MaxValue, it waits for as long as the service takes.
        /// </summary>
        public (PsgdErr psgdErr, PsgdSettingUpdateStatus settingUpdateStatus) ExecuteSettingsUpdateProcessingSync(string settingsFilePath)
        {
            return this.m_UpdateCtrlChannel.ExecuteSettingsUpdateProcessingSync(settingsFilePath);
        }

        public void CreateCallback()
        {
            this.m_UpdateCtrlChannel.CreateCallback();
        }

        public void LicenseSatusChange(int licenseStatus)
        {
            this.m_UpdateCtrlChannel.LicenseSatusChange(licenseStatus);
        }

        #endregion
    }
}
