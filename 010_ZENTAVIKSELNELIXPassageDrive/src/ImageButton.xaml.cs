/*
 * A user control that exposes NormalImage as a plain property without change notification, so
 * later assignments are not signaled to bindings.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// ImageButton.xaml の相互作用ロジック
    /// </summary>
    public partial class ImageButton : UserControl
    {
        public ImageButton()
        {
            InitializeComponent();
        }

        public ImageSource NormalImage { get; set; }
    }
}
