/*
 * Code-behind for a message window that the user can move by pressing the left mouse button
 * anywhere on it.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// MessageWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// DragMove throws InvalidOperationException when the left button is not down, so the error
        /// is logged at DeepDebug instead of crashing the window.
        /// </summary>
        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }
        }
    }
}
