/*
 * Shows the "switch to workspace" progress page. It sets a heading, a wait message and a
 * "completing soon" line in English or Chinese from Env.Language, and keeps the XAML text for
 * other languages. The page binds to the shared PsgdinitMain object and shows the product's full
 * name.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public partial class Page_ChangeWS : Page
    {
        public Page_ChangeWS(PsgdinitMain _init)
        {
            InitializeComponent();
            InitializeMultiLanguage();

            DataContext = _init;
            PDTitle.Text = Env.ProductFullName;
        }

        public void InitializeMultiLanguage()
        {
            // The three strings stay null unless a handled language fills them. Null means the
            // matching langs element keeps its XAML text.
            string l1 = null; string l2 = null; string l3 = null;

            try
            {
                if (Env.Language == PassageDrive.Language.English)
                {
                    l1 = "Switch to the Workspace";
                    l2 = "Workspace is being prepared.\nThis process may take time. Please wait until it is completed.";
                    l3 = "Workspace preparation is completed soon.";
                }
                else if (Env.Language == PassageDrive.Language.Chinese)
                {
                    l1 = "切换工作区";
                    l2 = "工作区准备处里执行中。\n完成此操作可能需要一些时间，请稍候。";
                    l3 = "工作区准备即将完成。";
                }

                if (l1 != null) langs1.Text = l1;
                if (l2 != null) langs2.Text = l2;
                // langs3 holds the "completing soon" line, which is localized along with the
                // heading and message.
                if (l3 != null) langs3.Text = l3;
            }
            catch (Exception ex)
            {
                // Errors are logged rather than thrown, so a failed translation cannot stop the
                // page from being built.
                Log.WriteException(ex.HResult, ex, "InitializeMultiLanguage");
                return;
            }
        }       
    }
}
