/*
 * Shows the page displayed while a workspace is being created. It sets the heading and wait
 * message in English or Chinese from Env.Language, binds to the shared PsgdinitMain object, and
 * shows the product's full name.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public partial class Page_CreateWS : Page
    {
        public Page_CreateWS(PsgdinitMain _init)
        {
            InitializeComponent();
            InitializeMultiLanguage();

            DataContext = _init;
            PDTitle.Text = Env.ProductFullName;
        }

        public void InitializeMultiLanguage()
        {
            // Null means "leave the XAML text"; only English and Chinese assign values.
            string l1 = null; string l2 = null;

            try
            {
                if (Env.Language == PassageDrive.Language.English)
                {
                    l1 = "Create Workspace";
                    l2 = "Workspace is being created.\nThis process may take time. Please wait until it is completed.";
                }
                else if (Env.Language == PassageDrive.Language.Chinese)
                {
                    l1 = "创建工作区";
                    l2 = "正在创建工作区。\n完成此操作可能需要一些时间，请稍候。";
                }

                // The checks against null let unsupported languages fall back to the XAML defaults
                // instead of blanking the text.
                if (l1 != null) langs1.Text = l1;
                if (l2 != null) langs2.Text = l2;
            }
            catch (Exception ex)
            {
                // Failures are logged and the constructor carries on, setting DataContext and the
                // title.
                Log.WriteException(ex.HResult, ex, "InitializeMultiLanguage");
                return;
            }
        }
    }
}
