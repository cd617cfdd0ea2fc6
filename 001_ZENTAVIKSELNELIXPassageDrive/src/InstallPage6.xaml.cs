using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// InstallPage6.xaml の相互作用ロジック
    /// All pages share one InstallMain as their binding source.
    /// </summary>
    public partial class InstallPage6 : Page
    {
        public InstallPage6(InstallMain _parent)
        {
            InitializeComponent();
            DataContext = _parent;
        }
    }
}
