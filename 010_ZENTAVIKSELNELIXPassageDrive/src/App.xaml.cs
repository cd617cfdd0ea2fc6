using System;
using System.Windows;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Admin control mode: the user psgdinit started the session for is an admin user.
        /// </summary>
        public static bool IsAdminControl { get; private set; }

        /// <summary>
        /// One-time mode: psgdinit selected the one-time workspace.
        /// </summary>
        public static bool IsOnetimeMode { get; private set; }

        private WpfNotifyIcon notifyIcon = null;

        /// <summary>
        /// The hidden window whose timer reads the sync folders' workspace files.
        /// </summary>
        private InvisiblePlate invisiblePlate = null;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // ShutdownMode is OnExplicitShutdown (App.xaml): the plate may stay hidden, and the
            // tray icon lives on without any window.
            IsAdminControl = InitResult.IsAdminUser == true;
            IsOnetimeMode = String.Compare(InitResult.SelectedWorkspaceId, "ONETIME", true) == 0;

            notifyIcon = new WpfNotifyIcon();
            if (notifyIcon.CtorStatus == false)
            {
                notifyIcon.Dispose();
                Shutdown();
            }
            else
            {
                invisiblePlate = new InvisiblePlate();
                invisiblePlate.SearchStart();
            }
        }
    }
}
