using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ServiceModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// LicenseAuthenticaWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class LicenseAuthenticaWindow : Window, INotifyPropertyChanged
    {

        private PsgdLic PsgdLicLib { get; set; }

        #region Property
        /// <summary>
        /// The string backing fields start empty, so bound text stays blank until the constructor
        /// or one of the delegates assigns it.
        /// </summary>
        private string _LA_Productversion = "";
        private string _LA_Settingversion = "";
        private string _LA_Message = "";
        /// <summary>
        /// The default Visibility value is Visible, so the message area shows until Window_Loaded
        /// sets it from LA_Message.
        /// </summary>
        private Visibility _LA_MessageVisibility;
        private string _LA_UpdateModuleMessage = "";
        private string _LA_Copywriter = "";

        /// <summary>
        /// The captions start as Japanese text, but the constructor always overwrites them with the
        /// StrLang choice for the current language.
        /// </summary>
        private string _ButtonCertification = "ライセンス認証";
        /// <summary>
        /// The bool enable flags default to false, so those buttons start disabled until something
        /// sets them true; only support info starts enabled.
        /// </summary>
        private bool _LA_ButtonCertificationEnable;
        private string _ButtonClose = "閉じる";
        private Visibility _LA_ButtonClose;
        private string _ButtonUpdateSetting = "設定更新";
        private bool _LA_ButtonUpdateSettingEnable;
        private string _ButtonUpdateMoudle = "ソフトウェア更新";
        private bool _LA_ButtonUpdateMoudleEnable;
        private string _ButtonSupportInfo = "サポート情報";
        private bool _LA_ButtonSupportInfoEnable = true;

        #endregion

        #region Event
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion EventHandler

        #region Delegate
        /// <summary>
        /// ButtonCommand wraps ButtonClick, so the string parameter a command source passes selects
        /// the action, and any value that is not matched closes the window.
        /// </summary>
        public System.Windows.Input.ICommand ButtonCommand { get; set; }
        /// <summary>
        /// ButtonClick and Window_Loaded invoke these delegates; all except UpdateSetting run on a
        /// thread pool thread, not the UI thread.
        /// </summary>
        public System.Action CheckLicenseAuth { get; set; }
        public System.Action ReLicenseAuth { get; set; }
        public System.Action UpdateModule { get; set; }
        public System.Action UpdateSetting { get; set; }
        public System.Action SupportInfoAction { get; set; }

        #endregion
        #region Method
        /// <summary>
        /// Stores the value and raises PropertyChanged every time, even when the value is
        /// unchanged; CallerMemberName supplies the calling setter's name, so from LA_Message's
        /// setter the event carries "LA_Message".
        /// </summary>
        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The enable and visibility setters use this variant and pass nameof(...) explicitly
        /// instead of relying on the caller name.
        /// </summary>
        protected virtual void NotifyPropertyChanged(String name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion Method
        #region Property
        public string LA_Productversion
        {
            get { return this._LA_Productversion; }
            set { this._LA_Productversion = value; SetProperty(ref _LA_Productversion, value); }
        }

        public string LA_Settingversion
        {
            get { return this._LA_Settingversion; }
            set { this._LA_Settingversion = value; SetProperty(ref _LA_Settingversion, value); }
        }
        public string LA_Message
        {
            get { return this._LA_Message; }
            set { this._LA_Message = value; SetProperty(ref _LA_Message, value); }
        }

        public Visibility LA_MessageVisibility
        {
            get { return this._LA_MessageVisibility; }
            set { this._LA_MessageVisibility = value; SetProperty(ref _LA_MessageVisibility, value); }
        }

        /// <summary>
        /// The backing field is named _LA_UpdateModuleMessage, but bindings and the change event
        /// use the property name LA_UpdateMessage.
        /// </summary>
        public string LA_UpdateMessage
        {
            get { return this._LA_UpdateModuleMessage; }
            set { this._LA_UpdateModuleMessage = value; SetProperty(ref _LA_UpdateModuleMessage, value); }
        }

        public string LA_Copywriter
        {
            get { return this._LA_Copywriter; }
            set { this._LA_Copywriter = value; SetProperty(ref _LA_Copywriter, value); }
        }
        public string ButtonCertification
        {
            get { return this._ButtonCertification; }
            set { this._ButtonCertification = value; SetProperty(ref _ButtonCertification, value); }
        }

        public bool LA_ButtonCertificationEnable
        {
            get { return this._LA_ButtonCertificationEnable; }
            set { this._LA_ButtonCertificationEnable = value; NotifyPropertyChanged(nameof(LA_ButtonCertificationEnable)); }
        }
        public string ButtonClose
        {
            get { return this._ButtonClose; }
            set { this._ButtonClose = value; SetProperty(ref _ButtonClose, value); }
        }
        public Visibility LA_ButtonClose
        {
            get { return this._LA_ButtonClose; }
            set { this._LA_ButtonClose = value; NotifyPropertyChanged(nameof(LA_ButtonClose)); }
        }
        public string ButtonUpdateSetting
        {
            get { return this._ButtonUpdateSetting; }
            set { this._ButtonUpdateSetting = value; SetProperty(ref _ButtonUpdateSetting, value); }
        }

        public bool LA_ButtonUpdateSettingEnable
        {
            get { return this._LA_ButtonUpdateSettingEnable; }
            set { this._LA_ButtonUpdateSettingEnable = value; NotifyPropertyChanged(nameof(LA_ButtonUpdateSettingEnable)); }
        }
        public string ButtonUpdateMoudle
        {
            get { return this._ButtonUpdateMoudle; }
            set { this._ButtonUpdateMoudle = value; SetProperty(ref _ButtonUpdateMoudle, value); }
        }
        public bool LA_ButtonUpdateMoudleEnable
        {
            get { return this._LA_ButtonUpdateMoudleEnable; }
            set { this._LA_ButtonUpdateMoudleEnable = value; NotifyPropertyChanged(nameof(LA_ButtonUpdateMoudleEnable)); }
        }
        public string ButtonSupportInfo
        {
            get { return this._ButtonSupportInfo; }
            set { this._ButtonSupportInfo = value; SetProperty(ref _ButtonSupportInfo, value); }
        }
        public bool LA_ButtonSupportInfoEnable
        {
            get { return this._LA_ButtonSupportInfoEnable; }
            set { this._LA_ButtonSupportInfoEnable = value; NotifyPropertyChanged(nameof(LA_ButtonSupportInfoEnable)); }
        }
        #endregion

        /// <summary>
        /// Falls back to Japanese for any Env.Language other than EN or CN; for example, with
        /// Language.CN, StrLang("閉じる", "Close", "关闭") returns "关闭".
        /// </summary>
        private static string StrLang(string japanese, string english, string chinese)
        {
            string ret = japanese;

            if (Env.Language == global::ZENTAVIK.SELNELIX.PassageDrive.Language.EN) ret = english;
            else if (Env.Language == global::ZENTAVIK.SELNELIX.PassageDrive.Language.CN) ret = chinese;

            return ret;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LicenseAuthenticaWindow()
        {
            InitializeComponent();

            // The product id comparison ignores case; for an id outside the three handled here,
            // the logo keeps its XAML source and LA_Copywriter stays empty.
            if (string.Compare(Env.ProductId, "500", true) == 0)
            {
                //Passage Drive
                LogoPassageDrive.Source = FindResource("PassageDrive_logo") as DrawingImage;
                LA_Copywriter = StrLang("Sample Vendor Inc. 2018-2023 All Rights Reserved",
                            "Sample Vendor Inc. 2018-2023 All Rights Reserved",
                            "Sample Vendor Inc. 2018-2023 All Rights Reserved");
            }
            else if (string.Compare(Env.ProductId, "600", true) == 0)
            {
                //Zero Data Drive
                var uri = string.Format("pack://application:,,,/Resources/ZeroDataDrive_logo.png");
                // This branch loads a PNG through a pack URI. The other branches use FindResource,
                // which throws if the key is missing, and their as cast yields null if the
                // resource is not a DrawingImage.
                LogoPassageDrive.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(uri, UriKind.RelativeOrAbsolute));
                LA_Copywriter = StrLang("Sample Vendor Inc. 2018-2023 All Rights Reserved",
                            "Sample Vendor Inc. 2018-2023 All Rights Reserved",
                            "Sample Vendor Inc. 2018-2023 All Rights Reserved");
            }
            else if (string.Compare(Env.ProductId, "700", true) == 0)
            {
                //Passage Drive for Box
                LogoPassageDrive.Source = FindResource("PassageDriveforBox_logo") as DrawingImage;
                LA_Copywriter = StrLang("Sample Vendor Inc. 2021-2023 All Rights Reserved",
                            "Sample Vendor Inc. 2021-2023 All Rights Reserved",
                            "Sample Vendor Inc. 2021-2023 All Rights Reserved");
            }

            // Setting DataContext to the window makes every binding resolve against these
            // properties; values assigned before this line are still picked up when the bindings
            // attach.
            DataContext = this;
            LA_Productversion = StrLang($"バージョン：{Env.ProductVersion}",
                $"Version：{Env.ProductVersion}",
                $"版 : {Env.ProductVersion}");
            LA_Settingversion = StrLang("設定バージョン：" + Settings.VersionSettings.ToString(),
                "Version : " + Settings.VersionSettings.ToString(),
                "设定版 : " + Settings.VersionSettings.ToString());

            // The captions are set after DataContext, so each assignment raises PropertyChanged
            // and the bound buttons refresh.
            ButtonCommand = new DelegateCommand<string>(ButtonClick);
            ButtonCertification = StrLang("ライセンス認証", "Check license", "Check license");
            ButtonClose = StrLang("閉じる", "Close", "关闭");
            ButtonUpdateMoudle = StrLang("ソフトウェア更新", "Update software", "Update software");
            ButtonUpdateSetting = StrLang("設定更新", "Update setting", "Update setting");
            ButtonSupportInfo = StrLang("サポート情報", "Support info", "Support info");

        }

        /// <summary>
        /// Matches the parameter without regard to case, so "certification" behaves like
        /// "Certification". Any unmatched value, including null, falls through to Close().
        /// Exceptions from a branch, including those thrown by an awaited delegate, are logged with
        /// their HResult instead of escaping this async void method.
        /// </summary>
        public async void ButtonClick(string _param)
        {
            try
            {
                //申請ボタン
                if (string.Compare(_param, "Certification", true) == 0)
                {
                    // Disabling the button for the duration keeps a second click from starting
                    // ReLicenseAuth again while it is still running.
                    this.LicenseActivationButton.IsEnabled = false;
                    await Task.Run(() =>
                    {
                        ReLicenseAuth?.Invoke();
                    });

                    // After the await, execution resumes on the UI thread, so visibility and
                    // IsEnabled can be set directly; an empty message hides the message area.
                    if (string.IsNullOrEmpty(this.LA_Message))
                        this.LA_MessageVisibility = Visibility.Collapsed;
                    else
                        this.LA_MessageVisibility = Visibility.Visible;

                    this.LicenseActivationButton.IsEnabled = true;

                    return;
                }

                if (string.Compare(_param, "UpdateModule", true) == 0)
                {
                    // Unlike the certification branch, this branch does not re-enable the button
                    // after UpdateModule returns.
                    LA_ButtonUpdateMoudleEnable = false;

                    await Task.Run(() =>
                    {
                        UpdateModule?.Invoke();
                    });
                    return;
                }

                if (string.Compare(_param, "UpdateSetting", true) == 0)
                {
                    LA_ButtonUpdateSettingEnable = false;
                    // The Task.Run only posts UpdateSetting to the window's Dispatcher. The
                    // delegate itself therefore runs on the UI thread, and the await completes
                    // once it is queued, not once it finishes.
                    await Task.Run(() =>
                    {
                        this.Dispatcher.BeginInvoke(UpdateSetting);
                    });
                    return;
                }

                if (string.Compare(_param, "SupportInfo", true) == 0)
                {
                    LA_ButtonSupportInfoEnable = false;
                    // The task is not awaited, so ButtonClick returns at once and exceptions
                    // raised inside SupportInfoAction never reach the catch below; the button also
                    // stays disabled.
                    var task = Task.Run(SupportInfoAction);
                    return;
                }

                //閉じる
                Close();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the window stays open after a failed
                // action.
                Log.WriteException(ex.HResult, ex, "ButtonClick");
            }
            
        }

        /// <summary>
        /// ロード
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //管理ツール起動時はライセンス確認せずにスキップ
            if (App.IsAdminControl == false)
            {

                //申請ボタン
                this.LicenseActivationButton.IsEnabled = false;
                // While CheckLicenseAuth runs on a thread pool thread, the certification button
                // stays disabled and the window remains responsive.
                await Task.Run(() =>
                {
                    CheckLicenseAuth?.Invoke();
                });

                // As in the certification branch of ButtonClick, an empty LA_Message after the
                // check collapses the message area.
                if (string.IsNullOrEmpty(this.LA_Message))
                    this.LA_MessageVisibility = Visibility.Collapsed;
                else
                    this.LA_MessageVisibility = Visibility.Visible;

                // The button ends up enabled only if LA_ButtonCertificationEnable is true at this
                // point, so that flag has to be set by the time CheckLicenseAuth returns.
                this.LicenseActivationButton.IsEnabled = this.LA_ButtonCertificationEnable;
            }
            else
            {
                // In admin mode no check runs, so the message is hidden and the certification
                // button keeps whatever state the XAML gives it.
                this.LA_MessageVisibility = Visibility.Collapsed;
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user drag the window by pressing the left button on any area that raises
            // this event; DragMove requires the left button to be down, which this event
            // guarantees.
            this.DragMove();
        }

    }
}
