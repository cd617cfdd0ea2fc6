using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// InstallPage1.xaml の相互作用ロジック
    /// All pages share one InstallMain as their binding source.
    /// </summary>
    public partial class InstallPage1 : Page
    {
        public InstallPage1(InstallMain _parent)
        {
            InitializeComponent();
            DataContext = _parent;
        }
    }
}
