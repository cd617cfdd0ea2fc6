/*
 * Shows the workspace-details entry page that follows installation. It fills six captions in
 * English or Chinese from Env.Language. For any other language, only the introduction is replaced,
 * with a Japanese sentence that contains the product short name. The page binds to the shared
 * PsgdinitMain object and shows the product's full name.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public partial class Page_InputWS : Page
    {
        public Page_InputWS(PsgdinitMain _init)
        {
            InitializeComponent();
            InitializeMultiLanguage();
            
            DataContext = _init;
            PDTitle.Text= Env.ProductFullName;
        }

		public void InitializeMultiLanguage() 
		{
            // Each caption stays null unless a branch sets it, and null keeps the XAML text for
            // that element.
            string l1 = null; string l2 = null; string l3 = null; string l4 = null; string l5 = null; string l6 = null;

            try
            {
                if (Env.Language == PassageDrive.Language.English)
                {
                    l1 = "Enter Workspace information";
                    // The introduction is built at run time because it includes
                    // Env.ProductShortName. For that reason every branch, the fallback included,
                    // sets it.
                    l2 = "Installation of " + Env.ProductShortName + " is completed.\nWhen signing in for the first time, you need to group your profile-data on this Client-PC into 'Workspace' unit and migrate to Server.";
                    l3 = "Synchronized Server";
                    // The 50 and 500 character limits appear here only as label text.
                    l4 = "Enter Workspace name (within 50 characters) ";
                    l5 = "Enter Workspace description (within 500 characters)";
                    l6 = "Workspace folder name";
                }
                else if (Env.Language == PassageDrive.Language.Chinese)
                {

                    l1 = "请输入工作区信息";
                    l2 = "检测到" + Env.ProductShortName + "已安装。\n初回登录时，当前PC的文件需要以工作区形式迁移到服务器中。";
                    l3 = "迁移时需要使用的服务器";
                    l4 = "工作区名称 (不超过50个字符)";
                    l5 = "工作区说明 (不超过500个字符)";
                    l6 = "工作区文件夹名称";
                }
                else
                {
                    // Only l2 is set in this branch, so langs1 and langs3 to langs6 keep their
                    // XAML text.
                    l2 = Env.ProductShortName + "がインストールされました。\n最初のサインイン時に、このコンピューターにあるあなたのファイルを「ワークスペース」という単位にまとめ。サーバーへ移行する必要があります。";
                }

                if (l1 != null) langs1.Text = l1;
                if (l2 != null) langs2.Text = l2;
                // langs3 to langs6 are set through Content, while langs1 and langs2 use Text, so
                // the two groups are different control types.
                if (l3 != null) langs3.Content = l3;
                if (l4 != null) langs4.Content = l4;
                if (l5 != null) langs5.Content = l5;
                if (l6 != null) langs6.Content = l6;
            }
            catch (Exception ex)
            {
                // An exception partway through leaves the earlier captions applied and the later
                // ones at their XAML defaults.
                Log.WriteException(ex.HResult, ex, "InitializeMultiLanguage");
                return;
            }                
		}       
    }
}
