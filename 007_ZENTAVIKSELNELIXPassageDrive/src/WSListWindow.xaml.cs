/*
 * Window showing workspace names and descriptions together with the synchronized server, bound to
 * the PsgdinitMain it is given. Dragging from the body moves the window, and a maximized window is
 * first resized from its MaxWidth/MaxHeight or the screen work area and set back to Normal. A
 * close request is cancelled once so that the "Storyboard_AppEnd" storyboard can play;
 * Storyboard_AppEnd_Completed then marks RunEndAnimation and closes the window for real. Captions,
 * the close button and two Header values are replaced for English or Chinese, and every handler
 * logs its exceptions instead of rethrowing them.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;

    /// <summary>
    /// WorkspaceのList画面を表示するWindowです.
    /// </summary>
    public partial class WSListWindow : Window
    {
        /// <summary>
        /// Distinguishes the user's close request, which is cancelled, from the Close issued after
        /// the end storyboard, which is allowed.
        /// </summary>
        bool RunEndAnimation = false;

        public WSListWindow(PsgdinitMain _parent)
        {
            InitializeComponent();
            InitializeMultiLanguage();
            // The parent becomes the binding source for this window's markup.
            this.DataContext = _parent;
        }

        private void Body_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try {
                // DragMove runs on a normal-sized window: left and top are reset to 0 and the size
                // is fixed before the state changes.
                if (this.WindowState == System.Windows.WindowState.Maximized)
                {
                    // 一度標準モードに戻す.
                    this.Left = 0;
                    this.Top = 0;
                    // マウスカーソルが最大化ウィンドウの中にいる状態だと、
                    // 最大化ウィンドウのサイズで戻そうとするので、上の幅と高さで実サイズを上書きする. 
                    if (this.MaxWidth == System.Double.PositiveInfinity) {
                        // 幅が制限されていない場合は.
                        // スクリーンサイズをそのまま使う.
                        Rect desktopWorkingArea = System.Windows.SystemParameters.WorkArea;
                        // With no width limit the work-area width is used (1920 on a 1920-wide
                        // work area); otherwise the MaxWidth value is used, such as 800.
                        this.Width = desktopWorkingArea.Width;
                    } else {
                        this.Width = this.MaxWidth;
                    }
                    if (this.MaxHeight == System.Double.PositiveInfinity) {
                        // 高さが制限されていない場合は.
                        // スクリーンサイズをそのまま使う.
                        Rect desktopWorkingArea = System.Windows.SystemParameters.WorkArea;
                        // The same rule applies to height: work-area height when MaxHeight is
                        // unlimited, otherwise MaxHeight.
                        this.Height = desktopWorkingArea.Height;
                    } else {
                        this.Height = this.MaxHeight;
                    }
                    this.WindowState = System.Windows.WindowState.Normal;
                }
                // Drag Move.
                this.DragMove();
            } catch (Exception ex) {
                Log.WriteException(ex.HResult, ex, "Body_MouseLeftButtonDown");
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try {
                // While the flag is false, every close attempt is cancelled and the end storyboard
                // is started.
                if (RunEndAnimation == false) {
                    // アニメーションを実行させる.
                    e.Cancel = true;
                    Storyboard sb = this.FindResource("Storyboard_AppEnd") as Storyboard;
                    this.BeginStoryboard(sb);
                }
            } catch (Exception ex) {
                Log.WriteException(ex.HResult, ex, "Window_Closing");
            }
        }

        private void Storyboard_AppEnd_Completed(object sender, EventArgs e)
        {
            try {
                // The flag must be true before Close, or Window_Closing would cancel this call as
                // well.
                RunEndAnimation = true;
                this.Close();
            } catch (Exception ex) {
                Log.WriteException(ex.HResult, ex, "Storyboard_AppEnd_Completed");
            }
        }

        public void InitializeMultiLanguage() {
            string ptt_title = null;
            string close_button = null;
            string key_workspace = null;
            string key_desc = null;
            string lb_server = null;

            try {
                // Languages other than English and Chinese leave every string null, so nothing
                // below is changed.
                if (Env.Language == PassageDrive.Language.en) {
                    // 英語.
                    ptt_title = "Confirm Workspace name";
                    close_button = "Close";
                    key_workspace = "Workspace name";
                    key_desc = "Description";
                    lb_server = "Synchronized Server";
                } else if (Env.Language == PassageDrive.Language.zh) {
                    // 中国語.
                    ptt_title = "确认工作区名称";
                    close_button = "关闭";
                    key_workspace = "工作区名称";
                    key_desc = "说明";
                    lb_server = "使用的服务器";
                }
                // 以下、変更があった場合だけ修正する.
                if (ptt_title != null) {
                    this.langs1.Text = ptt_title;
                }
                if (close_button != null) {
                    this.langs2.Content = close_button;
                }
                if (key_workspace != null) {
                    // langs3 and langs4 take their text through Header, unlike the other controls,
                    // which use Text or Content.
                    this.langs3.Header = key_workspace;
                }
                if (key_desc != null) {
                    this.langs4.Header = key_desc;
                }
                if (lb_server != null) {
                    this.langs5.Text = lb_server;
                }
            } catch (Exception ex) {
                Log.WriteException(ex.HResult, ex, "InitializeMultiLanguage");
            }
        }
    }
}
