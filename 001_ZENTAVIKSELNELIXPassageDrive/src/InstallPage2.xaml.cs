using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// InstallPage2.xaml の相互作用ロジック
    /// All pages share one InstallMain as their binding source.
    /// </summary>
    public partial class InstallPage2 : Page
    {
        public InstallPage2(InstallMain _parent)
        {
            InitializeComponent();
            DataContext = _parent;
        }
    }
}
