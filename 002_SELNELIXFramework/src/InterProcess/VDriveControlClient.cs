/*
 * Client side of the duplex VDriveCtrl pipe. Connect builds a channel factory with this object as
 * the callback instance, opens it and creates the proxy used by the forwarding methods, each
 * wrapped in DeepDebug enter and exit log lines. The service calls back into OnNotifyFormatState,
 * which passes the state to FormatCompletedEventHanlder without waiting. Forwarding calls need a
 * prior Connect because the proxy field is null until then. Close clears both fields, so a later
 * Connect starts over.
 */
using SELNELIXFramework.Interface;
using System;
using System.ServiceModel;

namespace SELNELIXFramework.InterProcess
{
    internal class VDriveControlClient : IVDriveCtrl, IVDriveCtrlCallback
    {
        /// <summary>
        /// Starts as DefaultCallbackHandler. SetFormatCompletedCallback replaces it, and setting
        /// null stops notifications being passed on.
        /// </summary>
        public FormatCompletedEvent FormatCompletedEventHanlder;

        /// <summary>
        /// 仮想ドライブ操作インターフェース
        /// </summary>
        private IVDriveCtrl vDriveCtrl;

        /// <summary>
        /// プロセス操作チャネル
        /// </summary>
        private DuplexChannelFactory<IVDriveCtrl> vDriveCtrlChannel;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public VDriveControlClient()
        {
            FormatCompletedEventHanlder = new FormatCompletedEvent(DefaultCallbackHandler);
        }

        /// <summary>
        /// フォーマット完了時のコールバックの既定処理
        /// </summary>
        /// <param name="result">フォーマット結果</param>
        private void DefaultCallbackHandler(FormatResult result)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);
            // The format result appears as the status number of the exit line; FormatSuccess shows
            // as 3.
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)result, null);
        }

        /// <summary>
        /// 仮想ドライブのフォーマット状態を取得する
        /// </summary>
        /// <returns>フォーマット状態</returns>
        public FormatResult GetFormatState()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);

            // Requires a successful Connect. Communication exceptions are not caught here and
            // reach the caller.
            FormatResult result = vDriveCtrl.GetFormatState();

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)result, null);

            return result;
        }

        /// <summary>
        /// マウント設定を取得する
        /// </summary>
        /// <returns>マウント設定</returns>
        public MountSettingData GetMountSettings()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);

            MountSettingData result = vDriveCtrl.GetMountSettings();

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null);

            return result;
        }

        /// <summary>
        /// フォーマット完了時のコールバック処理を登録する
        /// </summary>
        /// <param name="callbackHandler">コールバック</param>
        public void SetFormatCompletedCallback(FormatCompletedEvent callbackHandler)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);

            // The handler is kept only in this object; the service gets null. Notifications still
            // arrive through OnNotifyFormatState, which uses the stored handler.
            FormatCompletedEventHanlder = callbackHandler;
            vDriveCtrl.SetFormatCompletedCallback(null); // 既定の処理を指定する

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null);
        }

        /// <summary>
        /// マウント設定を更新する
        /// </summary>
        /// <param name="data">マウント設定</param>
        public void UpdateDefaultMountSettings(MountSettingData data)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);

            // This operation is one-way in the contract, so the call returns once the message is
            // sent, without waiting for the service to act.
            vDriveCtrl.UpdateDefaultMountSettings(data);

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null);
        }


        /// <summary>
        /// マウント設定を削除する
        /// </summary>
        public void DeleteDefaultMountSettings()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);

            vDriveCtrl.DeleteDefaultMountSettings();

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null);
        }

        /// <summary>
        /// フォーマット完了状態の通知
        /// </summary>
        /// <param name="state">フォーマット完了状態</param>
        public void OnNotifyFormatState(FormatResult state)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);

            try
            {
                if (FormatCompletedEventHanlder != null)
                {
                    // BeginInvoke queues the handler on the thread pool, so the service's callback
                    // returns at once. Handler exceptions are not seen here; only a failure to
                    // queue the call is logged.
                    FormatCompletedEventHanlder?.BeginInvoke(state, null, null);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null);
        }

        /// <summary>
        /// チャネルの接続
        /// </summary>
        /// <returns>接続状態</returns>
        public bool Connect()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);

            bool result = false;

            NetNamedPipeBinding binding = new NetNamedPipeBinding();
            // MaxValue removes the send timeout, so a call waits as long as the service takes.
            binding.SendTimeout = TimeSpan.MaxValue;

            EndpointAddress endpoint = new EndpointAddress(new Uri(ConstValue.VDriveCtrlEndPoint));

            // The factory is built once and reused. Passing this object as the instance context
            // routes service notifications to OnNotifyFormatState.
            if (vDriveCtrlChannel == null)
            {
                InstanceContext context = new InstanceContext(this);
                vDriveCtrlChannel = new DuplexChannelFactory<IVDriveCtrl>(context, binding, endpoint);
            }

            // A repeated Connect on an opening or opened factory keeps the existing proxy.
            // Exceptions from Open are not caught here.
            if (vDriveCtrlChannel.State != CommunicationState.Opening && 
                vDriveCtrlChannel.State != CommunicationState.Opened)
            {
                vDriveCtrlChannel.Open();
                vDriveCtrl = vDriveCtrlChannel.CreateChannel();
            }

            // Reports the factory's state after the steps above.
            result = vDriveCtrlChannel.State == CommunicationState.Opened;

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null);
            return result;
        }

        /// <summary>
        /// チャネルの切断
        /// </summary>
        public void Close()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null);

            try
            {
                // Close errors are logged and swallowed, so the fields below are still reset.
                vDriveCtrlChannel?.Close();
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
            }

            // Clearing both makes the next Connect build a new factory and proxy.
            vDriveCtrlChannel = null;
            vDriveCtrl = null;

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null);
        }
    }
}
