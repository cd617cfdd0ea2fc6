using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// InstallPage4.xaml の相互作用ロジック
    /// All pages share one InstallMain as their binding source.
    /// </summary>
    public partial class InstallPage4 : Page
    {
        public InstallPage4(InstallMain _parent)
        {
            InitializeComponent();
            DataContext = _parent;
        }
    }
}
