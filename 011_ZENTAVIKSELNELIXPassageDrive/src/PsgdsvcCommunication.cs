/*
 * Exposes one shared service object over three local named-pipe WCF endpoints and passes incoming
 * calls on to in-process subscribers through events. Constructing the object opens the host, so
 * handlers should be attached before clients call in; a call with no subscriber returns its
 * default result. Each relay method walks the event's invocation list itself and logs entry and
 * exit. It turns an exception into a log entry plus an error code or default value, so the client
 * never receives a fault. Status updates flow the other way through a client callback channel
 * captured by CreateCallback, and Dispose closes the host.
 */
using System;
using System.ServiceModel;
using System.Security.Principal;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// InstanceContextMode.Single is required because the constructor passes this existing instance
    /// to ServiceHost. ConcurrencyMode.Multiple lets calls from several clients run on it at the
    /// same time, so concurrent calls share the static ActivateInfo and the callback field.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]

    //PSGDSVCの通信処理クラス
    public class PsgdsvcCommunication : IActivateCtrl, IUpdateCtrl, ISupportUtility, IDisposable
    {
        /// <summary>
        /// Raised by Activation; when several handlers are attached, the value returned by the last
        /// one becomes the result sent back to the client.
        /// </summary>
        public event ActivateEventHandler ActivateEvent = null;
        public event DeactivateEventHandler DeactivateEvent = null;
        public event Action ExecuteModuleUpdateProcessingEvent = null;
        public event Action<string> ExecuteSettingsUpdateProcessingEvent = null;
        /// <summary>
        /// Each handler reports an error code and a status; ExecuteSettingsUpdateProcessingSync
        /// merges the results of all handlers.
        /// </summary>
        public event Func<string, (PsgdErr PsgdErr, PsgdSettingUpdateStatus Status)> ExecuteSettingsUpdateProcessingSyncEvent = null;
        public event Action<int> OnLicenseStatusChange = null;
        /// <summary>
        /// Holds the activation string from the most recent Activation call that had a subscriber;
        /// being static, it is shared across all instances.
        /// </summary>
        public static string ActivateInfo;

        /// <summary>
        /// Created and opened once by StartServiceHost; closed or aborted by Dispose.
        /// </summary>
        private ServiceHost m_WCFHost = null;
        /// <summary>
        /// Null until a client calls CreateCallback; each later call replaces it with that caller's
        /// channel.
        /// </summary>
        private IUpdateCtrCallback updateCtrCallback = null;
        private bool disposedValue = false;

        //コンストラクタ
        public PsgdsvcCommunication()
        {
            // Opening the host here means the pipe endpoints accept calls as soon as construction
            // returns, possibly before any event handler is attached.
            StartServiceHost();
        }

        //アクティベート
        public int Activation(string activateInfo, string language)
        {
            Log.Write(
                LogLevel: LogLevels.High, LogType: LogTypes.In);

            int result = 0;
            try
            {
                // With no subscriber the method returns 0 and ActivateInfo is left unchanged.
                if (ActivateEvent != null)
                {
                    ActivateInfo = activateInfo;
                    // Handlers are called one at a time in subscription order so each return value
                    // can be read. The result ends as the last handler's value: handlers returning
                    // 3 then 0 give 0. An exception stops the remaining handlers.
                    foreach (Delegate s in ActivateEvent.GetInvocationList())
                    {
                        result = ((ActivateEventHandler)s)(activateInfo, language);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "Activation");
                // Any exception from a handler is reported to the client as 10000 instead of
                // faulting the WCF call.
                result = 10000;
            }

            Log.Write(
                LogLevel: LogLevels.High, LogType: LogTypes.Out,
                Result: result);
            return result;
        }

        //ディアクティベート
        public int Deactivation()
        {
            Log.Write(
                LogLevel: LogLevels.High, LogType: LogTypes.In);

            int result = 0;
            try
            {
                if (DeactivateEvent != null)
                {
                    foreach (Delegate s in DeactivateEvent.GetInvocationList())
                    {
                        // As in Activation, only the last handler's return value is kept.
                        result = ((DeactivateEventHandler)s)();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "Deactivation");
                result = 10000;
            }

            Log.Write(
                LogLevel: LogLevels.High, LogType: LogTypes.Out,
                Result: result);
            return result;
        }

        //モジュール更新
        public void ExecuteModuleUpdateProcessing()
        {
            Log.Write(LogLevels.High, LogTypes.In);

            try
            {
                // Handlers run synchronously on the WCF call thread, so the client waits until all
                // of them finish; a throwing handler skips the rest and is only logged.
                if (ExecuteModuleUpdateProcessingEvent != null)
                {
                    foreach (Delegate s in ExecuteModuleUpdateProcessingEvent.GetInvocationList())
                    {
                        ((Action)s)();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "ExecuteModuleUpdateProcessing");
            }

            Log.Write(LogLevels.High, LogTypes.Out);
        }

        //設定ファイルを更新する処理
        public void ExecuteSettingsUpdateProcessing(String settingsFilePath)
        {
            Log.Write(LogLevels.High, LogTypes.In);

            try
            {
                // Nothing is returned to the client. An exception in one handler stops the later
                // handlers and is only logged.
                if (ExecuteSettingsUpdateProcessingEvent != null)
                {
                    int cnt = 0;
                    foreach (Delegate s in ExecuteSettingsUpdateProcessingEvent.GetInvocationList())
                    {
                        ((Action<String>)s)(settingsFilePath);
                        cnt++;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "ExecuteSettingsUpdateProcessing");
            }
            
            Log.Write(LogLevels.High, LogTypes.Out);
        }

        //設定ファイルを更新する処理(同期実行)
        public (PsgdErr psgdErr, PsgdSettingUpdateStatus settingUpdateStatus) ExecuteSettingsUpdateProcessingSync(String settingsFilePath)
        {
            Log.Write(LogLevels.High, LogTypes.In);

            // Defaults returned when nobody is subscribed: OK together with EXECUTE_FAILED.
            var result = PsgdErr.OK;
            var result_status = PsgdSettingUpdateStatus.EXECUTE_FAILED;
            try
            {
                if (ExecuteSettingsUpdateProcessingSyncEvent != null)
                {
                    int cnt = 0;
                    // Every handler runs even after an error. The status comes from the last
                    // handler and the error code from the first failing one: handlers returning
                    // (OK, A), (E1, B), (E2, C) yield (E1, C). If a handler throws, the values
                    // gathered so far are returned.
                    foreach (Delegate s in ExecuteSettingsUpdateProcessingSyncEvent.GetInvocationList())
                    {
                        (PsgdErr PsgdErr, PsgdSettingUpdateStatus Status) processResult = 
                            ((Func<String, (PsgdErr PsgdErr, PsgdSettingUpdateStatus Status)>)s)(settingsFilePath);
                        result_status = processResult.Status;
                        if (processResult.PsgdErr != PsgdErr.OK)
                        {
                            Log.Write(LogLevels.Middle, LogTypes.Error, (int)processResult.PsgdErr, "[i]");
                            //後続に処理が残っているので中断しない(ただし、エラーコードは置き換えない)
                            if (result == PsgdErr.OK)
                            {
                                result = processResult.PsgdErr;
                            }
                        }
                        cnt++;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "ExecuteSettingsUpdateProcessingSync");
            }

            Log.Write(LogLevels.High, LogTypes.Out,
                Result:(int)result);
            return (result, result_status);
        }

        //WCFホストを起動
        private void StartServiceHost()
        {
            Log.Write(
                LogLevel: LogLevels.High, LogType: LogTypes.In);

            try
            {
                // The null check keeps a second call from creating another host on the same
                // addresses.
                if (m_WCFHost == null) {
                    //WCFホストを起動
                    m_WCFHost = new ServiceHost(this, new Uri("net.pipe://localhost/psgdsvc/"));
                    // Uses transport security on the named pipe; all three endpoints share this
                    // one binding.
                    var pipeBind = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
                    // Infinite send and receive timeouts keep the binding from cutting off
                    // long-running calls or idle sessions.
                    pipeBind.SendTimeout = TimeSpan.MaxValue;
                    pipeBind.ReceiveTimeout = TimeSpan.MaxValue;
                    // Each contract gets its own address under the base net.pipe URI, so clients
                    // choose the endpoint by its contract path.
                    m_WCFHost.AddServiceEndpoint(typeof(IActivateCtrl), pipeBind, (new Uri("net.pipe://localhost/psgdsvc/ActivateCtrl")));
                    m_WCFHost.AddServiceEndpoint(typeof(ZENTAVIK.SELNELIX.PassageDrive.IUpdateCtrl), pipeBind, (new Uri("net.pipe://localhost/psgdsvc/UpdateCtrl")));
                    m_WCFHost.AddServiceEndpoint(typeof(ZENTAVIK.SELNELIX.PassageDrive.ISupportUtility), pipeBind, (new Uri("net.pipe://localhost/psgdsvc/Support")));
                    m_WCFHost.Open();
                }
            }
            catch (Exception e)
            {
                // A failed open is only logged; the service keeps running without a reachable
                // pipe.
                Log.WriteException(e.HResult, e, "StartServiceHost");
            }

            Log.Write(
                LogLevel: LogLevels.High, LogType: LogTypes.Out);
        }

        //ユーザーインターフェイスにモジュールの更新状態を表示する処理
        public void DisplayModuleUpdateStatus(PsgdSoftwareUpdateStatus softwareUpdateStatus, PsgdErr psgdErr)
        {
            Log.Write(LogLevels.High, LogTypes.In);
            try
            {
                // Runs synchronously on the caller's thread and relies on CreateCallback having
                // been called. Any failure, including a callback that was never set, is logged and
                // swallowed.
                updateCtrCallback.DisplayModuleUpdateStatus(softwareUpdateStatus, psgdErr);
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "DisplayModuleUpdateStatus");
            }
            Log.Write(LogLevels.High, LogTypes.Out);
        }

        //ユーザーインターフェイスに設定の更新状態を表示する処理
        public void DisplaySettingUpdateStatus(PsgdSettingUpdateStatus settingUpdateStatus, PsgdErr psgdErr)
        {
            Log.Write(LogLevels.High, LogTypes.In, Message: string.Format("Status:{0} Error:{1}", settingUpdateStatus, psgdErr));
            try
            {
                // Sent on a thread-pool task so the caller does not wait for the client. The task
                // is never awaited, so its exceptions are logged inside the lambda; the
                // null-conditional call skips a missing callback.
                System.Threading.Tasks.Task.Run(() => { try { updateCtrCallback?.DisplaySettingUpdateStatus(settingUpdateStatus, psgdErr); } catch (Exception e) { Log.WriteException(e.HResult, e, "DisplaySettingUpdateStatus"); } });
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "DisplaySettingUpdateStatus");
            }
            Log.Write(LogLevels.High, LogTypes.Out);
        }

        //WCFサービスコントラクトのコールバック処理用
        public void CreateCallback()
        {
            Log.Write(LogLevels.High, LogTypes.In);
            try
            {
                // OperationContext.Current exists only while a client operation is running, so a
                // client must invoke this over a duplex channel; called from any other thread it
                // throws and the exception is logged.
                updateCtrCallback = System.ServiceModel.OperationContext.Current.GetCallbackChannel<IUpdateCtrCallback>();
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "CreateCallback");
            }
            Log.Write(LogLevels.High, LogTypes.Out);
        }

        //ライセンスステータスチェンジ関数
        public void LicenseSatusChange(int licenseStatus)
        {
            Log.Write(LogLevels.High, LogTypes.In);
            try
            {
                if (OnLicenseStatusChange != null)
                {
                    // Each handler receives the same status value; an exception stops the
                    // remaining handlers.
                    foreach (Delegate s in OnLicenseStatusChange.GetInvocationList())
                    {
                        ((Action<int>)s)(licenseStatus);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "LicenseSatusChange");
            }
            Log.Write(
                LogLevel: LogLevels.High, LogType: LogTypes.Out);
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue turns repeated Dispose calls into no-ops.
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        // Close lets in-progress calls finish; if it throws, Abort tears the host
                        // down immediately.
                        m_WCFHost.Close();
                    }
                    catch (Exception) {
                        m_WCFHost.Abort();
                    }
                }
                // Set even when disposing is false, although only the disposing path releases the
                // host.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            try
            {
                // Exceptions from cleanup, such as Abort failing, are logged instead of escaping
                // Dispose.
                Dispose(true);
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "Dispose");
            }
        }

        public PsgdErr ExportSupportInfo(String exportFileName)
        {
            Log.Write(LogLevels.High, LogTypes.In);

            PsgdErr result = PsgdErr.OK;
            try
            {
                // A new SupportUtility is created for each request; if it throws, the exception is
                // logged and the initial OK is returned.
                result = new PassageDrive.SupportUtility().ExportSupportInfo(exportFileName);
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "ExportSupportInfo");
            }

            Log.Write(LogLevels.High, LogTypes.Out, (int)result);
            return result;
        }

        //WCFサーバーProxy用デリゲート
        public delegate int ActivateEventHandler(String activateInfo, String language);
        /// <summary>
        /// Delegate types for the activation events; the int each handler returns is what the WCF
        /// operation passes back to the client.
        /// </summary>
        public delegate int DeactivateEventHandler();
    }
}
