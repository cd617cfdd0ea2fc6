/*
 * Code-behind for a WPF uninstall page: the constructor loads its XAML content, then binds it to
 * the passed UninstallMain object.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xaml;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// UninstallPage2.xaml の相互作用ロジック
    /// </summary>
    public partial class UninstallPage2 : Page
    {
        public UninstallPage2(UninstallMain _parent)
        {
            InitializeComponent();
            DataContext = _parent;
        }
    }
}
