/*
 * Runs a prepared module update. OnlineUpdateProcessing checks the ModuleUpdateMode setting and,
 * unless it is None, hands off to ExecuteUpdateModule. That method looks for setup.exe in the
 * Modules folder under Env.UpdateTempFolder. Depending on autoRunUpdate it either only reports the
 * installer as ready, or raises OnModuleUpdating, starts the installer hidden with /autoupdate and
 * waits up to five minutes. The outcome comes back twice, as a PsgdSoftwareUpdateStatus return
 * value and as a PsgdErr out parameter that stays Success_Start on success; failures are logged
 * and mapped to Update_ codes instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// モジュール更新。更新用一時フォルダの Modules に置かれたインストーラー(setup.exe)を
    /// /autoupdate で実行する。
    /// </summary>
    public partial class OnlineUpdate : IModuleUpdate
    {
        /// <summary>
        /// インストーラー起動の直前に通知する
        /// </summary>
        public event Action OnModuleUpdating;

        /// <summary>
        /// インストーラーの待機時間
        /// </summary>
        private static readonly TimeSpan SetupTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// 更新用インストーラーのパス
        /// </summary>
        private string SetupFilePath { get { return Env.UpdateTempFolder + @"\Modules\setup.exe"; } }

        /// <summary>
        /// 用意されている更新インストーラーを実行する
        /// </summary>
        /// <param name="autoRunUpdate">true:インストーラーを実行する false:準備完了を返すだけ</param>
        /// <param name="psgdErr">エラーコード</param>
        /// <returns>更新のステータス</returns>
        public PsgdSoftwareUpdateStatus ExecuteUpdateModule(bool autoRunUpdate, out PsgdErr psgdErr)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, autoRunUpdate.ToString());
            PsgdSoftwareUpdateStatus state = PsgdSoftwareUpdateStatus.None;
            // psgdErr starts as Success_Start and each failure branch overwrites it; the final
            // state is derived from whether it is still Success_Start.
            psgdErr = PsgdErr.Success_Start;

            try
            {
                if (!File.Exists(SetupFilePath))
                {
                    // With no installer there is nothing pending, so the state stays None.
                    psgdErr = PsgdErr.Update_NoNewVersion;
                }
                else if (!autoRunUpdate)
                {
                    // The installer exists but autoRunUpdate is false: nothing runs, and psgdErr
                    // stays Success_Start.
                    state = PsgdSoftwareUpdateStatus.InstallerReady;
                }
                else
                {
                    state = PsgdSoftwareUpdateStatus.Installing;
                    // Handlers run synchronously before Process.Start; a handler that throws skips
                    // the installer and ends in the outer catch as Update_UnexpectedError.
                    OnModuleUpdating?.Invoke();

                    Process proc = null;
                    // This inner try separates a failed start (Update_SetupStartFailed) from other
                    // errors, which the outer catch handles.
                    try
                    {
                        var psi = new ProcessStartInfo();
                        psi.FileName = SetupFilePath;
                        psi.Arguments = "/autoupdate";
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        proc = Process.Start(psi);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "ExecuteUpdateModule");
                        psgdErr = PsgdErr.Update_SetupStartFailed;
                    }

                    if (proc != null)
                    {
                        // WaitForExit takes milliseconds, so five minutes is 300000; on timeout
                        // only the code changes, and the setup process is not stopped here.
                        if (!proc.WaitForExit((int)SetupTimeout.TotalMilliseconds))
                        {
                            psgdErr = PsgdErr.Update_SetupTimeout;
                        }
                        else if (proc.ExitCode != 0)
                        {
                            // A nonzero exit code is logged at Normal level, with the code as the
                            // status, before it is mapped to Update_SetupFailed.
                            Log.Write(LogLevels.Normal, LogTypes.Error, proc.ExitCode, "Setup failed.");
                            psgdErr = PsgdErr.Update_SetupFailed;
                        }
                    }

                    // Example: a timeout leaves Update_SetupTimeout and gives Failed; exit code 0
                    // within the limit keeps Success_Start and gives Completed.
                    state = (psgdErr == PsgdErr.Success_Start) ? PsgdSoftwareUpdateStatus.Completed : PsgdSoftwareUpdateStatus.Failed;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "ExecuteUpdateModule");
                psgdErr = PsgdErr.Update_UnexpectedError;
                // Any other exception forces Failed, even if the state had already been set to
                // InstallerReady or Installing.
                state = PsgdSoftwareUpdateStatus.Failed;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)psgdErr, state.ToString());
            return state;
        }

        /// <summary>
        /// モジュール更新のメイン処理
        /// </summary>
        /// <param name="autoRunUpdate">true:更新があればインストーラーを実行する</param>
        /// <param name="psgdErr">エラーコード</param>
        /// <returns>更新のステータス</returns>
        public PsgdSoftwareUpdateStatus OnlineUpdateProcessing(bool autoRunUpdate, out PsgdErr psgdErr)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, autoRunUpdate.ToString());
            PsgdSoftwareUpdateStatus state = PsgdSoftwareUpdateStatus.Confirming;
            psgdErr = PsgdErr.Success_Start;

            // 更新モードが「更新しない」の場合は何もしない
            if (Settings.ModuleUpdateMode == ModuleUpdateMode.None)
            {
                // With updates switched off, the result matches the case where no installer is
                // found: Update_NoNewVersion with None, so callers see both cases the same way.
                psgdErr = PsgdErr.Update_NoNewVersion;
                state = PsgdSoftwareUpdateStatus.None;
            }
            else
            {
                // The out parameter is overwritten, so psgdErr and state both come from
                // ExecuteUpdateModule.
                state = ExecuteUpdateModule(autoRunUpdate, out psgdErr);
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)psgdErr, state.ToString());
            return state;
        }
    }
}
