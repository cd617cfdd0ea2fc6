/*
 * An activation input page whose DataContext is the MainWindow passed to the constructor, so its
 * XAML bindings resolve against that window. Each text edit in the page's TextBox is passed on as
 * the NotifyTextChangeHandler event for listeners outside the page.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;
using System.Security.Cryptography;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// ActivatePage.xaml の相互作用ロジック
    /// </summary>
    public partial class ActivatePage : Page
    {
        public ActivatePage(MainWindow _parent)
        {
            this.InitializeComponent();
            try
            {
                this.DataContext = _parent;
            }
            catch (Exception)
            {
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.NotifyTextChange();
        }
        #region イベントUI連携通知
        /// <summary>
        /// The event is raised with empty EventArgs, so listeners must read the new text from the
        /// bound data themselves. Exceptions thrown by handlers are swallowed in NotifyTextChange
        /// and do not reach the TextBox.
        /// </summary>
        public event EventHandler<EventArgs> NotifyTextChangeHandler;
        protected virtual void NotifyTextChange()
        {
            try
            {
                if (NotifyTextChangeHandler != null)
                {
                    this.NotifyTextChangeHandler(this, new EventArgs());
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

    }
}
