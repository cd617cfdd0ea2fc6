/*
 * Fronts the online module updater. It creates an OnlineUpdate and a SettingUpdate, forwards the
 * two module-update calls, and turns any exception from them into Exception_ModuleUpdate with a
 * fallback status. It also relays the updater's OnModuleUpdating event to its own subscribers: one
 * handler is attached to the updater when the first subscriber arrives and detached when the last
 * one leaves, so the updater holds at most one reference back to this controller.
 */
using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// 更新処理コントローラー
    /// </summary>
    public class UpdateController
    {
        /// <summary>
        /// モジュール更新クラス
        /// </summary>
        public IModuleUpdate OnlineModuleUpdate { get; private set; }
        /// <summary>
        /// 設定ファイル更新クラス
        /// </summary>
        public ISettingUpdate SettingUpdate { get; private set; }

        #region 外部からのイベント登録・解除用
        /// <summary>
        /// Holds this controller's own subscribers; the public event below only adds to and removes
        /// from it.
        /// </summary>
        private event Action m_OnModuleUpdating;
        public event Action OnModuleUpdating
        {
            add
            {
                // A null delegate means there are no subscribers yet, so this is the point to
                // attach the relay to the updater.
                if(m_OnModuleUpdating == null)
                {
                    OnlineModuleUpdate.OnModuleUpdating += OnModuleUpdatingCall;
                }
                m_OnModuleUpdating += value;
            }
            remove
            {
                m_OnModuleUpdating -= value;
                // Once the last subscriber is removed, the delegate becomes null again and the
                // relay is detached.
                if (m_OnModuleUpdating == null)
                {
                    OnlineModuleUpdate.OnModuleUpdating -= OnModuleUpdatingCall;
                }
            }
        }
        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public UpdateController()
        {
            OnlineModuleUpdate = new OnlineUpdate();
            SettingUpdate = new SettingUpdate();
        }

        /// <summary>
        /// 「常時」モジュールチェック用で実行したアップデートモジュールのステータス
        /// </summary>
        /// <returns>更新のステータス</returns>
        public PsgdSoftwareUpdateStatus ExecuteUpdateModule(out PsgdErr psgdErr)
        {
            // If the updater throws, Updating is returned together with Exception_ModuleUpdate.
            var state = PsgdSoftwareUpdateStatus.Updating;
            psgdErr = PsgdErr.Unknown;
            try
            {
                state = OnlineModuleUpdate.ExecuteUpdateModule(true, out psgdErr);
            }
            catch (Exception ex)
            {
                psgdErr = PsgdErr.Exception_ModuleUpdate;
                Log.WriteException(ex.HResult, ex);
            }
            return state;
        }

        /// <summary>
        /// モジュールのオンライン更新のメイン処理
        /// </summary>
        /// <param name="psgdErr">エラーコード・前回時の値を渡す</param>
        /// <returns>アップデートモジュール情報</returns>
        public PsgdSoftwareUpdateStatus OnlineUpdateProcessing(bool autoRunUpdate, out PsgdErr psgdErr)
        {
            // If the updater throws, Confirming is returned together with Exception_ModuleUpdate.
            var state = PsgdSoftwareUpdateStatus.Confirming;
            psgdErr = PsgdErr.Unknown;
            try
            {
                state = OnlineModuleUpdate.OnlineUpdateProcessing(autoRunUpdate, out psgdErr);
            }
            catch (Exception ex)
            {
                psgdErr = PsgdErr.Exception_ModuleUpdate;
                Log.WriteException(ex.HResult, ex);
            }
            return state;
        }

        /// <summary>
        /// イベントハンドラを介さず、UpdateControllerに処理を移譲してもらう(超暫定版)
        /// </summary>
        private void OnModuleUpdatingCall()
        {
            try
            {
                if (m_OnModuleUpdating != null)
                {
                    // Subscribers run one after another in this loop. An exception from one skips
                    // the rest, is logged, and does not reach the updater that raised the event.
                    var dels = m_OnModuleUpdating.GetInvocationList();
                    foreach (var del in dels)
                    {
                        ((Action)del)();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
        }
    }
}
