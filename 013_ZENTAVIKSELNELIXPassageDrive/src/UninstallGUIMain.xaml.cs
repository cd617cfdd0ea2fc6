using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// The uninstall wizard's window: UninstallPage1 (confirm, password), UninstallPage2 (removal
    /// running), UninstallPage3 (result, restart). UninstallMain moves it on through
    /// NextPageHandler, raised from a worker thread after the removal, and ends it through
    /// CloseEventHandler.
    /// </summary>
    public partial class UninstallGUIMain : Window
    {

        /// <summary>
        /// Set to 1 when UninstallMain reports a failed start; the pages are then never built.
        /// </summary>
        public int InitStatus = 0;
        public int ExitCode = 0;

        private List<Page> PageList = new List<Page>();
        private int PageIndex = 0;
        /// <summary>
        /// Indices 0 to 2 map to UninstallPage1 to UninstallPage3 and to uninst.Page1 to Page3.
        /// </summary>
        private const int MaxPageIndex = 2;

        private UninstallMain uninst;

        public UninstallGUIMain()
        {
            InitializeComponent();

            try
            {

                uninst = new UninstallMain(this);
                if (uninst.InitStatus != 0) InitStatus = 1;

                if (InitStatus == 0)
                {

                    this.DataContext = uninst;

                    uninst.CloseEventHandler += AppCloseEventHandler;
                    uninst.NextPageHandler += SetNextPageHandler;

                    PageList.Add(new UninstallPage1(uninst));
                    PageList.Add(new UninstallPage2(uninst));
                    PageList.Add(new UninstallPage3(uninst));

                    SetPage();

                }
                else
                {
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format(
                        "  UninstallGUIMain / InitStatus({0})",
                        InitStatus
                        ));
                }

            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }

        }


        /// <summary>
        /// The window has no title bar, so dragging any empty area moves it. DragMove throws when
        /// the left button is no longer pressed, and that is only logged.
        /// </summary>
        private void WindowMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }
        }


        /// <summary>
        /// Back and Forward are cancelled so that the frame's journal cannot change the shown page
        /// apart from PageIndex. Only the Navigate call in SetPage gets through.
        /// </summary>
        private void NavigatingHandler(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {

            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Forward || e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                e.Cancel = true;
            }

            return;

        }


        /// <summary>
        /// The shutter is fully opaque here, so the page swap happens out of sight before it fades
        /// out again.
        /// </summary>
        private void Storyboard_CloseShutter_Completed(object sender, EventArgs e)
        {

            try
            {

                SetPage();

                BeginStoryboard(FindResource("Storyboard_OpenShutter") as Storyboard);

            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }

        }


        private void Storyboard_OpenShutter_Completed(object sender, EventArgs e)
        {

            return;

        }


        /// <summary>
        /// Fades the whole window out; Storyboard_EndApplication_Completed then takes the exit
        /// code and closes. Raised on the window's thread (UninstallMain.ButtonClick), but a call
        /// from another thread is passed to the dispatcher as well. If even that throws, the
        /// window closes at once.
        /// </summary>
        private void AppCloseEventHandler(object sender, AppCloseEventHandlerArg e)
        {

            try
            {

                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => AppCloseEventHandler(sender, e)));
                    return;
                }

                BeginStoryboard(FindResource("Storyboard_EndApplication") as Storyboard);

            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());

                Close();
            }

        }


        /// <summary>
        /// UninstallMain._Page2 raises this on a thread-pool thread once the removal is done, so
        /// the step is handed to the window's dispatcher first. PageIndex changes here; the new
        /// page is shown once the close-shutter animation completes.
        /// </summary>
        private void SetNextPageHandler(object sender, PageEventHandlerArg e)
        {

            try
            {

                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => SetNextPageHandler(sender, e)));
                    return;
                }

                if (PageIndex < MaxPageIndex)
                {

                    PageIndex = PageIndex + 1;

                    BeginStoryboard(FindResource("Storyboard_CloseShutter") as Storyboard);

                }
            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }

        }

        private void Storyboard_EndApplication_Completed(object sender, EventArgs e)
        {
            try
            {

                // The GUI passes UninstallMain's code on as it is (100: cancelled); only the
                // silent run adds 50 to the setup's codes.
                ExitCode = uninst.ExitCode;

                Close();

            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }

            return;

        }



        /// <summary>
        /// Navigates first, then calls the matching UninstallMain step. An out-of-range index or
        /// a null uninst does nothing.
        /// </summary>
        private void SetPage()
        {

            try
            {
                if (PageIndex >= 0 && PageIndex <= MaxPageIndex && uninst != null)
                {

                    FramePage.Navigate(PageList[PageIndex]);


                    switch (PageIndex)
                    {
                        case 0:
                            uninst.Page1();
                            break;
                        case 1:
                            uninst.Page2();
                            break;
                        case 2:
                            uninst.Page3();
                            break;
                    }
                }


            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }

        }

    }
}
