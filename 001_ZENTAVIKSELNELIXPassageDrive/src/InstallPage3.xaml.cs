using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// InstallPage3.xaml の相互作用ロジック
    /// All pages share one InstallMain as their binding source.
    /// </summary>
    public partial class InstallPage3 : Page
    {
        public InstallPage3(InstallMain _parent)
        {
            InitializeComponent();
            DataContext = _parent;
        }
    }
}
