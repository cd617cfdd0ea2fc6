using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SELNELIXFramework;
using Xunit;

namespace PassageDrive.Tests
{
    /// <summary>
    /// 002 SELNELIXFramework: the framework log. Env reads settings.ini once, in its static
    /// constructor; the test runs that same reading again after writing settings.ini. In the
    /// fwpfsvc collection, so no other test writes the framework log meanwhile.
    /// </summary>
    [Collection("fwpfsvc")]
    public class FrameworkTests
    {
        private static void LoadSettingsIni()
        {
            typeof(Env).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void LogWrite_ReachesItsFileAtTheSettingsIniLevel_AndNothingBelow()
        {
            string settingsIni = Env.DataDir + @"\settings.ini";
            string logDir = (Env.User.IsSystem ? Env.DataDir : Env.CurrentUserDataDir) + @"\Log";
            Directory.CreateDirectory(Env.DataDir);
            File.WriteAllText(settingsIni, "[System]\r\n# level of the framework log\r\nLogLevel = \"Normal\"\r\n");
            try
            {
                LoadSettingsIni();
                Assert.Equal(LogLevels.Normal, Env.SystemLogLevel);

                Log.Write(LogLevels.Normal, LogTypes.Information, 7, "normal-line", "LogTest");
                Log.Write(LogLevels.Debug, LogTypes.Information, 8, "debug-line", "LogTest");

                string logFile = Directory.GetFiles(logDir).Single(x => Path.GetFileName(x).EndsWith("_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"));
                string text = "";
                for (int i = 0; i < 50 && !text.Contains("normal-line"); i++)
                {
                    Thread.Sleep(100);
                    text = File.ReadAllText(logFile);
                }
                // process,caller,type,status,message (the type prints under one of its names).
                Assert.Contains(",LogTest,", text);
                Assert.Contains(",7,normal-line", text);
                Assert.DoesNotContain("debug-line", text);
                // Below the level nothing is written, not even the dbg file.
                Assert.Single(Directory.GetFiles(logDir));
            }
            finally
            {
                File.Delete(settingsIni);
                LoadSettingsIni();
            }
        }
    }
}
