/*
 * Shows the page for switching to a one-time workspace, with the product title and a heading and
 * message in English or Chinese chosen by Env.Language. For any other language, the text defined
 * in XAML stays as it is.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public partial class Page_ChangeOnetimeEnv : Page
    {
        public Page_ChangeOnetimeEnv(PsgdinitMain _init)
        {
            InitializeComponent();
            InitializeMultiLanguage();

            DataContext = _init;
            PDTitle.Text = Env.ProductFullName;
        }

		public void InitializeMultiLanguage( ) 
		{
            // A null string means "keep the XAML text", so only the languages handled below
            // replace it.
            string l1 = null; string l2 = null;

            try
            {
                if (Env.Language == PassageDrive.Language.English)
                {
                    l1 = "Switch to one-time Workspace";
                    l2 = "Since problems occurred during processing, switch to the temporarily usable environment.\n\nPlease sign-out immediately after sign-in and sign-in again as the correct user.";
                }
                else if (Env.Language == PassageDrive.Language.Chinese)
                {
                    l1 = "切换到临时工作区";
                    l2 = "程序执行时发生错误，切换到临时环境。\n\n登录后自动退出登录，请输入正确的用户名。";
                }

                // Each element is written only when its string was set, so one language can leave
                // some elements unchanged.
                if (l1 != null) langs1.Text = l1;
                if (l2 != null) langs2.Text = l2;                
            }
            catch (Exception ex)
            {
                // If an exception occurs, it is logged and the page keeps whatever text was
                // already applied.
                Log.WriteException(ex.HResult, ex, "InitializeMultiLanguage");
                return;
            }
		}       
    }
}
