/*
 * Hands each edit of a confirmation PasswordBox to the parent window, which serves as the page's
 * data context, then raises an event so listeners can react.
 */
using System;

using System.Windows;
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Interaction logic for DeactivatePage.xaml
    /// </summary>
    public partial class DeactivatePage : Page
    {
        public DeactivatePage(MainWindow _parent)
        {
            InitializeComponent();

            try
            {
                this.DataContext = _parent;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Assumes DataContext is still the MainWindow set in the constructor.
        /// </summary>
        private void PasswordBox_TextChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be bound: hand it to the window here.
            ((MainWindow)this.DataContext).ConfirmPassword = ((PasswordBox)sender).Password;
            // Raised after the window holds the new value, so handlers read the current password.
            NotifyPasswordChange();
        }

        public event EventHandler<EventArgs> NotifyPasswordChangeHandler;

        protected virtual void NotifyPasswordChange()
        {
            try
            {
                // With no subscribers nothing is raised, and exceptions thrown by handlers are
                // swallowed here.
                if (NotifyPasswordChangeHandler != null)
                {
                    NotifyPasswordChangeHandler(this, new EventArgs());
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
