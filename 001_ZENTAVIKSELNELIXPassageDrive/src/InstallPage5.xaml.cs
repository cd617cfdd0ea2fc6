using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// InstallPage5.xaml の相互作用ロジック
    /// All pages share one InstallMain as their binding source.
    /// </summary>
    public partial class InstallPage5 : Page
    {
        public InstallPage5(InstallMain _parent)
        {
            InitializeComponent();
            DataContext = _parent;
        }
    }
}
