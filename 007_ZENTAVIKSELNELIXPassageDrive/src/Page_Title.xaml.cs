/*
 * Shows the title page, bound to the shared PsgdinitMain object, with the product family, short
 * name and option name taken from Env.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public partial class Page_Title : Page
    {
        public Page_Title(PsgdinitMain _init)
        {
            InitializeComponent();

            DataContext = _init;
            PDFamily.Text = Env.ProductFamilyName;
            PDTitle.Text = Env.ProductShortName;
            PDOption.Text = Env.ProductOptionName;
        }
    }
}
