/*
 * Checks a product license by requesting a URL and turning the reply body into an integer status
 * code. LicenseAuth and ActivateAuth each build a URL, let a registry value replace it, and pass
 * it to CheckLicense. CheckLicense makes the request through WebHelper, reads the whole body,
 * closes the stream and response, and parses the text as the result. Local failures return fixed
 * codes from 100 to 109, or an exception's HResult. LicenseAuth chooses its endpoint from the
 * assembly's product name.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Win32;
using ZENTAVIK.SELNELIX.PassageDrive;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// PassageDriveのライセンスを管理するクラスです。
    /// </summary>
    public class PsgdLic
    {
        /// <summary>
        /// ライセンスサーバへの接続に外部のプロキシサーバを経由するかどうかを取得または設定します
        /// </summary>
        public bool UseProxyConnLicenseServer { get; set; } = true;

        /// <summary>
        /// ライセンスの正当性を判定するために、ネットワーク越しに権限を判定します。
        /// </summary>
        /// <param name="LicenseServerProtocol">プロトコル名</param>
        /// <param name="LicenseServer">ライセンスサーバ名</param>
        /// <param name="url">使用するURL</param>
        /// <returns>ライセンスの適合状態を表す数値 0:権限あり それ以外:要因別のエラー値</returns>
        private int CheckLicense(string LicenseServerProtocol, string LicenseServer, string url)
        {
            // With no network interface available, return 100 at once, before any request is
            // attempted.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return 100;
            }

            var res = 0;
            System.Net.WebResponse response = null;
            try
            {
                // WebHelper fills response through the ref argument. A nonzero result skips every
                // later step except cleanup and logging.
                res = WebHelper.GetWebResponse(LicenseServerProtocol, LicenseServer, url, ref response);
            }
            catch (Exception ex)
            {
                // An exception from the request returns its HResult directly, so callers can get
                // values outside the codes listed here.
                return ex.HResult;
            }

            StreamReader httpStream = null;
            if (res == 0)
            {
                try
                {
                    httpStream = new StreamReader(response.GetResponseStream());
                    if (httpStream == null)
                    {
                        res = 105;
                    }
                }
                catch (Exception ex)
                {
                    res = 106;
                    Log.WriteException(ex.HResult, ex);
                }
            }

            string authResult = null;
            if (res == 0)
            {
                try
                {
                    authResult = httpStream.ReadToEnd();
                    if (authResult == null || authResult.Length <= 0)
                    {
                        res = 107;
                    }
                }
                catch (Exception ex)
                {
                    res = 108;
                    Log.WriteException(ex.HResult, ex);
                }
            }

            // Both objects are closed on every path that reaches this point, before parsing, so a
            // failed read still releases the connection.
            if (httpStream != null)
            {
                httpStream.Close();
            }

            if (response != null)
            {
                response.Close();
            }

            // Logs the status and the raw body before conversion, which keeps a non-numeric reply
            // visible in the log.
            Log.Write(LogLevels.Forefront, LogTypes.Normal, res, string.Format("CheckLicense Result:{0}, Response:{1}", res, authResult));

            if (res == 0)
            {
                try
                {
                    // The server's text becomes the return value. For example, a body of "1" gives
                    // 1, meaning no license. A body such as "OK" fails to parse and gives 109.
                    res = Convert.ToInt32(authResult);
                }
                catch (Exception ex)
                {
                    res = 109;
                    Log.WriteException(ex.HResult, ex);
                }
            }

            return res;
        }

        /// <summary>
        /// ユーザIDと企業コードに基づくライセンスを確認します
        /// </summary>
        /// <param name="UserID">ユーザID</param>
        /// <param name="CorpID">企業コード</param>
        /// <returns>ライセンスの適合状態を表す数値 0:権限あり 1:権限無し それ以外:要因別のエラー値</returns>
        public int LicenseAuth(string UserID, string CorpID)
        {
            Log.Write(LogLevels.Debug, LogTypes.Method, 0, "UserID:" + UserID + ", CorpID:" + CorpID);

            int err = 0;

            string protocol = null;
            string host = null;
            string port = null;
            string path = null;
            string code = null;
            string url = null;

            try
            {
                // The product name is upper-cased, so matching ignores case. A name containing
                // both PASSAGE and DRIVE takes the first branch even if it also contains ZERO and
                // DATA. Any exception is swallowed, which leaves every part null.
                var prodAttr = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
                if (prodAttr != null)
                {
                    if (prodAttr.Product != null)
                    {
                        var prod = prodAttr.Product.ToUpper();
                        if (prod.IndexOf("PASSAGE") >= 0 && prod.IndexOf("DRIVE") >= 0)
                        {
                            protocol = "https";
                            host = "authapi.example";
                            port = "443";
                            path = "/selnelix/api/license/";
                            code = "501";
                        }
                        else if (prod.IndexOf("ZERO") >= 0 && prod.IndexOf("DATA") >= 0 && prod.IndexOf("DRIVE") >= 0)
                        {
                            protocol = "https";
                            host = "keycheck.example";
                            port = "443";
                            path = "/selnelix/zerodatadriveapi/license/";
                            code = "601";
                        }
                    }
                }
            }
            catch
            {
            }

            url = protocol + "://" + host + ":" + port + path + CorpID + "/" + UserID + "/" + code + "/";

            using (var rk = Registry.LocalMachine.OpenSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive"))
            {
                if (rk != null)
                {
                    // The LicenseAuthURL value replaces the composed URL, and the composed URL is
                    // the default when that value is absent. Protocol and host are still passed
                    // from the product branch.
                    url = rk.GetValue("LicenseAuthURL", url)?.ToString();
                }
            }

            Console.WriteLine(url);

            err = CheckLicense(protocol, host, url);

            // Every branch keeps its value unchanged. The comments name the meaning of 0, 1, 10,
            // 11 and 12, and any other code is returned as-is.
            if (err == 0)
            {
                // OK
                err = 0;
            }
            else if (err == 1)
            {
                // ライセンスなし
                err = 1;
            }
            else if (err == 10)
            {
                // 認証に必要な情報の取得に失敗 
                err = 10;
            }
            else if (err == 11)
            {
                // WEB・API接続に失敗
                err = 11;
            }
            else if (err == 12)
            {
                // 認証に失敗
                err = 12;
            }

            Log.Write(LogLevels.Debug, LogTypes.Return, err);
            return err;
        }

        /// <summary>
        /// 企業コードに基づく契約状態を確認します
        /// </summary>
        /// <param name="CorpID">企業コード</param>
        /// <returns>サーバから返された契約状態を表す数値 または 要因別のエラー値</returns>
        public int ActivateAuth(string CorpID)
        {
            Log.Write(LogLevels.Debug, LogTypes.Method, 0, "CorpID:" + CorpID);

            int err = 0;

            string protocol = "https";
            string host = "authapi.example";
            string url = protocol + "://" + host + "/selnelix/api/contract/" + CorpID;

            using (var rk = Registry.LocalMachine.OpenSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive"))
            {
                if (rk != null)
                {
                    url = rk.GetValue("ActivateAuthURL", url)?.ToString();
                }
            }

            Console.WriteLine(url);

            // The server's number, or a local error code, is returned without any mapping.
            err = CheckLicense(protocol, host, url);

            Log.Write(LogLevels.Debug, LogTypes.Return, err);

            return err;
        }
    }
}
