/*
 * A user control that holds two images, NormalImage and CheckedImage, for its markup. Both are
 * plain properties without change notification, so later assignments are not signaled to bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// ImageToggleButton.xaml の相互作用ロジック
    /// </summary>
    public partial class ImageToggleButton : UserControl
    {
        public ImageToggleButton()
        {
            InitializeComponent();
        }

        public ImageSource NormalImage { get; set; }
        public ImageSource CheckedImage { get; set; }
    }
}
