/*
 * Shows the page for choosing the workspace to migrate to. It sets five captions in English or
 * Chinese from Env.Language, and other languages keep the XAML text. The page binds to the shared
 * PsgdinitMain object and shows the product's full name.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public partial class Page_SelectWS : Page
    {
        public Page_SelectWS(PsgdinitMain _init)
        {
            InitializeComponent();
            InitializeMultiLanguage();

            DataContext = _init;
            PDTitle.Text = Env.ProductFullName;
        }

		public void InitializeMultiLanguage() 
		{
            // A null string means "not localized", and the matching element keeps its XAML text.
            string l1=null; string l2=null; string l3=null; string l4=null; string l5=null; 

            try
            {
                if (Env.Language == PassageDrive.Language.English)
                {
                    l1 = "Select Workspace";
                    // The trailing newline in the instruction is kept in both languages, so the
                    // text block has an empty line after it.
                    l2 = "Select the Workspace to migrate to.\n";
                    l3 = "Synchronized Server";
                    l4 = "Workspace name";
                    l5 = "Workspace description";
                }
                else if (Env.Language == PassageDrive.Language.Chinese)
                {

                    l1 = "选择的工作区";
                    l2 = "请选择您将要使用的工作区。\n";
                    l3 = "使用的服务器";
                    l4 = "工作区名称";
                    l5 = "工作区説明";
                }

                // langs1 and langs2 take Text, while langs3 to langs5 take Content.
                if (l1 != null) langs1.Text = l1;
                if (l2 != null) langs2.Text = l2;
                if (l3 != null) langs3.Content = l3;
                if (l4 != null) langs4.Content = l4;
                if (l5 != null) langs5.Content = l5;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the page still gets its DataContext and
                // title.
                Log.WriteException(ex.HResult, ex, "InitializeMultiLanguage");
                return;
            }
		}       
    }
}
