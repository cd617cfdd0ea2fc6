using System;
using System.Windows;

using System.Windows.Threading;


namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        public enum Language
        {
            Japanese = 0,
            English,
            Chinese,
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            int err = 0;
            Log.Write(LogLevels.Normal, LogTypes.Start, 0, null, "OnStartup");
            try
            {
                // Only Test (activated: offers deactivation) and TestInit (not activated, as the
                // installer's pre-install sets it: offers activation) open a window. Every other
                // mode shuts down at once, yet both log entries are still written.
                if (Env.ActivateMode != ActivateMode.Test && Env.ActivateMode != ActivateMode.TestInit)
                {
                    this.Shutdown();
                }
                else
                {
                    var _mainWindow = new MainWindow();
                    _mainWindow.Show();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "OnStartup");
                this.Shutdown();
            }
            // err is never changed, so the End entry always records 0, even after a failure.
            Log.Write(LogLevels.Normal, LogTypes.End, err, null, "OnStartup");

        }
    }
}
