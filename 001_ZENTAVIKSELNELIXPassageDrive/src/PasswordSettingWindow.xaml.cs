using System.Windows;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// PasswordSettingWindow.xaml の相互作用ロジック
    /// Asks for the uninstall password. Result is true only when OK closed the window; Password
    /// then holds what was typed (InstallMain stores its hash).
    /// </summary>
    public partial class PasswordSettingWindow : Window
    {
        public bool Result { get; private set; } = false;

        public string Password { get; private set; } = "";

        public PasswordSettingWindow()
        {
            InitializeComponent();
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Password = PasswordInput.Password;
            Result = true;
            Close();
        }
    }
}
