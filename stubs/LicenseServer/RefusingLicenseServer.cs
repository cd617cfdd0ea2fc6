// Stand-in for the product's licence/contract server (authapi), which cannot be had here.
// A small HTTP listener on 127.0.0.1 that answers every request with a refusal: the body "1"
// ("no licence" in PsgdLic's numbering). It never answers 0, so no licence or contract check passes.
// Point the product at it with the HKLM values LicenseAuthURL / ActivateAuthURL under
// SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive. Run alone: mono LicenseServerStandIn.exe [port].
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenseServerStandIn
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        public const string Refusal = "1";

        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;

        /// <summary>Paths of the requests received, in order.</summary>
        public List<string> Requests { get; } = new List<string>();

        /// <summary>http://127.0.0.1:port/ of this listener.</summary>
        public string BaseUrl { get; }

        public RefusingLicenseServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                lock (Requests)
                {
                    Requests.Add(context.Request.Url.AbsolutePath);
                }
                var body = Encoding.ASCII.GetBytes(Refusal);
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            using (var server = new RefusingLicenseServer(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine("Refusing licence server at " + server.BaseUrl + " (Ctrl+C ends it)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
