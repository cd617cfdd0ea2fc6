/* 
 * 製品認証ツール
 * 概要：ライセンス認証処理
 */

using System;
using System.IO.Ports;
using System.ServiceModel;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// ライセンス認証制御
    /// </summary>
    public class ActivateCtrl : IDisposable
    {
        /// <summary>
        /// The factory and channel are created together in Connect and cleared together by
        /// Disconnect. Activation and Deactivation use m_Channel, so Connect must run first; a null
        /// channel throws inside their try blocks and they return 10000.
        /// </summary>
        ChannelFactory<IActivateCtrl> m_ChannelFactory = null;
        IActivateCtrl m_Channel = null;

        /// <summary>
        /// A named-pipe address on the local machine, used with NetNamedPipeBinding, so the service
        /// must listen at exactly this URI.
        /// </summary>
        private const string EndpointName_ActivateCtrl = "net.pipe://localhost/psgdsvc/ActivateCtrl";

        /// <summary>
        /// 接続
        /// </summary>
        public void Connect()
        {
            try
            {
                // Calling Connect again tears down the previous factory first, so one instance
                // holds only one factory at a time.
                if (m_ChannelFactory != null || m_Channel != null)
                {
                    Disconnect();
                }
                var binding = new NetNamedPipeBinding();
                var epa = new EndpointAddress(ActivateCtrl.EndpointName_ActivateCtrl);
                m_ChannelFactory = new ChannelFactory<IActivateCtrl>(binding, epa);
                m_Channel = m_ChannelFactory.CreateChannel();

            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so m_Channel may stay null and later calls
                // return 10000.
                Log.WriteException(ex.HResult, ex, "Connect");
            }
        }
        /// <summary>
        /// 接続解除
        /// </summary>
        public void Disconnect()
        {
            m_Channel = null;
            try
            {
                // Close shuts the factory down gracefully; if that throws, Abort forces it closed
                // before the field is cleared.
                m_ChannelFactory.Close();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Disconnect");
                m_ChannelFactory.Abort();
            }
            m_ChannelFactory = null;
        }
        public int Activation(string activateInfo, string language)
        {
            int err = 0;
            Log.Write(LogLevels.Normal, LogTypes.Start, 0, null, "Activation");
            try
            {
                // The service's own result code is returned as is; only an exception on this side
                // maps to 10000.
                err = m_Channel.Activation(activateInfo, language);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Activation");
                err = 10000;
            }
            Log.Write(LogLevels.Normal, LogTypes.End, err, null, "Activation");
            return err;
        }
        public int Deactivation()
        {
            int err = 0;
            Log.Write(LogLevels.Normal, LogTypes.Start, 0, null, "Deactivation");
            try
            {
                err = m_Channel.Deactivation();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Deactivation");
                err = 10000;
            }
            Log.Write(LogLevels.Normal, LogTypes.End, err, null, "Deactivation");
            return err;
        }
        #region IDisposable メンバ

        public void Dispose()
        {
            try
            {
                Disconnect();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Dispose");
            }
            ((IDisposable)m_ChannelFactory)?.Dispose();
        }

        #endregion
    }
}
