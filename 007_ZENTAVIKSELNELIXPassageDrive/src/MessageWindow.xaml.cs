/*
 * Moves a borderless message window when the user drags its body, and shows the product's full
 * name as its title. When the window is maximized, it first gets a fixed size and the top-left
 * position, then returns to the normal state before the drag starts. Errors are logged and
 * swallowed so the window stays open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public partial class MessageWindow : Window
    {
        public MessageWindow(PsgdinitMain _parent)
        {
            InitializeComponent();

            // The XAML bindings resolve against the shared PsgdinitMain instance that is passed
            // in.
            DataContext = _parent;
            PDTitle.Text = Env.ProductFullName;            
        }

        //----------------------------------------------------------------------
        // Event Procedure
        //----------------------------------------------------------------------
        private void Body_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Left, Top, Width and Height are set while the window is still maximized, so
                // switching to Normal shows it at the top-left corner at that size.
                if (WindowState == WindowState.Maximized)
                {
                    Left = 0; Top = 0;
                    // An unset MaxWidth is PositiveInfinity, so the work-area width is used. For
                    // example, MaxWidth 800 gives a Width of 800.
                    if (this.MaxWidth == Double.PositiveInfinity)
                        this.Width = SystemParameters.WorkArea.Width;
                    else
                        this.Width = this.MaxWidth;

                    if (this.MaxHeight == Double.PositiveInfinity)
                        this.Height = SystemParameters.WorkArea.Height;
                    else
                        this.Height = this.MaxHeight;
                    WindowState = WindowState.Normal;
                }

                // DragMove throws InvalidOperationException if the left button is no longer
                // pressed, and the catch below handles that.
                DragMove();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Body_MouseLeftButtonDown");
                return;
            }
        }
    }
}
