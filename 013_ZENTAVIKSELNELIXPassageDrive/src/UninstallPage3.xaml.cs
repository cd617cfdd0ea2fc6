/*
 * Code-behind for another uninstall page: it loads its XAML content, then makes the shared
 * UninstallMain object its binding source.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// UninstallPage3.xaml の相互作用ロジック
    /// </summary>
    public partial class UninstallPage3 : Page
    {
        public UninstallPage3(UninstallMain _parent)
        {
            InitializeComponent();
            DataContext = _parent;
        }
    }
}
