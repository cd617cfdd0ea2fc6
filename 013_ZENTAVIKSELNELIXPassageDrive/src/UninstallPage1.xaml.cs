/*
 * Creates the first uninstall page, binds it to the shared UninstallMain instance, and shows
 * App.familyName in Family_Name.
 */
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// UninstallPage1.xaml の相互作用ロジック
	/// </summary>
	public partial class UninstallPage1 : Page
	{
		public UninstallPage1(UninstallMain _parent)
		{
			InitializeComponent();
			DataContext = _parent;
			Family_Name.Text = App.familyName;
		}
	}
}
