/*
 * Window for editing a workspace's name and description, with its bindings resolved against the
 * PsgdinitMain passed to the constructor. It lets the user drag the window from its body,
 * restoring a maximized window to a normal size first, and delays closing until the
 * "Storyboard_AppEnd" storyboard has run. Closing takes two passes: Window_Closing cancels the
 * first request and starts the storyboard, then Storyboard_AppEnd_Completed sets RunEndAnimation
 * and calls Close again, which now goes through. Label texts are swapped for English or Chinese at
 * construction, and every handler logs exceptions instead of letting them propagate.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;

    /// <summary>
    /// WorkspaceのEdit画面を表示するWindowです.
    /// </summary>
    public partial class WSEditWindow : Window
    {
        /// <summary>
        /// False until the end storyboard completes; it is what lets the second Close through while
        /// the first is cancelled.
        /// </summary>
        bool RunEndAnimation = false;

        public WSEditWindow(PsgdinitMain _parent)
        {
            InitializeComponent();
            InitializeMultiLanguage();
            // Binding paths in the markup resolve against the parent object, which is set after
            // the language texts are applied.
            this.DataContext = _parent;
        }

        private void Body_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try {
                // A maximized window is first pinned to the top-left and given explicit size
                // values, then set to Normal, so DragMove acts on a normal-sized window.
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
                        // An unlimited MaxWidth means the full work-area width is used; for
                        // example, a 1920-wide work area gives Width 1920, while MaxWidth 800
                        // would give 800.
                        this.Width = desktopWorkingArea.Width;
                    } else {
                        this.Width = this.MaxWidth;
                    }
                    if (this.MaxHeight == System.Double.PositiveInfinity) {
                        // 高さが制限されていない場合は.
                        // スクリーンサイズをそのまま使う.
                        Rect desktopWorkingArea = System.Windows.SystemParameters.WorkArea;
                        this.Height = desktopWorkingArea.Height;
                    } else {
                        this.Height = this.MaxHeight;
                    }
                    // Set to Normal only after Left, Top, Width and Height are assigned, so the
                    // restored window takes those values.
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
                // On the first close request, the close is cancelled and the end storyboard
                // started; the window stays open until RunEndAnimation becomes true.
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
                // Set before Close so that the Closing handler raised by this call doesn't cancel
                // it and restart the storyboard.
                RunEndAnimation = true;
                this.Close();
            } catch (Exception ex) {
                Log.WriteException(ex.HResult, ex, "Storyboard_AppEnd_Completed");
            }
        }

        public void InitializeMultiLanguage() {
            string ptt_title = null;
            string lb_Name = null;
            string lb_Description = null;
            string bt_Cancel = null;

            try {
                // Only English and Chinese have texts here; for any other language all four
                // strings stay null and the controls keep their markup text.
                if (Env.Language == PassageDrive.Language.en) {
                    // 英語.
                    ptt_title = "Edit Workspace information";
                    lb_Name = "Workspace name (within 50 characters)";
                    lb_Description = "Workspace information (within 500 characters)";
                    bt_Cancel = "Cancel";
                } else if (Env.Language == PassageDrive.Language.zh) {
                    // 中国語.
                    ptt_title = "更改工作区信息";
                    lb_Name = "工作区名称 (不超过50个字符)";
                    lb_Description = "工作区说明 (不超过500个字符)";
                    bt_Cancel = "取消";
                }
                // 以下、変更があった場合だけ修正する.
                if (ptt_title != null) {
                    this.langs1.Text = ptt_title;
                }
                if (lb_Name != null) {
                    this.langs2.Content = lb_Name;
                }
                if (lb_Description != null) {
                    this.langs3.Content = lb_Description;
                }
                if (bt_Cancel != null) {
                    this.langs4.Content = bt_Cancel;
                }
            } catch (Exception ex) {
                Log.WriteException(ex.HResult, ex, "InitializeMultiLanguage");
            }
        }
    }
}
