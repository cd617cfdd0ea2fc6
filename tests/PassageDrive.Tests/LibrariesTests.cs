using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LicenseServerStandIn;
using Microsoft.Win32;
using Xunit;
using ZENTAVIK.SELNELIX.PassageDrive;

namespace PassageDrive.Tests
{
    /// <summary>The licence check (009) against the licence-server stand-in, and the cache scan's (008) file status.</summary>
    public class LibrariesTests
    {
        private const string ProductKey = @"Software\ZENTAVIK\Flex Work Place\PassageDrive";

        private static void SetUrls(string licenseUrl, string activateUrl)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                key.SetValue("LicenseAuthURL", licenseUrl);
                key.SetValue("ActivateAuthURL", activateUrl);
            }
        }

        [Fact]
        public void LicenseAndContractChecks_GetTheServersRefusal()
        {
            using (var server = new RefusingLicenseServer())
            {
                SetUrls(server.BaseUrl + "license/CORP/user@example.com/", server.BaseUrl + "contract/CORP");
                var lic = new PsgdLic();

                Assert.Equal(1, lic.LicenseAuth("user@example.com", "CORP"));
                Assert.Equal(1, lic.ActivateAuth("CORP"));
                Assert.Equal(new[] { "/license/CORP/user@example.com/", "/contract/CORP" }, server.Requests.ToArray());
            }
        }

        [Fact]
        public void LicenseCheck_WithoutAServer_IsNotPassed()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            SetUrls("http://127.0.0.1:" + port + "/license/", "http://127.0.0.1:" + port + "/contract/");

            Assert.Equal(102, new PsgdLic().LicenseAuth("user@example.com", "CORP"));
        }

        [Fact]
        public void LicenseCheck_WithABodyThatIsNoNumber_Gives109()
        {
            var listener = new HttpListener();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            var thread = new Thread(() =>
            {
                var context = listener.GetContext();
                var body = Encoding.ASCII.GetBytes("granted");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            thread.Start();
            try
            {
                SetUrls(url + "license/", url + "contract/");
                Assert.Equal(109, new PsgdLic().ActivateAuth("CORP"));
            }
            finally
            {
                thread.Join(5000);
                listener.Close();
            }
        }

        [Fact]
        public void CacheScan_FileStatus_ComesFromTheOneDriveApp()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                key.SetValue("WorkspaceType", (int)WorkspaceType.OneDrive, RegistryValueKind.DWord);
            }
            Env.RemoteStorageApp = null;

            Assert.Equal(RemoteStorageFileCacheLogStatus.Cached, RemoteStorageFileScan.ConvertAttributesToStatus(Win32API.FileAttributes.Archive | Win32API.FileAttributes.Unpinned));
            Assert.Equal(RemoteStorageFileCacheLogStatus.Uncached, RemoteStorageFileScan.ConvertAttributesToStatus(Win32API.FileAttributes.Archive | Win32API.FileAttributes.RecallOnDataAccess));
            Assert.Equal(RemoteStorageFileCacheLogStatus.Uncached, RemoteStorageFileScan.ConvertAttributesToStatus(Win32API.FileAttributes.Directory));
            Assert.True(Env.RemoteStorageApp.IsUncacheSupport);
        }
    }
}
