/*
 * A custom message box that binds its own properties, with DataContext set to itself, for title,
 * text, captions, border colour, warning icon and font. Both constructors funnel into Initialize,
 * which sets the button layout and language and builds ButtonCommand over ButtonClick and
 * CanProcessing. A click with "MESSAGE_OK" or "MESSAGE_CANCEL" sets Result and starts the
 * "MsgWindowEnd" storyboard, and that storyboard's completion handler closes the window. The
 * Processing flag keeps the command disabled while a click is handled. Lang is static, so every
 * instance shares the language chosen by the most recent Initialize.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Threading.Tasks;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// MessageWindow.xaml 
    /// </summary>
    public partial class MessageWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Set in Initialize, with ButtonClick as the action and CanProcessing as the can-execute
        /// test. It stays null if Initialize throws before reaching that line.
        /// </summary>
        public System.Windows.Input.ICommand ButtonCommand { get; set; }
        /// <summary>
        /// The chosen MessageBoxButton layout. It decides whether the cancel button is shown and
        /// which caption the first button gets.
        /// </summary>
        private MessageBoxButton _buttonState;
        private Brush _MessageBorderColor = new SolidColorBrush(System.Windows.Media.Colors.Orange);
        public Brush MessageBorderColor
        {
            get { return _MessageBorderColor; }
            set { this._MessageBorderColor = value; NotifyPropertyChanged("MessageBorderColor"); }
        }
        private string _WindowTitle = "";
        public string WindowTitle
        {
            get { return _WindowTitle; }
            set { this._WindowTitle = value; NotifyPropertyChanged("WindowTitle"); }
        }
        private ResizeMode _Resize = ResizeMode.CanResizeWithGrip;
        public ResizeMode Resize
        {
            get { return _Resize; }
            set { this._Resize = value; NotifyPropertyChanged("Resize"); }
        }
        /// <summary>
        /// The getter rebuilds the caption from _buttonState and Lang on each read. For example,
        /// OKCancel in an English culture reads "OK", while YesNo in Japanese reads "はい".
        /// </summary>
        private String _ButtonTitle_OK = "O K";
        public String ButtonTitle_OK
        {
            get
            {
                switch (_buttonState)
                {
                    case MessageBoxButton.OK:
                    case MessageBoxButton.OKCancel:
                        if (Lang == Language.Japanese)
                        {
                            this._ButtonTitle_OK = "O K";
                        }
                        else
                        {
                            this._ButtonTitle_OK = "OK";
                        }
                        break;
                    case MessageBoxButton.YesNo:
                    case MessageBoxButton.YesNoCancel:
                        if (Lang == Language.Japanese)
                        {
                            this._ButtonTitle_OK = "はい";
                        }
                        else
                        {
                            this._ButtonTitle_OK = "Yes";
                        }
                        break;
                }
                return this._ButtonTitle_OK;
            }
            set { this._ButtonTitle_OK = value; NotifyPropertyChanged("ButtonTitle_OK"); }
        }
        private String _ButtonTitle_Cancel = "キャンセル";
        /// <summary>
        /// The caption depends only on Lang, and any value stored by the setter is replaced on the
        /// next read.
        /// </summary>
        public String ButtonTitle_Cancel
        {
            get
            {
                if (Lang == Language.Japanese)
                {
                    this._ButtonTitle_Cancel = "キャンセル";
                }
                else
                {
                    this._ButtonTitle_Cancel = "Cancel";
                }
                return this._ButtonTitle_Cancel;
            }
            set { this._ButtonTitle_Cancel = value; NotifyPropertyChanged("ButtonTitle_Cancel"); }
        }
        private System.Windows.Visibility _Button_Cancel_Visibility = System.Windows.Visibility.Visible;
        public System.Windows.Visibility Button_Cancel_Visibility
        {
            get { return _Button_Cancel_Visibility; }
            set { this._Button_Cancel_Visibility = value; NotifyPropertyChanged("Button_Cancel_Visibility"); }
        }
        private String _MessageText = "";
        public String MessageText
        {
            get { return _MessageText; }
            set { this._MessageText = value; NotifyPropertyChanged("MessageText"); }
        }
        private System.Windows.Visibility _WarningVisibility = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility WarningVisibility
        {
            get { return _WarningVisibility; }
            set { this._WarningVisibility = value; NotifyPropertyChanged("WarningVisibility"); }
        }

        private String _MessageFont = "";
        public String MessageFont
        {
            get { return _MessageFont; }
            set { this._MessageFont = value; NotifyPropertyChanged("MessageFont"); }
        }

        public MessageWindow(String title, String message, MessageBoxButton btn, Boolean IsResize, Boolean IsWarning, System.Windows.Media.Color _bordercolor, string messageFont = "")
        {
            InitializeComponent();
            this.Initialize(title, message, btn, IsResize, IsWarning, _bordercolor, messageFont);
        }
        /// <summary>
        /// IsOneButton true gives a single OK button with cancel collapsed; false gives OKCancel.
        /// </summary>
        public MessageWindow(String title, String message, bool IsOneButton, Boolean IsResize, Boolean IsWarning, System.Windows.Media.Color _bordercolor, string messageFont = "")
        {
            InitializeComponent();
            this.Initialize(title, message, IsOneButton ? MessageBoxButton.OK : MessageBoxButton.OKCancel, IsResize, IsWarning, _bordercolor, messageFont);
        }
        public void Initialize(String title, String message, MessageBoxButton btn, Boolean IsResize, Boolean IsWarning, System.Windows.Media.Color _bordercolor, string messageFont = "")
        {
            try
            {
                // Binding against itself means each NotifyPropertyChanged call below refreshes the
                // matching XAML element.
                this.DataContext = this;

                // This is stored before the captions are first read, so the ButtonTitle_OK getter
                // sees the right layout.
                this._buttonState = btn;
                // LCID 1041 is Japanese (Japan). Every other UI culture, Chinese included, gets
                // English, so Language.Chinese is never chosen here.
                if (CultureInfo.CurrentUICulture.LCID == 1041) Lang = Language.Japanese;
                else Lang = Language.English;

                //ウィンドウタイトル
                this.WindowTitle = title;
                //メッセージ
                this.MessageText = message;
                //ボタン選択
                switch (this._buttonState)
                {
                    // Only the plain OK layout hides the cancel button; each of the other three
                    // layouts shows it.
                    case MessageBoxButton.OK:
                        this.Button_Cancel_Visibility = System.Windows.Visibility.Collapsed;
                        break;
                    case MessageBoxButton.OKCancel:
                    case MessageBoxButton.YesNoCancel:
                    case MessageBoxButton.YesNo:
                        this.Button_Cancel_Visibility = System.Windows.Visibility.Visible;
                        break;
                }
                //リサイズ
                this.Resize = IsResize ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;
                //ボーダ色
                this.MessageBorderColor = new SolidColorBrush(_bordercolor);
                //警告アイコン
                if (IsWarning)
                {
                    this.WarningVisibility = System.Windows.Visibility.Visible;
                }
                else this.WarningVisibility = System.Windows.Visibility.Collapsed;
                //メッセージ表示フォント
                this.MessageFont = messageFont;

                //コマンド作成
                ButtonCommand = new DelegateCommand<String>(ButtonClick, CanProcessing);
            }
            catch (Exception)
            {
            }
        }

        #region 言語定義
        public enum Language
        {
            Japanese = 0,
            English,
            Chinese,
        }
        #endregion
        /// <summary>
        /// This can be set only from inside the class, and Initialize is where that happens. Being
        /// static, it applies to all open MessageWindows at once.
        /// </summary>
        public static Language Lang { get; private set; }
        #region ウィンドウマウス処理
        /// <summary>
        /// マウス操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WindowMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Dragging a maximized window first restores it to Normal at the top-left corner.
                // Its size becomes MaxWidth/MaxHeight, or the work area when unconstrained; for
                // example, with an infinite MaxWidth and a 1920-wide work area, the window becomes
                // 1920 wide.
                if (this.WindowState == WindowState.Maximized)
                {
                    this.Left = 0;
                    this.Top = 0;
                    if (this.MaxWidth == double.PositiveInfinity)
                    {
                        System.Windows.Rect rect = System.Windows.SystemParameters.WorkArea;
                        this.Width = rect.Width;
                    }
                    else
                    {
                        this.Width = this.MaxWidth;
                    }
                    if (this.MaxHeight == double.PositiveInfinity)
                    {
                        System.Windows.Rect rect = System.Windows.SystemParameters.WorkArea;
                        this.Height = rect.Height;
                    }
                    else
                    {
                        this.Height = this.MaxHeight;
                    }
                    this.WindowState = WindowState.Normal;
                }

                // WPF's DragMove throws when the left button is not down, and the empty catch
                // absorbs that.
                this.DragMove();
            }
            catch (Exception)
            {
            }
        }


        #endregion
        /// <summary>
        /// プロパティの値が変更されたときに呼ばれる。
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {

        }
        /// <summary>
        /// アニメ処理完了メッセージ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MsgWindowEnd_Completed(object sender, EventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Read by the caller after the window closes. It is true only after an OK click, and false
        /// for cancel or for a close without any button.
        /// </summary>
        public Boolean Result = false;

        #region コマンド処理
        private Boolean _Processing = false;
        private bool Processing
        {
            get { return this._Processing; }
            set
            {
                this._Processing = value;

                // The setter queues InvalidateRequerySuggested on the dispatcher so that WPF asks
                // CanProcessing again and enables or disables the bound buttons.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    //MEmo: Command の CanExecute に値を返してもらう
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                    Task.Delay(50).Wait();
                }));
            }
        }
        /// <summary>
        /// Returns false while a click is being handled, so a second click during the closing
        /// animation is ignored.
        /// </summary>
        private Boolean CanProcessing()
        {
            return !this.Processing;
        }

        /// <summary>
        /// ボタンクリック処理
        /// </summary>
        /// <param name="_param"></param>
        public async void ButtonClick(String _param)
        {
            // The flag is raised before the work is queued, so the command reports itself as not
            // executable for the rest of the click.
            this.Processing = true;
            // ButtonClick is async void, so the command invocation does not wait for this queued
            // work.
            await this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The third argument makes the comparison ignore case, so "message_ok" matches
                    // as well.
                    if (String.Compare(_param, "MESSAGE_OK", true) == 0)
                    {
                        this.Result = true;
                        Storyboard sb = this.FindResource("MsgWindowEnd") as Storyboard;
                        this.BeginStoryboard(sb);
                    }
                    else if (String.Compare(_param, "MESSAGE_CANCEL", true) == 0)
                    {
                        this.Result = false;
                        Storyboard sb1 = this.FindResource("MsgWindowEnd") as Storyboard;
                        this.BeginStoryboard(sb1);
                    }
                }
                catch (Exception)
                {
                }
                // For the two known parameters the flag stays true and the buttons stay disabled
                // until the window closes. For any other parameter it is reset, so the buttons
                // work again.
                if (String.Compare(_param, "MESSAGE_OK", true) != 0 && String.Compare(_param, "MESSAGE_CANCEL", true) != 0)
                {
                    this.Processing = false;
                }
            }));
        }
        #endregion
    }
}
