/*
 * Shared helpers for working with fwpfsvc. They provide one lock object that callers hold around
 * each connect-to-close sequence, an assembly resolver that looks for SELNELIXFramework.dll in its
 * install folder, and factories that return a connected FWPFControl. The transaction helpers begin
 * a transaction on the dataless or process control and return the connection, the control and the
 * transaction id to the caller, who then owns the connection. If a step fails before returning,
 * the helpers close the connection themselves and rethrow.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// SELNELIXFramework(fwpfsvc)の利用補助
    /// </summary>
    public static class FWPFUtil
    {
        /// <summary>
        /// SELNELIXFramework のインストール情報のレジストリキー(HKLM)
        /// </summary>
        private const string REG_FWPF = @"SOFTWARE\ZENTAVIK\Flex Work Place\SELNELIXFramework";

        /// <summary>
        /// SELNELIXFramework の既定のインストールフォルダ
        /// </summary>
        private const string DEFAULT_FWPF_DIR = @"%ProgramFiles%\ZENTAVIK\Flex Work Place\SELNELIXFramework";

        /// <summary>
        /// fwpfsvc の操作(接続からトランザクション終了まで)を直列にするロック
        /// </summary>
        public static object Lockfwpfctrl { get; } = new object();

        /// <summary>
        /// SELNELIXFramework.dll が見つからない時、SELNELIXFramework のインストールフォルダから読み込む
        /// (ここでは SELNELIXFramework の型を使わない: この処理がその読み込みを担うため)
        /// </summary>
        public static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            // Other assembly names return null, so other resolve handlers or the runtime's normal
            // load failure apply.
            if (!string.Equals(name, "SELNELIXFramework", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string dir = null;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(REG_FWPF))
                {
                    // Registry errors are swallowed; a missing key or value falls through to the
                    // default folder.
                    dir = key?.GetValue("InstallPath", null)?.ToString();
                }
            }
            catch (Exception)
            {
            }
            if (string.IsNullOrEmpty(dir))
            {
                dir = DEFAULT_FWPF_DIR;
            }

            // Environment variables such as %ProgramFiles% in the folder are expanded before name
            // + ".dll" is appended.
            string path = Path.Combine(Environment.ExpandEnvironmentVariables(dir), name + ".dll");
            if (!File.Exists(path))
            {
                // Returning null when the file is absent lets the load fail as it would without
                // this handler.
                return null;
            }
            return Assembly.LoadFrom(path);
        }

        /// <summary>
        /// fwpfsvc に接続したインスタンスを返す
        /// </summary>
        public static SELNELIXFramework.InterProcess.FWPFControl GetConnectionInstance()
        {
            var fwpfc = new SELNELIXFramework.InterProcess.FWPFControl();
            fwpfc.ConnectService();
            // The caller owns the returned connection and must Close it, as EphemeralDrive does in
            // its finally blocks.
            return fwpfc;
        }

        /// <summary>
        /// fwpfsvc に接続し、データレス設定のトランザクションを開始する
        /// </summary>
        public static (SELNELIXFramework.InterProcess.FWPFControl, SELNELIXFramework.Interface.IDatalessCtrl, int) GetDatalessTransatcion(uint appId)
        {
            var fwpfc = GetConnectionInstance();
            try
            {
                var dataless = fwpfc.GetDatalessCtrl();
                // If TransactionBegin throws, the catch below closes the connection, so the caller
                // never receives a connection it does not know about.
                int txId = dataless.TransactionBegin(appId);
                return (fwpfc, dataless, txId);
            }
            catch (Exception)
            {
                fwpfc.Close();
                throw;
            }
        }

        /// <summary>
        /// fwpfsvc に接続し、プロセス設定のトランザクションを開始する
        /// </summary>
        public static (SELNELIXFramework.InterProcess.FWPFControl, SELNELIXFramework.Interface.IProcessCtrl, int) GetProcessTransatcion(uint appId)
        {
            // Same pattern as GetDatalessTransatcion, using the process control instead.
            var fwpfc = GetConnectionInstance();
            try
            {
                var process = fwpfc.GetProcessCtrl();
                int txId = process.TransactionBegin(appId);
                return (fwpfc, process, txId);
            }
            catch (Exception)
            {
                fwpfc.Close();
                throw;
            }
        }
    }
}
