/*
 * Drives a six-page installer wizard inside one window, using an InstallMain instance both as the
 * data context and as the source of navigation and close events. Next and previous requests change
 * PageIndex and start the close-shutter storyboard. Storyboard_CloseShutter_Completed then calls
 * SetPage, which shows the page at that index in FramePage and runs the matching InstallMain step,
 * and starts the open-shutter storyboard. A close request plays the end-application storyboard,
 * and its completion handler turns InstallMain's exit code into this window's ExitCode and closes
 * the window. Each storyboard start falls back to a dispatcher-queued retry when the direct call
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public partial class InstallGUIMain : Window
    {

        /// <summary>
        /// Set to 1 when InstallMain reports a nonzero InitStatus; in that case no pages are built
        /// and no event handlers are attached, so the wizard cannot move between pages.
        /// </summary>
        public int InitStatus = 0;
        /// <summary>
        /// Stays 0 unless InstallMain ends with a positive exit code;
        /// Storyboard_EndApplication_Completed adds the offset.
        /// </summary>
        public int ExitCode = 0;
        private const int ExitCodeBase = 50;//GUIからのExitcodeと InstallMainからのExitcodeを判別するための50加算
        public bool Reboot = false;

        /// <summary>
        /// Filled in the same order as the cases in SetPage, so index 0 holds InstallPage1 and
        /// index 5 holds InstallPage6.
        /// </summary>
        private List<Page> PageList = new List<Page>();
        private int PageIndex = 0;
        /// <summary>
        /// Highest valid PageIndex; six pages give indices 0 through 5.
        /// </summary>
        private const int MaxPageIndex = 5;

        private InstallMain inst;

        public InstallGUIMain()
        {
            InitializeComponent();

            try
            {

                inst = new InstallMain(this);
                // Any nonzero status from InstallMain is collapsed to 1 here.
                if (inst.InitStatus != 0) InitStatus = 1;



                if (InitStatus == 0)
                {

                    this.DataContext = inst;

                    // InstallMain raises these events; the handlers below change PageIndex or
                    // start the closing animation in response.
                    inst.CloseEventHandler += AppCloseEventHandler;
                    inst.NextPageHandler += SetNextPageHandler;
                    inst.PreviousPageHandler += SetPreviousPageHandler;

                    PageList.Add(new InstallPage1(inst));
                    PageList.Add(new InstallPage2(inst));
                    PageList.Add(new InstallPage3(inst));
                    PageList.Add(new InstallPage4(inst));
                    PageList.Add(new InstallPage5(inst));
                    PageList.Add(new InstallPage6(inst));


                    // Shows index 0 at once, without the shutter animation.
                    SetPage();

                }
                else
                {
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format(
                        "  InstallGUIMain / InitStatus({0}) / result({1})",
                        InitStatus,
                        inst
                        ));
                }

            }
            catch (Exception error)
            {
                // Exceptions here are logged and not rethrown, so the window is still created.
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }

        }


        private void WindowMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer pressed; the catch keeps that
                // from escaping the mouse handler.
                DragMove();
            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }
        }


        private void NavigatingHandler(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {

            // Cancelling journal forward and back keeps FramePage on pages chosen through
            // PageIndex; otherwise the frame's history could show a page different from the index
            // that SetPage and the next/previous handlers work from.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Forward || e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                e.Cancel = true;
            }

            return;

        }


        private void Storyboard_CloseShutter_Completed(object sender, EventArgs e)
        {

            bool executed = false;

            try
            {

                // The page swap happens here, after the close-shutter storyboard, and uses the
                // PageIndex already changed by the next or previous handler.
                SetPage();

                try
                {

                    Storyboard sb = FindResource("Storyboard_OpenShutter") as Storyboard;
                    BeginStoryboard(sb);

                    executed = true;

                }
                catch (Exception error) //renderingスレッドじゃない問題の対応
                {
                    App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
                }

                // If the direct start threw, the same storyboard is queued on the window's
                // dispatcher and started from there.
                if (!executed)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Storyboard sb = FindResource("Storyboard_OpenShutter") as Storyboard;
                        BeginStoryboard(sb);

                        return;

                    }));
                }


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
        /// Starts the end-application storyboard instead of closing at once; the exit code is
        /// copied only when that storyboard's completion handler runs.
        /// </summary>
        private void AppCloseEventHandler(object sender, AppCloseEventHandlerArg e)
        {
            bool executed = false;

            try
            {


                try
                {

                    Storyboard sb = FindResource("Storyboard_EndApplication") as Storyboard;
                    BeginStoryboard(sb);

                    executed = true;

                }
                catch (Exception error) //renderingスレッドじゃない問題の対応
                {
                    App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
                }

                if (!executed)
                {

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Storyboard sb = FindResource("Storyboard_EndApplication") as Storyboard;
                        BeginStoryboard(sb);

                        return;

                    }));

                }
            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());

                // Reached when queuing the retry or the logging throws; the window then closes
                // without the animation and without copying InstallMain's exit code.
                Close();
            }

        }


        private void SetNextPageHandler(object sender, PageEventHandlerArg e)
        {

            bool executed = false;

            try
            {

                // At index 5 a next request does nothing, not even the animation.
                if (PageIndex < MaxPageIndex)
                {

                    // When App.PreInstall is set, or when isExistSetupFile and isExistCorpId are
                    // true and EnableInputScreen is false, moving forward from index 1 jumps by 2
                    // whatever e.Num is: 1 becomes 3, so InstallPage3 at index 2 is not shown.
                    if (App.PreInstall == true || (App.isExistSetupFile == true && App.isExistCorpId == true && App.EnableInputScreen == false))
                    {
                        if (PageIndex == 1)
                        {
                            PageIndex = PageIndex + 2;
                        }
                        else
                        {
                            PageIndex = PageIndex + e.Num;
                        }
                    }
                    else
                    {
                        // Otherwise the event's offset is added as given, so e.Num = 1 moves index
                        // 2 to 3.
                        PageIndex = PageIndex + e.Num;
                    }



                    try
                    {

                        Storyboard sb = FindResource("Storyboard_CloseShutter") as Storyboard;
                        BeginStoryboard(sb);

                        executed = true;

                    }
                    catch (Exception error) //renderingスレッドじゃない問題の対応
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
                    }

                    if (!executed)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Storyboard sb = FindResource("Storyboard_CloseShutter") as Storyboard;
                            BeginStoryboard(sb);

                            return;

                        }));

                    }
                }
            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }



        }

        private void SetPreviousPageHandler(object sender, PageEventHandlerArg e)
        {

            bool executed = false;

            try
            {

                // At index 0 a previous request is ignored.
                if (PageIndex > 0)
                {
                    // The offset is added, not subtracted, so stepping back depends on e.Num being
                    // negative; with e.Num = -1, index 4 becomes 3.
                    PageIndex = PageIndex + e.Num;


                    try
                    {

                        Storyboard sb = FindResource("Storyboard_CloseShutter") as Storyboard;
                        BeginStoryboard(sb);

                        executed = true;

                    }
                    catch (Exception error) //renderingスレッドじゃない問題の対応
                    {
                        App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
                    }

                    if (!executed)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Storyboard sb = FindResource("Storyboard_CloseShutter") as Storyboard;
                            BeginStoryboard(sb);

                            return;

                        }));

                    }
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

                // Positive codes are shifted by ExitCodeBase so they can be told apart from GUI
                // codes: an InstallMain code of 3 becomes 53. A zero or negative code leaves
                // ExitCode unchanged.
                if (inst.ExitCode > 0) ExitCode = inst.ExitCode + ExitCodeBase;

                Close();

            }
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }

            return;

        }



        private void SetPage()
        {

            try
            {
                // An index outside 0..5 or a null InstallMain makes this a no-op, so FramePage
                // keeps its current page.
                if (PageIndex >= 0 && PageIndex <= MaxPageIndex && inst != null)
                {

                    FramePage.Navigate(PageList[PageIndex]);


                    // Each index runs the InstallMain step numbered one higher, after navigation
                    // has started: index 0 runs Page1 and index 5 runs Page6.
                    switch (PageIndex)
                    {
                        case 0:
                            inst.Page1();
                            break;
                        case 1:
                            inst.Page2();
                            break;
                        case 2:
                            inst.Page3();
                            break;
                        case 3:
                            inst.Page4();
                            break;
                        case 4:
                            inst.Page5();
                            break;

                        case 5:
                            inst.Page6();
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
