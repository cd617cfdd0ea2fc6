using System;
using System.Net;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Sends the licence server's GET request. Returns 0 with the response on success; otherwise an
    /// error number in PsgdLic's 100-109 range: 101 the URL is not usable, 102 no connection,
    /// 103 the server answered with an error status, 104 any other failure.
    /// </summary>
    public static class WebHelper
    {
        public static int GetWebResponse(string protocol, string server, string url, ref WebResponse response)
        {
            if (string.Equals(protocol, "https", StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }

            WebRequest request;
            try
            {
                request = WebRequest.Create(url);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                return 101;
            }

            request.Method = "GET";
            request.Timeout = 30000;

            try
            {
                response = request.GetResponse();
                return 0;
            }
            catch (WebException ex)
            {
                Log.WriteException(ex.HResult, ex);
                if (ex.Response != null)
                {
                    ex.Response.Close();
                    return 103;
                }
                return ex.Status == WebExceptionStatus.ProtocolError ? 103 : 102;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                return 104;
            }
        }
    }
}
