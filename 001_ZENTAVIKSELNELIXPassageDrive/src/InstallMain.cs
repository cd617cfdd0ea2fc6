/*
 * Runs a multi-page WPF install wizard and serves as the data context its windows bind to.
 * Bindable properties supply the captions for the current language, page state and input values.
 * Two command objects route button parameters to ButtonClick and ButtonClickMsg. Page1 through
 * Page6 are public entry points, one per page: page 3 copies App.Params into editable properties,
 * and the P3NEXT button validates them with CheckInputData and writes them back through
 * ConfirmParameter. Page 4 renders a summary from App.Params, page 5 runs PassageDriveSetup on a
 * worker task, and page 6 chooses between reboot, finish and error. Page moves and closing are
 * raised as events for subscribers, and state is shared through the static Lang, the global
 * App.Params record and the ExitCode handed from page 5 to page 6.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.IO;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Implements INotifyPropertyChanged so WPF bindings can refresh. Only properties whose setters
    /// call NotifyPropertyChanged update on screen after a change. The caption getters raise
    /// nothing, so they show whatever Lang was when a binding read them.
    /// </summary>
    public class InstallMain : INotifyPropertyChanged
    {
        /// <summary>
        /// The constructor sets this to 1 when PassageDriveSetup reports a non-zero InitStatus. It
        /// stays 0 otherwise, including when the constructor's catch logs an exception thrown
        /// before that check is reached.
        /// </summary>
        public int InitStatus = 0;
        /// <summary>
        /// Owning window. Its Dispatcher marshals work from the worker tasks back to the UI thread,
        /// and its Reboot flag is set by the ENDNOW button and by _Page6 when a restart is
        /// requested.
        /// </summary>
        private InstallGUIMain Parent;

        /// <summary>
        /// Created in the constructor. _Page5 uses it to run the install and, when the install
        /// fails, the uninstall that undoes it.
        /// </summary>
        private PassageDriveSetup setup;

        /// <summary>
        /// Holds the install result from _Page5, where 0 means success, or EXITCODE_GUICANCEL after
        /// the user confirms a cancel. _Page6 reads it to choose the final message and buttons.
        /// </summary>
        public int ExitCode;

        /// <summary>
        /// Bounds in MB for P3_RAMDiskSize_Value. Both default to 0 until the
        /// P3_WorkspaceLocationItem setter first runs. The P3NEXT handler applies them as a clamp.
        /// </summary>
        public int MaximumSize;
        public int MinimumSize;

        /// <summary>
        /// Holds the dialog most recently created by ShowMessage. ButtonClickMsg closes it, so it
        /// must already exist when a MESSAGE_OK or MESSAGE_CANCEL command arrives; otherwise the
        /// resulting exception is only logged.
        /// </summary>
        private MessageWindow MsgWnd;

        /// <summary>
        /// Set true in _Page6 when Shutdown.exe is found under %SystemRoot%\System32. Nothing in
        /// this class resets it to false.
        /// </summary>
        private bool ExistShutdownEXE = false;

        /// <summary>
        /// Stored in ExitCode only when the user confirms the interruption dialog opened by the
        /// CANCEL button.
        /// </summary>
        private static int EXITCODE_GUICANCEL = 100;

        // コマンドの変換
        public ICommand ButtonCommand { get; set; }
        /// <summary>
        /// Command for the message dialog's buttons. ButtonClick keeps Processing true while
        /// ShowMessage blocks in ShowDialog, so CanProcessing returns false for that whole time.
        /// This command has its own ProcessingMsg flag and is not held by that state.
        /// </summary>
        public ICommand ButtonCommandMsg { get; set; }

        // メッセージダイアログ用
        private bool Button_MESSAGE_OK { get; set; }
        /// <summary>
        /// ShowMessage sets both flags false, then ButtonClickMsg sets one of them true just before
        /// closing the dialog. Callers read them after ShowMessage returns. Both stay false if the
        /// dialog is closed any other way.
        /// </summary>
        private bool Button_MESSAGE_CANCEL { get; set; }

        /// <summary>
        /// Static, so every instance and every caption getter share the language chosen by the most
        /// recently constructed InstallMain.
        /// </summary>
        public static App.Language Lang { get; private set; }

        private string _WindowTitle = App.fullName + " のインストール";
        /// <summary>
        /// Like the other language-dependent captions below, the getter rebuilds its backing field
        /// from Lang on every read. A value passed to the setter is therefore replaced the next
        /// time the property is read.
        /// </summary>
        public String WindowTitle
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _WindowTitle = App.fullName + " のインストール";
                }
                else
                {
                    _WindowTitle = App.fullName + " Installation";
                }
                return _WindowTitle;
            }
            set
            {
                _WindowTitle = value;
            }
        }

        private string _ButtonTitle_Cancel = "キャンセル";
        public String ButtonTitle_Cancel
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _ButtonTitle_Cancel = "キャンセル";
                }
                else
                {
                    _ButtonTitle_Cancel = "Cancel";
                }
                return _ButtonTitle_Cancel;
            }
            set
            {
                _ButtonTitle_Cancel = value;
            }
        }

        private string _ButtonTitle_Back = "戻 る";
        public String ButtonTitle_Back
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _ButtonTitle_Back = "戻 る";
                }
                else
                {
                    _ButtonTitle_Back = "Return";
                }
                return _ButtonTitle_Back;
            }
            set
            {
                _ButtonTitle_Back = value;
            }
        }

        private System.Windows.Visibility _Page4_ButtonVisibility_Back;

        /// <summary>
        /// Page4 hides the back button for pre-install runs, and when a setup file exists without
        /// the input screen. Until then it holds the enum's zero value, which is Visible.
        /// </summary>
        public System.Windows.Visibility Page4_ButtonVisibility_Back
        {
            get 
            {
                return _Page4_ButtonVisibility_Back;
            }
            set 
            {
                _Page4_ButtonVisibility_Back = value;
                NotifyPropertyChanged("Page4_ButtonVisibility_Back");
            }
        }

        private string _ButtonTitle_Next = "次 へ";
        public String ButtonTitle_Next
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _ButtonTitle_Next = "次 へ";
                }
                else
                {
                    _ButtonTitle_Next = "Next";
                }
                return _ButtonTitle_Next;
            }
            set
            {
                _ButtonTitle_Next = value;
            }
        }

        private string _ButtonTitle_Run = "実 行";
        public String ButtonTitle_Run
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _ButtonTitle_Run = "実 行";
                }
                else
                {
                    _ButtonTitle_Run = "Done";
                }
                return _ButtonTitle_Run;
            }
            set
            {
                _ButtonTitle_Run = value;
            }
        }

        private string _ButtonTitle_OK = "O K";
        public String ButtonTitle_OK
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _ButtonTitle_OK = "O K";
                }
                else
                {
                    _ButtonTitle_OK = "O K";
                }
                return _ButtonTitle_OK;
            }
            set
            {
                _ButtonTitle_OK = value;
            }
        }

        private String _MessageDlgText;
        /// <summary>
        /// Text shown by the MessageWindow, whose DataContext ShowMessage sets to this instance.
        /// The dialog properties notify on change because one instance feeds every dialog in turn.
        /// </summary>
        public String MessageDlgText
        {
            get
            {
                return _MessageDlgText;
            }
            set
            {
                _MessageDlgText = value;
                NotifyPropertyChanged("MessageDlgText");
            }
        }

        private System.Windows.Media.Brush _MessageDlgBorderColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Tomato);
        public System.Windows.Media.Brush MessageDlgBorderColor
        {
            get
            {
                return _MessageDlgBorderColor;
            }
            set
            {
                _MessageDlgBorderColor = value;
                NotifyPropertyChanged("MessageDlgBorderColor");
            }
        }

        /// <summary>
        /// ShowMessage sets both this colour and a brush built from the same value, so bindings
        /// that expect either type get the same background.
        /// </summary>
        private System.Windows.Media.Color _MessageDlgBGColor = System.Windows.Media.Color.FromRgb(255, 245, 238);
        public System.Windows.Media.Color MessageDlgBGColor
        {
            get
            {
                return _MessageDlgBGColor;
            }
            set
            {
                _MessageDlgBGColor = value;
                NotifyPropertyChanged("MessageDlgBGColor");
            }
        }

        private System.Windows.Media.Brush _MessageDlgBGBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 245, 238));
        public System.Windows.Media.Brush MessageDlgBGBrush
        {
            get
            {
                return _MessageDlgBGBrush;
            }
            set
            {
                _MessageDlgBGBrush = value;
                NotifyPropertyChanged("MessageDlgBGBrush");
            }
        }

        /// <summary>
        /// ShowMessage sets this to Hidden for single-button error messages and Visible for the
        /// OK/cancel confirmation.
        /// </summary>
        private System.Windows.Visibility _ButtonOKVisibility;
        public System.Windows.Visibility ButtonOKVisibility
        {
            get
            {
                return _ButtonOKVisibility;
            }
            set
            {
                _ButtonOKVisibility = value;
                NotifyPropertyChanged("ButtonOKVisibility");
            }
        }

        /// <summary>
        /// The error and confirmation texts from here on are get-only and chosen from Lang on each
        /// read. ShowMessage therefore always receives them in the current language.
        /// </summary>
        private String _MESSAGE_INTERRUPTION = "インストールを中断します。\n\nよろしければ【OK】ボタンを押してください。";
        private String MESSAGE_INTERRUPTION
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _MESSAGE_INTERRUPTION = "インストールを中断します。\n\nよろしければ【OK】ボタンを押してください。";
                }
                else
                {
                    _MESSAGE_INTERRUPTION = "Installation will be interrupted.\n\nPlease click ’OK’ button if you do not mind.";
                }
                return _MESSAGE_INTERRUPTION;
            }
        }

        private String _MESSAGE_MANDATORYVALUE = "「企業コード」\n「マネジメントフォルダー サーバー名」\n「マネジメントフォルダー 共有名」\n\nは入力必須項目です。";
        private String MESSAGE_MANDATORYVALUE
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _MESSAGE_MANDATORYVALUE = "「企業コード」\n「マネジメントフォルダー サーバー名」\n「マネジメントフォルダー 共有名」\n\nは入力必須項目です。";
                }
                else
                {
                    _MESSAGE_MANDATORYVALUE = "'Corp ID' \n 'Management-folder Server name' \n 'Management-folder Share name' \n\nis a required input item.";
                }
                return _MESSAGE_MANDATORYVALUE;
            }
        }

        private String _MESSAGE_CORPID_MANDATORYVALUE = "「企業コード」は入力必須項目です。";
        private String MESSAGE_CORPID_MANDATORYVALUE
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _MESSAGE_CORPID_MANDATORYVALUE = "「企業コード」は入力必須項目です。";
                }
                else
                {
                    _MESSAGE_CORPID_MANDATORYVALUE = "'Corp ID' is a required.";
                }
                return _MESSAGE_CORPID_MANDATORYVALUE;
            }
        }

        private String _MESSAGE_SERVERNAME_MANDATORYVALUE = "「マネジメントフォルダー サーバー名」は入力必須項目です。";
        private String MESSAGE_SERVERNAME_MANDATORYVALUE
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _MESSAGE_SERVERNAME_MANDATORYVALUE = "「マネジメントフォルダー サーバー名」は入力必須項目です。";
                }
                else
                {
                    _MESSAGE_SERVERNAME_MANDATORYVALUE = "'Management-folder Server name' is a required.";
                }
                return _MESSAGE_SERVERNAME_MANDATORYVALUE;
            }
        }

        private String _MESSAGE_SHARENAME_MANDATORYVALUE = "「マネジメントフォルダー 共有名」は入力必須項目です。";
        private String MESSAGE_SHARENAME_MANDATORYVALUE
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _MESSAGE_SHARENAME_MANDATORYVALUE = "「マネジメントフォルダー 共有名」は入力必須項目です。";
                }
                else
                {
                    _MESSAGE_SHARENAME_MANDATORYVALUE = "'Management-folder Share name' is a required.";
                }
                return _MESSAGE_SHARENAME_MANDATORYVALUE;
            }
        }

        private String _MESSAGE_CORPORATECODE_ERR = "企業コードは半角英数字 6文字で入力してください。";
        private String MESSAGE_CORPORATECODE_ERR
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _MESSAGE_CORPORATECODE_ERR = "企業コードは半角英数字 6文字で入力してください。";
                }
                else
                {
                    _MESSAGE_CORPORATECODE_ERR = "Please enter Corp ID with 6 digits alphanumeric characters.";
                }
                return _MESSAGE_CORPORATECODE_ERR;
            }
        }

        private String _MESSAGE_SERVERNAME_ERR = "サーバー名で使用できない文字が含まれています。";
        private String MESSAGE_SERVERNAME_ERR
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _MESSAGE_SERVERNAME_ERR = "サーバー名で使用できない文字が含まれています。";
                }
                else
                {
                    _MESSAGE_SERVERNAME_ERR = "Server name contains unusable characters.";
                }
                return _MESSAGE_SERVERNAME_ERR;
            }
        }

        private String _MESSAGE_SHARENAME_ERR = "共有名で使用できない文字が含まれています。";
        private String MESSAGE_SHARENAME_ERR
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _MESSAGE_SHARENAME_ERR = "共有名で使用できない文字が含まれています。";
                }
                else
                {
                    _MESSAGE_SHARENAME_ERR = "Share name contains unusable characters.";
                }
                return _MESSAGE_SHARENAME_ERR;
            }
        }

        private String _MESSAGE_GROUPNAME_ERR = "グループ名で使用できない文字が含まれています。";
        private String MESSAGE_GROUPNAME_ERR
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _MESSAGE_GROUPNAME_ERR = "グループ名で使用できない文字が含まれています。";
                }
                else
                {
                    _MESSAGE_GROUPNAME_ERR = "Group name contains unusable characters.";
                }
                return _MESSAGE_GROUPNAME_ERR;
            }
        }

        private String _MESSAGE_WORKSPACE_MANDATORYVALUE = "「ワークスペース名」は入力必須項目です。";
        private String MESSAGE_WORKSPACE_MANDATORYVALUE
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _MESSAGE_WORKSPACE_MANDATORYVALUE = "「ワークスペース名」は入力必須項目です。";
                }
                else
                {
                    _MESSAGE_WORKSPACE_MANDATORYVALUE = "'Workspace' is a required input item..";
                }
                return _MESSAGE_WORKSPACE_MANDATORYVALUE;
            }
        }

        public string PA_ProductName { get; set; } = "Passage Drive";

        public string PA_OptionName { get; set; } = "";

        public System.Windows.Visibility PA_Product_Normal_Visibility { get; set; }

        public System.Windows.Visibility PA_Product_Limited_Visibility { get; set; } = System.Windows.Visibility.Collapsed;

        public System.Windows.Controls.ScrollBarVisibility ScrollBarVisibility { get; set; } = System.Windows.Controls.ScrollBarVisibility.Auto;
        /// <summary>
        /// Taken from TextDefine.UIVersion once, when the instance is created.
        /// </summary>
        public string PA_Version { get; set; } = TextDefine.UIVersion;

        private string _P1_Message = App.shortName + "のインストールを開始します。\nよろしければ【次へ】ボタンを押してください。";

        public string P1_Message
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P1_Message = App.shortName + "のインストールを開始します。\nよろしければ【次へ】ボタンを押してください。";
                }
                else
                {
                    _P1_Message = "Start installing " + App.shortName + ".\nPlease click the 'Next' button if you do not mind.";
                }
                return _P1_Message;
            }
            set
            {
                _P1_Message = value;
            }
        }

        /// <summary>
        /// _Page1 sets this and the other page-1 visibility properties to Hidden together during a
        /// silent run, so no page-1 control can be used while that page moves on by itself.
        /// </summary>
        private System.Windows.Visibility _P1_MessageVisibility;

        public System.Windows.Visibility P1_MessageVisibility
        {
            get
            {
                return _P1_MessageVisibility;
            }
            set
            {
                _P1_MessageVisibility = value;
                NotifyPropertyChanged("P1_MessageVisibility");
            }
        }
        private System.Windows.Visibility _P1_AutoMessageVisibility = System.Windows.Visibility.Hidden;

        public System.Windows.Visibility P1_AutoMessageVisibility
        {
            get
            {
                return _P1_AutoMessageVisibility;
            }
            set
            {
                _P1_AutoMessageVisibility = value;
                NotifyPropertyChanged("P1_AutoMessageVisibility");
            }
        }
        private System.Windows.Visibility _P1_CancelButtonVisibility;

        public System.Windows.Visibility P1_CancelButtonVisibility
        {
            get
            {
                return _P1_CancelButtonVisibility;
            }
            set
            {
                _P1_CancelButtonVisibility = value;
                NotifyPropertyChanged("P1_CancelButtonVisibility");
            }
        }
        private System.Windows.Visibility _P1_NextButtonVisibility;

        public System.Windows.Visibility P1_NextButtonVisibility
        {
            get
            {
                return _P1_NextButtonVisibility;
            }
            set
            {
                _P1_NextButtonVisibility = value;
                NotifyPropertyChanged("P1_NextButtonVisibility");
            }
        }

        private String _P1_AutoInstallMessage = "自動インストールが実行中です...";
        public String P1_AutoInstallMessage
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P1_AutoInstallMessage = "自動インストールが実行中です...";
                }
                else
                {
                    _P1_AutoInstallMessage = "Automatic installation is in progress…";
                }
                return _P1_AutoInstallMessage;
            }
            set
            {
                _P1_AutoInstallMessage = value;
            }
        }

        private string _P2_Title = "ご利用前にご確認ください";

        public string P2_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P2_Title = "ご利用前にご確認ください";
                }
                else
                {
                    _P2_Title = "Please check before use";
                }
                return _P2_Title;
            }
            set
            {
                _P2_Title = value;
            }
        }
        private string _P2_Text = App.shortName + "は、弊社ライセンスサーバーを利用してライセンス認証を行います。\nライセンスサーバーへ送信される情報は、OneDrive for BusinessのユーザーIDです。\n\n送信された情報は、ノースウィンド・システムズ社にて" + App.shortName + "の利用状況を確認する目的で使用いたします。\n送信される情報はインターネットなどの通信経路上ではHTTPSによって暗号化されています。ファイアーウォールやUTM（Unified Threat Management）などが導入されている場合、この通信を不正な通信としてブロックする可能性があるため、注意が必要です。\n\n※個人情報の取扱いについて\n本ソフトウェアにて取得しました個人情報につきましては、ノースウィンド・システムズ社にて、購入製品に関するサポートサービスのご提供、取扱商品及びサービスに関するご紹介の目的のために必要な範囲で使用させていただきます。\n個人情報の取扱いにつきましては、ノースウィンド・システムズ社の個人情報保護方針に従って適正に管理を行います。\n個人情報保護方針：";

        /// <summary>
        /// Both branches of the workspace-type test assign the same strings, so the result depends
        /// only on App.id and Lang. When App.id equals "600" a fixed English text is used whatever
        /// the language. Otherwise the Japanese or the English text is chosen by Lang.
        /// </summary>
        public string P2_Text
        {
            get
            {
                if (App.Params.WorkspaceType == App.WorkspaceTypeOneDrive || App.Params.WorkspaceType == App.WorkspaceTypeNotUse)
                {
                    if (string.Compare(App.id, "600") == 0)
                    {
                        _P2_Text = "Zero Data Drive performs license authentication with a secured license server.The user ID of One Drive for Business is sent to the license server and is used by Contoso Partners to check the usage status of Zero Data Drive.\n\nThe information that is transmitted to the license server over the internet will be encrypted using the HTTPS protocol. If there are any firewall or UTM (Unified Threat Management) products installed in the environment, the transmission may be blocked.\n\n<Handling of personal information>\nUsage of personal information is as follows:\n1. Providing support services on products\n2. Introduction of products and services\n\nPersonal information acquired by this software will be used within Contoso Partners.\nThe handling of personal information will be managed according to the privacy policy of Contoso Partners.";
                    }
                    else
                    {
                        if (Lang == App.Language.Japanese)
                        {
                            _P2_Text = App.shortName + "は、弊社ライセンスサーバーを利用してライセンス認証を行います。\nライセンスサーバーへ送信される情報は、OneDrive for BusinessのユーザーIDです。\n\n送信された情報は、ノースウィンド・システムズ社にて" + App.shortName + "の利用状況を確認する目的で使用いたします。\n送信される情報はインターネットなどの通信経路上ではHTTPSによって暗号化されています。ファイアーウォールやUTM（Unified Threat Management）などが導入されている場合、この通信を不正な通信としてブロックする可能性があるため、注意が必要です。\n\n※個人情報の取扱いについて\n本ソフトウェアにて取得しました個人情報につきましては、ノースウィンド・システムズ社にて、購入製品に関するサポートサービスのご提供、取扱商品及びサービスに関するご紹介の目的のために必要な範囲で使用させていただきます。\n個人情報の取扱いにつきましては、ノースウィンド・システムズ社の個人情報保護方針に従って適正に管理を行います。\n個人情報保護方針：";
                        }
                        else
                        {
                            _P2_Text = App.shortName + " authenticates to our company license server. \nThe information sent to the license server is the OneDrive for Business User ID. \n\nThe transmitted information will be used by Northwind Systems Inc. to check the usage status of " + App.shortName + ". \nThe information to be transmitted is encrypted by HTTPS on the communication route such as the Internet. If firewalls or UTM (Unified Threat Management) etc are installed, it is possible to block this communication as an unauthorized communication, so it is necessary to be careful. \n\n※ About handling of personal information \nPersonal information acquired by this software is used to the extent necessary for the purpose of providing support services of purchased products performed by Northwind Systems Inc.. And introducing products and services handled To do. \nRegarding the handling of personal information, we will properly manage according to Northwind Systems Inc.'s personal information protection policy. \nPersonal Information Protection Policy : ";
                        }
                    }
                }
                else
                {
                    if (string.Compare(App.id, "600") == 0)
                    {
                        _P2_Text = "Zero Data Drive performs license authentication with a secured license server.The user ID of One Drive for Business is sent to the license server and is used by Contoso Partners to check the usage status of Zero Data Drive.\n\nThe information that is transmitted to the license server over the internet will be encrypted using the HTTPS protocol. If there are any firewall or UTM (Unified Threat Management) products installed in the environment, the transmission may be blocked.\n\n<Handling of personal information>\nUsage of personal information is as follows:\n1. Providing support services on products\n2. Introduction of products and services\n\nPersonal information acquired by this software will be used within Contoso Partners.\nThe handling of personal information will be managed according to the privacy policy of Contoso Partners.";
                    }
                    else
                    {
                        if (Lang == App.Language.Japanese)
                        {
                            _P2_Text = App.shortName + "は、弊社ライセンスサーバーを利用してライセンス認証を行います。\nライセンスサーバーへ送信される情報は、OneDrive for BusinessのユーザーIDです。\n\n送信された情報は、ノースウィンド・システムズ社にて" + App.shortName + "の利用状況を確認する目的で使用いたします。\n送信される情報はインターネットなどの通信経路上ではHTTPSによって暗号化されています。ファイアーウォールやUTM（Unified Threat Management）などが導入されている場合、この通信を不正な通信としてブロックする可能性があるため、注意が必要です。\n\n※個人情報の取扱いについて\n本ソフトウェアにて取得しました個人情報につきましては、ノースウィンド・システムズ社にて、購入製品に関するサポートサービスのご提供、取扱商品及びサービスに関するご紹介の目的のために必要な範囲で使用させていただきます。\n個人情報の取扱いにつきましては、ノースウィンド・システムズ社の個人情報保護方針に従って適正に管理を行います。\n個人情報保護方針：";
                        }
                        else
                        {
                            _P2_Text = App.shortName + " authenticates to our company license server. \nThe information sent to the license server is the OneDrive for Business User ID. \n\nThe transmitted information will be used by Northwind Systems Inc. to check the usage status of " + App.shortName + ". \nThe information to be transmitted is encrypted by HTTPS on the communication route such as the Internet. If firewalls or UTM (Unified Threat Management) etc are installed, it is possible to block this communication as an unauthorized communication, so it is necessary to be careful. \n\n※ About handling of personal information \nPersonal information acquired by this software is used to the extent necessary for the purpose of providing support services of purchased products performed by Northwind Systems Inc.. And introducing products and services handled To do. \nRegarding the handling of personal information, we will properly manage according to Northwind Systems Inc.'s personal information protection policy. \nPersonal Information Protection Policy : ";
                        }
                    }
                }
                return _P2_Text;
            }
            set
            {
                _P2_Text = value;
            }
        }

        private string _P2_CheckTitle = "確認しました";

        public string P2_CheckTitle
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P2_CheckTitle = "確認しました";
                }
                else
                {
                    _P2_CheckTitle = "Confirmed";
                }
                return _P2_CheckTitle;
            }
            set
            {
                _P2_CheckTitle = value;
            }
        }
        private bool _P2_Checked = false;

        /// <summary>
        /// Mirrors the confirmation checkbox into P2_NextButtonEnabled, so page 2's Next button is
        /// enabled only while the box is ticked. Each change raises two notifications, one per
        /// property.
        /// </summary>
        public bool P2_Checked
        {
            get
            {
                return _P2_Checked;
            }
            set
            {
                _P2_Checked = value;
                NotifyPropertyChanged("P2_Checked");
                if (_P2_Checked)
                {
                    P2_NextButtonEnabled = true;
                }
                else
                {
                    P2_NextButtonEnabled = false;
                }
            }
        }

        /// <summary>
        /// Starts false, so page 2's Next button stays disabled until the confirmation box is first
        /// ticked.
        /// </summary>
        private bool _P2_NextButtonEnabled = false;

        public bool P2_NextButtonEnabled
        {
            get
            {
                return _P2_NextButtonEnabled;
            }
            set
            {
                _P2_NextButtonEnabled = value;
                NotifyPropertyChanged("P2_NextButtonEnabled");
            }
        }

        private string _P3_Title = "インストールパラメーターの設定";
        public string P3_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_Title = "インストールパラメーターの設定";
                }
                else
                {
                    _P3_Title = "Installation parameters";
                }
                return _P3_Title;
            }
            set
            {
                _P3_Title = value;
            }
        }

        private string _P3_CorporateCode_Title = "企業コード";
        public string P3_CorporateCode_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_CorporateCode_Title = "企業コード";
                }
                else
                {
                    _P3_CorporateCode_Title = "Corp ID";
                }
                return _P3_CorporateCode_Title;
            }
            set
            {
                _P3_CorporateCode_Title = value;
            }
        }

        private string _P3_CorporateCode_Value = "";
        public string P3_CorporateCode_Value
        {
            get
            {
                return _P3_CorporateCode_Value;
            }
            set
            {
                _P3_CorporateCode_Value = value;
                NotifyPropertyChanged("P3_CorporateCode_Value");
            }
        }

        private string _P3_SynchronizedStorage_Title = "Synchronized Storage";

        public string P3_SynchronizedStorage_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_SynchronizedStorage_Title = "同期対象ストレージ";
                }
                else
                {
                    _P3_SynchronizedStorage_Title = "Synchronized Storage";
                }
                return _P3_SynchronizedStorage_Title;
            }
            set
            {
                _P3_SynchronizedStorage_Title = value;
            }
        }

        /// <summary>
        /// The constructor fills this in a fixed order, and P3_WorkspaceTypeItem holds a position
        /// in it rather than a type value.
        /// </summary>
        private ObservableCollection<WorkspaceTypeItemData> _P3_WorkspaceType = new ObservableCollection<WorkspaceTypeItemData>();

        public ObservableCollection<WorkspaceTypeItemData> P3_WorkspaceType
        {
            get
            {
                return _P3_WorkspaceType;
            }
            set
            {
                _P3_WorkspaceType = value;
                NotifyPropertyChanged("P3_WorkspaceType");
            }
        }

        
        private int _P3_WorkspaceTypeItem;
        /// <summary>
        /// Index into P3_WorkspaceType, not the stored type value. Index 1 is the second item the
        /// constructor adds, App.WorkspaceTypeWFolder, and it turns P3_IsUsingEphemeralDrive off;
        /// any other index turns it on. ConfirmParameter converts the index back with
        /// P3_WorkspaceType[index].Value.
        /// </summary>
        public int P3_WorkspaceTypeItem
        {
            get
            {
                return _P3_WorkspaceTypeItem;
            }
            set
            {
                _P3_WorkspaceTypeItem = value;
                NotifyPropertyChanged("P3_WorkspaceTypeItem");
                if (value == 1)
                {
                    P3_IsUsingEphemeralDrive = false;
                } 
                else
                {
                    P3_IsUsingEphemeralDrive = true;
                }
            }
        }


        /// <summary>
        /// Default true matches the default type index 0.
        /// </summary>
        private bool _P3_IsUsingEphemeralDrive = true;

        public bool P3_IsUsingEphemeralDrive
        {
            get
            {
                return _P3_IsUsingEphemeralDrive;
            }
            set
            {
                _P3_IsUsingEphemeralDrive = value;
                NotifyPropertyChanged("P3_IsUsingEphemeralDrive");
            }
        }

        private string _P3_WorkspaceModeType_Title = "Workspace Type";
        public string P3_WorkspaceModeType_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_WorkspaceModeType_Title = "ワークスペースの指定方法";
                }
                else
                {
                    _P3_WorkspaceModeType_Title = "Workspace Type";
                }
                return _P3_WorkspaceModeType_Title;
            }
            set
            {
                _P3_WorkspaceModeType_Title = value;
            }
        }


        private ObservableCollection<WorkspaceModeTypeItemData> _P3_WorkspaceModeType = new ObservableCollection<WorkspaceModeTypeItemData>();

        public ObservableCollection<WorkspaceModeTypeItemData> P3_WorkspaceModeType
        {
            get
            {
                return _P3_WorkspaceModeType;
            }
            set
            {
                _P3_WorkspaceModeType = value;
                NotifyPropertyChanged("P3_WorkspaceModeType");
            }
        }

        private int _P3_WorkspaceModeTypeItem = 1;
        /// <summary>
        /// Index into P3_WorkspaceModeType: 0 is Single and enables the workspace-name field, 1 is
        /// Multi and disables it. Assigning it through the setter, as the constructor and Page3 do,
        /// keeps P3_WorkspaceNameEnable in step. Writing the field directly would skip that.
        /// </summary>
        public int P3_WorkspaceModeTypeItem
        {
            get
            {
                return _P3_WorkspaceModeTypeItem;
            }
            set
            {
                _P3_WorkspaceModeTypeItem = value;
                NotifyPropertyChanged("P3_WorkspaceModeTypeItem");
                if (_P3_WorkspaceModeTypeItem == 0)
                {
                    P3_WorkspaceNameEnable = true;
                }
                else
                {
                    P3_WorkspaceNameEnable = false;
                }
            }
        }

        private string _P3_WorkspaceName_Title = "Workspace Name";
        public string P3_WorkspaceName_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_WorkspaceName_Title = "ワークスペース名";
                }
                else
                {
                    _P3_WorkspaceName_Title = "Workspace Name";
                }
                return _P3_WorkspaceName_Title;
            }
            set
            {
                _P3_WorkspaceName_Title = value;
            }
        }

        private string _P3_WorkspaceName = "";

        public string P3_WorkspaceName
        {
            get
            {
                return _P3_WorkspaceName;
            }
            set
            {
                _P3_WorkspaceName = value;
                NotifyPropertyChanged("P3_WorkspaceName");
            }
        }

        /// <summary>
        /// Enabled only while the mode index is 0, single mode, which is also the only mode in
        /// which CheckInputData requires a name.
        /// </summary>
        private bool _P3_WorkspaceNameEnable = false;

        public bool P3_WorkspaceNameEnable
        {
            get
            {
                return _P3_WorkspaceNameEnable;
            }
            set
            {
                _P3_WorkspaceNameEnable = value;
                NotifyPropertyChanged("P3_WorkspaceNameEnable");
            }
        }

        //アンインストールパスワード
        private string _P3_UninstallPasswordHash = "";
        /// <summary>
        /// Holds only the status caption shown on page 3: PasswordSet, NoRequired, PasswordChanged
        /// or PasswordCleared. The hash itself is kept in UninstallPasswordHashValue.
        /// </summary>
        public string P3_UninstallPasswordHash
        {
            get
            {
                return _P3_UninstallPasswordHash;
            }
            set
            {
                _P3_UninstallPasswordHash = value;
                NotifyPropertyChanged("P3_UninstallPasswordHash");
            }
        }

        /// <summary>
        /// Font weight as a string. The edit and clear buttons set it to Bold so a pending change
        /// stands out, and Page3 sets it back to Normal when it reloads the stored state.
        /// </summary>
        private string _P3_UninstallPWFontWeight = "Normal";
        public string P3_UninstallPWFontWeight
        {
            get
            {
                return _P3_UninstallPWFontWeight;
            }
            set
            {
                _P3_UninstallPWFontWeight = value;
                NotifyPropertyChanged("P3_UninstallPWFontWeight");
            }
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the chosen uninstall password, or empty for none. Page3 seeds
        /// it from App.Params.UninstallInfo, the edit and clear buttons replace it, and
        /// ConfirmParameter copies it back.
        /// </summary>
        public string UninstallPasswordHashValue = "";

        private string _PasswordSet = "set";
        public string PasswordSet
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _PasswordSet = "パスワードあり";
                }
                else
                {
                    _PasswordSet = "set";
                }
                return _PasswordSet;
            }
        }

        private string _NoRequired = "no required";
        public string NoRequired
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _NoRequired = "パスワードなし";
                }
                else
                {
                    _NoRequired = "no required";
                }
                return _NoRequired;
            }
        }

        private string _PasswordChanged = "changed";
        public string PasswordChanged
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _PasswordChanged = "パスワード変更あり";
                }
                else
                {
                    _PasswordChanged = "changed";
                }
                return _PasswordChanged;
            }
        }

        private string _PasswordCleared = "cleared";
        public string PasswordCleared
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _PasswordCleared = "パスワードクリア";
                }
                else
                {
                    _PasswordCleared = "cleared";
                }
                return _PasswordCleared;
            }
        }

        private string _P3_ManagementFolder_Title = "マネジメントフォルダー";

        public string P3_ManagementFolder_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_ManagementFolder_Title = "マネジメントフォルダー";
                }
                else
                {
                    _P3_ManagementFolder_Title = "Management-folder";
                }
                return _P3_ManagementFolder_Title;
            }
            set
            {
                _P3_ManagementFolder_Title = value;
            }
        }

        private string _P3_Server_Title = "サーバー名";

        public string P3_Server_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_Server_Title = "サーバー名";
                }
                else
                {
                    _P3_Server_Title = "Server name";
                }
                return _P3_Server_Title;
            }
            set
            {
                _P3_Server_Title = value;
            }
        }

        private string _P3_Server_Value = "";

        /// <summary>
        /// Trims on every assignment, so CheckInputData and the saved parameter never see leading
        /// or trailing spaces. The value must not be null, because Trim would then throw.
        /// </summary>
        public string P3_Server_Value
        {
            get
            {
                return _P3_Server_Value;
            }
            set
            {
                _P3_Server_Value = value.Trim();
                NotifyPropertyChanged("P3_Server_Value");
            }
        }

        private string _P3_Share_Title = "共有名";

        public string P3_Share_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_Share_Title = "共有名";
                }
                else
                {
                    _P3_Share_Title = "Share name";
                }
                return _P3_Share_Title;
            }
            set
            {
                _P3_Share_Title = value;
            }
        }

        private string _P3_Share_Value = "";

        /// <summary>
        /// Trimmed like the server name. CheckInputData checks the trimmed length against its
        /// 80-character limit.
        /// </summary>
        public string P3_Share_Value
        {
            get
            {
                return _P3_Share_Value;
            }
            set
            {
                _P3_Share_Value = value.Trim();
                NotifyPropertyChanged("P3_Share_Value");
            }
        }

        private string _P3_Group_Title = "グループ名";

        public string P3_Group_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_Group_Title = "グループ名";
                }
                else
                {
                    _P3_Group_Title = "Group name";
                }
                return _P3_Group_Title;
            }
            set
            {
                _P3_Group_Title = value;
            }
        }

        private string _P3_Group_Value = "";

        /// <summary>
        /// Trimmed like the server and share names. An empty group name is allowed by
        /// CheckInputData.
        /// </summary>
        public string P3_Group_Value
        {
            get
            {
                return _P3_Group_Value;
            }
            set
            {
                _P3_Group_Value = value.Trim();
                NotifyPropertyChanged("P3_Group_Value");
            }
        }

        private string _P3_UninstallPassword_Title = "Uninstall Password";
        public string P3_UninstallPassword_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_UninstallPassword_Title = "アンインストールパスワード";
                }
                else
                {
                    _P3_UninstallPassword_Title = "Uninstall Password";
                }
                return _P3_UninstallPassword_Title;
            }
            set
            {
                _P3_UninstallPassword_Title = value;
            }
        }

        private string _P3_EditButton = "編集";
        public string P3_EditButton
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_EditButton = "編集";
                }
                else
                {
                    _P3_EditButton = "Edit";
                }
                return _P3_EditButton;
            }
            set
            {
                _P3_EditButton = value;
            }
        }

        private string _P3_ClearButton = "Clear";
        public string P3_ClearButton
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_ClearButton = "クリア";
                }
                else
                {
                    _P3_ClearButton = "Clear";
                }
                return _P3_ClearButton;
            }
            set
            {
                _P3_ClearButton = value;
            }
        }

        private ObservableCollection<WorkspaceLocationItemData> _P3_WorkspaceLocation = new ObservableCollection<WorkspaceLocationItemData>();

        public ObservableCollection<WorkspaceLocationItemData> P3_WorkspaceLocation
        {
            get
            {
                return _P3_WorkspaceLocation;
            }
            set
            {
                _P3_WorkspaceLocation = value;
                NotifyPropertyChanged("P3_WorkspaceLocation");
            }
        }
        /// <summary>
        /// The field starts at 3, but assigning it here skips the setter, so MinimumSize and
        /// MaximumSize stay 0 until the constructor assigns the property.
        /// </summary>
        private int _P3_WorkspaceLocationItem = 3;

        /// <summary>
        /// Index into P3_WorkspaceLocation: 0 is local HDD, 1 RAM disk, 2 volatile virtual disk, 3
        /// non-volatile virtual disk. Each case enables the inputs that location needs and sets the
        /// MB bounds for the P3NEXT clamp. For example, choosing 1 allows 64–2048, so a size of
        /// 4096 becomes 2048 on Next. A value outside 0–3 changes only the index.
        /// </summary>
        public int P3_WorkspaceLocationItem
        {
            get
            {
                return _P3_WorkspaceLocationItem;
            }
            set
            {
                _P3_WorkspaceLocationItem = value;
                NotifyPropertyChanged("P3_WorkspaceLocationItem");
                switch (P3_WorkspaceLocationItem)
                {
                    // Local HDD disables the size field and both letter lists and pins the range
                    // to 64–64. The Size caption keeps whatever text the previous location set.
                    case 0: //Set local HDD
                        P3_RAMDiskSizeEnable = false;
                        ODRAMDrvLetterListEnable = false;
                        DestinationDrvLetterListEnable = false;
                        MinimumSize = 64;
                        MaximumSize = 64;
                        break;
                    case 1: //Set RAM disk
                        P3_RAMDiskSizeEnable = true;
                        ODRAMDrvLetterListEnable = true;
                        DestinationDrvLetterListEnable = false;
                        MinimumSize = 64;
                        MaximumSize = 2048;
                        Size = "(64MB‐2048MB)";
                        break;
                    case 2: //Set VHD Volatile
                        P3_RAMDiskSizeEnable = true;
                        ODRAMDrvLetterListEnable = true;
                        DestinationDrvLetterListEnable = true;
                        MinimumSize = 1024;
                        MaximumSize = 16384;
                        Size = "(1024MB‐16384MB)";
                        break;
                    case 3: //Set VHD Non-volatile
                        P3_RAMDiskSizeEnable = true;
                        ODRAMDrvLetterListEnable = true;
                        DestinationDrvLetterListEnable = true;
                        MinimumSize = 1024;
                        MaximumSize = 16384;
                        Size = "(1024MB‐16384MB)";
                        break;
                }
            }
        }

        private string _P3_RAMDisk_Title = "同期ドライブ";

        public string P3_RAMDisk_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_RAMDisk_Title = "同期ドライブ";
                }
                else
                {
                    _P3_RAMDisk_Title = "Sync Drive";
                }
                return _P3_RAMDisk_Title;
            }
            set
            {
                _P3_RAMDisk_Title = value;
            }
        }

        private string _P3_RAMDiskSize_Title = "ドライブサイズ";

        public string P3_RAMDiskSize_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_RAMDiskSize_Title = "ドライブサイズ";
                }
                else
                {
                    _P3_RAMDiskSize_Title = "Drive size";
                }
                return _P3_RAMDiskSize_Title;
            }
            set
            {
                _P3_RAMDiskSize_Title = value;
            }
        }

        /// <summary>
        /// Size in MB. It is not range-checked while typed; the P3NEXT handler clamps it to
        /// MinimumSize..MaximumSize before validation.
        /// </summary>
        private int _P3_RAMDiskSize_Value = 64;

        public int P3_RAMDiskSize_Value
        {
            get
            {
                return _P3_RAMDiskSize_Value;
            }
            set
            {
                _P3_RAMDiskSize_Value = value;
                NotifyPropertyChanged("P3_RAMDiskSize_Value");
            }
        }

        private bool _P3_RAMDiskSizeEnable = true;
        public bool P3_RAMDiskSizeEnable
        {
            get
            {
                return _P3_RAMDiskSizeEnable;
            }
            set
            {
                _P3_RAMDiskSizeEnable = value;
                NotifyPropertyChanged("P3_RAMDiskSizeEnable");
            }
        }

        /// <summary>
        /// Range caption such as "(1024MB‐16384MB)", set by the location setter for locations 1 to
        /// 3.
        /// </summary>
        private string _Size = "";
        public string Size
        {
            get
            {
                return _Size;
            }
            set
            {
                _Size = value;
                NotifyPropertyChanged("Size");
            }
        }

        private string _P3_RAMDiskLetter_Title = "ドライブレター";

        public string P3_RAMDiskLetter_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_RAMDiskLetter_Title = "ドライブレター";
                }
                else
                {
                    _P3_RAMDiskLetter_Title = "Drive letter";
                }
                return _P3_RAMDiskLetter_Title;
            }
            set
            {
                _P3_RAMDiskLetter_Title = value;
            }
        }

        /// <summary>
        /// Filled once by InitializeDriveLetterLists, and only for non-silent runs. The first entry
        /// is the automatic choice "*", followed by the free letters from D: to Z: in ascending
        /// order. ConfirmParameterDriveLetter relies on that order when it takes Last().
        /// </summary>
        private ObservableCollection<ODRAMDrvLetterItemData> _P3_RAMDiskLetterList = new ObservableCollection<ODRAMDrvLetterItemData>();

        public ObservableCollection<ODRAMDrvLetterItemData> P3_RAMDiskLetterList
        {
            get
            {
                return _P3_RAMDiskLetterList;
            }
            set
            {
                _P3_RAMDiskLetterList = value;
                NotifyPropertyChanged("P3_RAMDiskLetterList");
            }
        }

        /// <summary>
        /// Null until the user or Page3 picks an entry. P3NEXT will not continue while it is null
        /// for any location other than local HDD.
        /// </summary>
        private ODRAMDrvLetterItemData _P3_RAMDiskLetterListItem;

        public ODRAMDrvLetterItemData P3_RAMDiskLetterListItem
        {
            get
            {
                return _P3_RAMDiskLetterListItem;
            }
            set
            {
                _P3_RAMDiskLetterListItem = value;
                NotifyPropertyChanged("P3_RAMDiskLetterListItem");
            }
        }

        /// <summary>
        /// Disabled only for local HDD. The destination list below is enabled only for the virtual
        /// disk locations 2 and 3.
        /// </summary>
        private bool _ODRAMDrvLetterListEnable = true;

        public bool ODRAMDrvLetterListEnable
        {
            get
            {
                return _ODRAMDrvLetterListEnable;
            }
            set
            {
                _ODRAMDrvLetterListEnable = value;
                NotifyPropertyChanged("ODRAMDrvLetterListEnable");
            }
        }

        /// <summary>
        /// Lists every letter from C: to Z:, with no check against the drives that exist.
        /// </summary>
        private ObservableCollection<DestinationDriveLetterItemData> _P3_DestinationDrvLetterList = new ObservableCollection<DestinationDriveLetterItemData>();

        public ObservableCollection<DestinationDriveLetterItemData> P3_DestinationDrvLetterList
        {
            get
            {
                return _P3_DestinationDrvLetterList;
            }
            set
            {
                _P3_DestinationDrvLetterList = value;
                NotifyPropertyChanged("P3_DestinationDrvLetterList");
            }
        }

        private DestinationDriveLetterItemData _P3_DestinationDrvLetterListItem;

        public DestinationDriveLetterItemData P3_DestinationDrvLetterListItem
        {
            get
            {
                return _P3_DestinationDrvLetterListItem;
            }
            set
            {
                _P3_DestinationDrvLetterListItem = value;
                NotifyPropertyChanged("P3_DestinationDrvLetterListItem");
            }
        }

        private string _P3_DestinationDrive = "作成先ドライブ";

        public string P3_DestinationDrive
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_DestinationDrive = "作成先ドライブ";
                }
                else
                {
                    _P3_DestinationDrive = "Destination Drive";
                }
                return _P3_DestinationDrive;
            }
            set
            {
                _P3_DestinationDrive = value;
            }
        }

        private bool _DestinationDrvLetterListEnable = true;

        public bool DestinationDrvLetterListEnable
        {
            get
            {
                return _DestinationDrvLetterListEnable;
            }
            set
            {
                _DestinationDrvLetterListEnable = value;
                NotifyPropertyChanged("DestinationDrvLetterListEnable");
            }
        }

        private string _P3_ManagementFolderEnable_Title = " マネジメントフォルダーの有効";

        public string P3_ManagementFolderEnable_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_ManagementFolderEnable_Title = " マネジメントフォルダーの有効";
                }
                else
                {
                    _P3_ManagementFolderEnable_Title = " Enable Management-folder";
                }
                return _P3_ManagementFolderEnable_Title;
            }
            set
            {
                _P3_ManagementFolderEnable_Title = value;
                NotifyPropertyChanged("P3_ManagementFolderEnable_Title");
            }
        }

        private bool _P3_ManagementFolderEnable = false;

        /// <summary>
        /// Turns on the server, share and group checks in CheckInputData. ConfirmParameter copies
        /// this flag, and the three trimmed values, to App.Params whether it is set or not.
        /// </summary>
        public bool P3_ManagementFolderEnable
        {
            get
            {
                return _P3_ManagementFolderEnable;
            }
            set
            {
                _P3_ManagementFolderEnable = value;
                NotifyPropertyChanged("P3_ManagementFolderEnable");
            }
        }

        private string _P3_ExplorerAccessRestriction_Title = " Explorerからのアクセスを制限";

        public string P3_ExplorerAccessRestriction_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P3_ExplorerAccessRestriction_Title = " Explorerからのアクセスを制限";
                }
                else
                {
                    _P3_ExplorerAccessRestriction_Title = " Block access from Explorer";
                }
                return _P3_ExplorerAccessRestriction_Title;
            }
            set
            {
                _P3_ExplorerAccessRestriction_Title = value;
                NotifyPropertyChanged("P3_ExplorerAccessRestriction_Title");
            }
        }

        private bool _P3_ExplorerAccessRestriction = false;

        /// <summary>
        /// Page3 seeds this from App.settingInfo, while ConfirmParameter writes it to
        /// App.Params.ExplorerAccessRestriction as 1 or 0.
        /// </summary>
        public bool P3_ExplorerAccessRestriction
        {
            get
            {
                return _P3_ExplorerAccessRestriction;
            }
            set
            {
                _P3_ExplorerAccessRestriction = value;
                NotifyPropertyChanged("P3_ExplorerAccessRestriction");
            }
        }

        private string _P4_Title = "インストール内容の確認";
        public string P4_Title
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P4_Title = "インストール内容の確認";
                }
                else
                {
                    _P4_Title = "Confirm installation parameters";
                }
                return _P4_Title;
            }
            set
            {
                _P4_Title = value;
            }
        }

        private string _P4_Text = "";

        /// <summary>
        /// Summary built by Page4 from App.Params, so it shows what ConfirmParameter last stored
        /// rather than reading the page-3 fields directly.
        /// </summary>
        public string P4_Text
        {
            get
            {
                return _P4_Text;
            }
            set
            {
                _P4_Text = value;
                NotifyPropertyChanged("P4_Text");
            }
        }

        private string _P4_InfoCorporateCode = "企業コード";

        public string P4_InfoCorporateCode
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P4_InfoCorporateCode = "企業コード";
                }
                else
                {
                    _P4_InfoCorporateCode = "Corp ID";
                }
                return _P4_InfoCorporateCode;
            }
            set
            {
                _P4_InfoCorporateCode = value;
            }
        }

        private string _P4_InfoServer = "サーバー名";

        public string P4_InfoServer
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P4_InfoServer = "サーバー名";
                }
                else
                {
                    _P4_InfoServer = "Server name";
                }
                return _P4_InfoServer;
            }
            set
            {
                _P4_InfoServer = value;
            }
        }

        private string _P4_InfoShare = "共有名";

        public string P4_InfoShare
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P4_InfoShare = "共有名";
                }
                else
                {
                    _P4_InfoShare = "Share name";
                }
                return _P4_InfoShare;
            }
            set
            {
                _P4_InfoShare = value;
            }
        }

        private string _P4_InfoGroup = "グループ名";

        public string P4_InfoGroup
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P4_InfoGroup = "グループ名";
                }
                else
                {
                    _P4_InfoGroup = "Group name";
                }
                return _P4_InfoGroup;
            }
            set
            {
                _P4_InfoGroup = value;
            }
        }

        private string _P4_InfoRAMDiskSize = "ドライブサイズ";

        public string P4_InfoRAMDiskSize
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P4_InfoRAMDiskSize = "ドライブサイズ";
                }
                else
                {
                    _P4_InfoRAMDiskSize = "Drive size";
                }
                return _P4_InfoRAMDiskSize;
            }
            set
            {
                _P4_InfoRAMDiskSize = value;
            }
        }

        private string _P4_InfoRAMDiskLetter = "ドライブレター";

        public string P4_InfoRAMDiskLetter
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P4_InfoRAMDiskLetter = "ドライブレター";
                }
                else
                {
                    _P4_InfoRAMDiskLetter = "Drive letter";
                }
                return _P4_InfoRAMDiskLetter;
            }
            set
            {
                _P4_InfoRAMDiskLetter = value;
            }
        }

        private string _P4_Information = "インストールを開始してよろしければ【実行】ボタンを押してください。";

        public string P4_Information
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P4_Information = "インストールを開始してよろしければ【実行】ボタンを押してください。";
                }
                else
                {
                    _P4_Information = "Please click 'Done' button if you are ready to start the installation.";
                }
                return _P4_Information;
            }
            set
            {
                _P4_Information = value;
            }
        }

        private string _P5_Message = App.shortName + "をインストールしています。\n\nしばらくお待ちください。";
        public string P5_Message
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P5_Message = App.shortName + "をインストールしています。\n\nしばらくお待ちください。";
                }
                else
                {
                    _P5_Message = App.shortName + " is being installing.\n\nPlease wait.";
                }
                return _P5_Message;
            }
            set
            {
                _P5_Message = value;
            }
        }

        private string _P5_AutoInstallMessage = "自動インストールが実行中です...";
        public string P5_AutoInstallMessage
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P5_AutoInstallMessage = "自動インストールが実行中です...";
                }
                else
                {
                    _P5_AutoInstallMessage = "Automatic installation is in progress…";
                }
                return _P5_AutoInstallMessage;
            }
            set
            {
                _P5_AutoInstallMessage = value;
            }
        }

        private System.Windows.Visibility _P5_AutoMessageVisibility = System.Windows.Visibility.Hidden;

        public System.Windows.Visibility P5_AutoMessageVisibility
        {
            get
            {
                return _P5_AutoMessageVisibility;
            }
            set
            {
                _P5_AutoMessageVisibility = value;
                NotifyPropertyChanged("P5_AutoMessageVisibility");
            }
        }

        private string _P6_ButtonNow_Title = "今すぐ再起動";
        /// <summary>
        /// Unlike most captions, the page-6 button titles are plain notifying properties. The
        /// constructor fills them for the language, and _Page6 renames the later button to a finish
        /// label after an error.
        /// </summary>
        public string P6_ButtonNow_Title
        {
            get
            {
                return _P6_ButtonNow_Title;
            }
            set
            {
                _P6_ButtonNow_Title = value;
                NotifyPropertyChanged("P6_ButtonNow_Title");
            }
        }

        private string _P6_ButtonAfter_Title = "後で再起動";
        public string P6_ButtonAfter_Title
        {
            get
            {
                return _P6_ButtonAfter_Title;
            }
            set
            {
                _P6_ButtonAfter_Title = value;
                NotifyPropertyChanged("P6_ButtonAfter_Title");
            }
        }

        private System.Windows.Visibility _P6_EndNowButtonVisibility;

        /// <summary>
        /// _Page6 hides this button after a failed install and when the wizard closes on its own.
        /// </summary>
        public System.Windows.Visibility P6_EndNowButtonVisibility
        {
            get
            {
                return _P6_EndNowButtonVisibility;
            }
            set
            {
                _P6_EndNowButtonVisibility = value;
                NotifyPropertyChanged("P6_EndNowButtonVisibility");
            }
        }

        private System.Windows.Visibility _P6_EndAfterButtonVisibility;

        public System.Windows.Visibility P6_EndAfterButtonVisibility
        {
            get
            {
                return _P6_EndAfterButtonVisibility;
            }
            set
            {
                _P6_EndAfterButtonVisibility = value;
                NotifyPropertyChanged("P6_EndAfterButtonVisibility");
            }
        }

        private string _P6_Message = "";
        /// <summary>
        /// Chosen by _Page6 from the success and error texts below, and raises a notification
        /// because _Page6 sets it from a worker task.
        /// </summary>
        public string P6_Message
        {
            get
            {
                return _P6_Message;
            }
            set
            {
                _P6_Message = value;
                NotifyPropertyChanged("P6_Message");
            }
        }

        /// <summary>
        /// The GUI and silent success texts are identical in both languages; _Page6 chooses between
        /// them only by App.Params.Silent.
        /// </summary>
        private string _P6_Message_Success_Reboot = App.shortName + "がインストールされました。\n\nインストールを完了するためには再起動が必要です。";
        private string P6_Message_Success_Reboot
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P6_Message_Success_Reboot = App.shortName + "がインストールされました。\n\nインストールを完了するためには再起動が必要です。";
                }
                else
                {
                    _P6_Message_Success_Reboot = "Installed " + App.shortName + ".\n\nRestart is required to complete the installation.";
                }
                return _P6_Message_Success_Reboot;
            }
        }

        private string _P6_Message_Success_Auto_RebootTime = App.shortName + "がインストールされました。\n\nインストールを完了するため%Time%秒後に再起動されます。";
        private string P6_Message_Success_Auto_RebootTime
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P6_Message_Success_Auto_RebootTime = App.shortName + "がインストールされました。\n\nインストールを完了するため%Time%秒後に再起動されます。";
                }
                else
                {
                    _P6_Message_Success_Auto_RebootTime = "Installed " + App.shortName + ".\n\nWill Restart in %Time% seconds ";
                }
                return _P6_Message_Success_Auto_RebootTime;
            }
        }

        private string _P6_Message_Success_Auto_Reboot = App.shortName + "がインストールされました。\n\nインストールを完了するためには再起動が必要です。";
        private string P6_Message_Success_Auto_Reboot
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P6_Message_Success_Auto_Reboot = App.shortName + "がインストールされました。\n\nインストールを完了するためには再起動が必要です。";
                }
                else
                {
                    _P6_Message_Success_Auto_Reboot = "Installed " + App.shortName + ".\n\nRestart is required to complete the installation.";
                }
                return _P6_Message_Success_Auto_Reboot;
            }
        }

        private string _P6_Message_Error = App.shortName + "のインストール中にエラーが発生しました。";
        private string P6_Message_Error
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P6_Message_Error = App.shortName + "のインストール中にエラーが発生しました。";
                }
                else
                {
                    _P6_Message_Error = "An error occurred while installing " + App.shortName + ".";
                }
                return _P6_Message_Error;
            }
        }

        /// <summary>
        /// The constructor sets the first text; _Page6's countdown loop overwrites it with the
        /// seconds remaining.
        /// </summary>
        private string _P6_AutoInstallMessage = "自動インストールが実行中です...";
        public string P6_AutoInstallMessage
        {
            get
            {
                return _P6_AutoInstallMessage;
            }
            set
            {
                _P6_AutoInstallMessage = value;
                NotifyPropertyChanged("P6_AutoInstallMessage");
            }
        }

        private System.Windows.Visibility _P6_AutoMessageVisibility = System.Windows.Visibility.Hidden;

        public System.Windows.Visibility P6_AutoMessageVisibility
        {
            get
            {
                return _P6_AutoMessageVisibility;
            }
            set
            {
                _P6_AutoMessageVisibility = value;
                NotifyPropertyChanged("P6_AutoMessageVisibility");
            }
        }

        private string _P6_Message_Reboot_CountDown = "あと %Time% 秒で再起動されます。";
        /// <summary>
        /// _Page6 replaces %Time% with the number of seconds left on each pass of its countdown
        /// loop.
        /// </summary>
        private string P6_Message_Reboot_CountDown
        {
            get
            {
                if (Lang == App.Language.Japanese)
                {
                    _P6_Message_Reboot_CountDown = "あと %Time% 秒で再起動されます。";
                }
                else
                {
                    _P6_Message_Reboot_CountDown = "Will restart in %Time% second.";
                }
                return _P6_Message_Reboot_CountDown;
            }
        }

        public string SetupFont { get; set; } = "Yu Gothic UI";

        #region コンストラクタ
        /// <summary>
        /// Chooses the language from the current UI culture and fills the page-3 choice lists in
        /// that language. It then selects the defaults through the property setters, builds the
        /// drive letter lists for GUI runs, creates PassageDriveSetup and wires the two commands.
        /// Any exception is logged and construction returns normally with whatever was set up by
        /// then, so the commands may not have been created.
        /// </summary>
        public InstallMain(InstallGUIMain _parent)
        {
            try
            {
                // 親の保持
                Parent = _parent;

                //----------パラメータ設定
                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentUICulture;
                // LCID 1041 selects Japanese. The else branch chooses Chinese for 2052 and English
                // for any other culture, and both use the English captions set there.
                if (ci.LCID == 1041)
                {
                    Lang = App.Language.Japanese;
                    P6_ButtonNow_Title = "今すぐ再起動";
                    P6_ButtonAfter_Title = "後で再起動";
                    P6_AutoInstallMessage = "自動インストールが実行中です...";

                    // The order in which items are added fixes the indexes used elsewhere. Type
                    // index 1 is the second item, and location items 0 to 3 must line up with the
                    // cases in the P3_WorkspaceLocationItem setter and in ConfirmParameter.
                    WorkspaceTypeItemData Item0 = new WorkspaceTypeItemData("OneDrive", App.WorkspaceTypeOneDrive);
                    P3_WorkspaceType.Add(Item0);
                    WorkspaceTypeItemData Item1 = new WorkspaceTypeItemData("ワークフォルダー", App.WorkspaceTypeWFolder);
                    P3_WorkspaceType.Add(Item1);
                    WorkspaceTypeItemData Item3 = new WorkspaceTypeItemData("使用しない", App.WorkspaceTypeNotUse);
                    P3_WorkspaceType.Add(Item3);

                    WorkspaceModeTypeItemData ModeItem0 = new WorkspaceModeTypeItemData("シングルモード", App.WorkspaceMode_Single);
                    P3_WorkspaceModeType.Add(ModeItem0);
                    WorkspaceModeTypeItemData ModeItem1 = new WorkspaceModeTypeItemData("マルチモード", App.WorkspaceMode_Multi);
                    P3_WorkspaceModeType.Add(ModeItem1);

                    WorkspaceLocationItemData LocItem0 = new WorkspaceLocationItemData("ローカルHDD", 0);
                    P3_WorkspaceLocation.Add(LocItem0);
                    WorkspaceLocationItemData LocItem1 = new WorkspaceLocationItemData("RAMディスク", 1);
                    P3_WorkspaceLocation.Add(LocItem1);
                    WorkspaceLocationItemData LocItem2 = new WorkspaceLocationItemData("仮想ディスク(揮発)", 2);
                    P3_WorkspaceLocation.Add(LocItem2);
                    WorkspaceLocationItemData LocItem3 = new WorkspaceLocationItemData("仮想ディスク(不揮発)", 3);
                    P3_WorkspaceLocation.Add(LocItem3);
                }
                else
                {
                    Lang = (ci.LCID == 2052) ? App.Language.Chinese : App.Language.English;
                    P6_ButtonNow_Title = "Reboot Now";
                    P6_ButtonAfter_Title = "Reboot Later";
                    P6_AutoInstallMessage = "Automatic installation is in progress…";

                    WorkspaceTypeItemData Item0 = new WorkspaceTypeItemData("OneDrive", App.WorkspaceTypeOneDrive);
                    P3_WorkspaceType.Add(Item0);
                    WorkspaceTypeItemData Item1 = new WorkspaceTypeItemData("Work Folders", App.WorkspaceTypeWFolder);
                    P3_WorkspaceType.Add(Item1);
                    WorkspaceTypeItemData Item3 = new WorkspaceTypeItemData("Unused", App.WorkspaceTypeNotUse);
                    P3_WorkspaceType.Add(Item3);

                    WorkspaceModeTypeItemData ModeItem0 = new WorkspaceModeTypeItemData("Single Mode", App.WorkspaceMode_Single);
                    P3_WorkspaceModeType.Add(ModeItem0);
                    WorkspaceModeTypeItemData ModeItem1 = new WorkspaceModeTypeItemData("Multi Mode", App.WorkspaceMode_Multi);
                    P3_WorkspaceModeType.Add(ModeItem1);

                    WorkspaceLocationItemData LocItem0 = new WorkspaceLocationItemData("Local HDD", 0);
                    P3_WorkspaceLocation.Add(LocItem0);
                    WorkspaceLocationItemData LocItem1 = new WorkspaceLocationItemData("Ram Disk", 1);
                    P3_WorkspaceLocation.Add(LocItem1);
                    WorkspaceLocationItemData LocItem2 = new WorkspaceLocationItemData("Virtual Disk(Volatile)", 2);
                    P3_WorkspaceLocation.Add(LocItem2);
                    WorkspaceLocationItemData LocItem3 = new WorkspaceLocationItemData("Virtual Disk(Non-volatile)", 3);
                    P3_WorkspaceLocation.Add(LocItem3);
                }

                // These are assigned through the setters after the lists exist so that their side
                // effects run. Location 3, for example, sets MinimumSize and MaximumSize to 1024
                // and 16384 and sets the size caption; the field's starting value alone would not.
                P3_WorkspaceTypeItem = 0;
                P3_WorkspaceModeTypeItem = 1;
                P3_WorkspaceLocationItem = 3;

                // Silent runs skip this, leaving both letter lists empty. With no selection,
                // ConfirmParameterDriveLetter then keeps the letter in App.Params or picks one
                // through Utilities.GetLastUnuseDriveLetter.
                if (App.Params.Silent == 0)
                {
                    // GUI用 RAMディスクドライブ文字初期化
                    InitializeDriveLetterLists();
                }

                setup = new PassageDriveSetup();
                // A non-zero InitStatus from the setup object is reported to callers as 1. The
                // object is still kept and used by _Page5.
                if (setup.InitStatus != 0)
                {
                    InitStatus = 1;
                }

                // Each bound button passes its command parameter string to the handler. The second
                // argument decides whether the command may run.
                ButtonCommand = new DelegateCommand<string>(ButtonClick, CanProcessing);
                ButtonCommandMsg = new DelegateCommand<string>(ButtonClickMsg, CanProcessingMsg);
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }

        }

        // 画面側物
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for one property name on the calling thread. With no subscriber
        /// it does nothing.
        /// </summary>
        protected virtual void NotifyPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region ボタン関連
        /// <summary>
        /// The setter stores the flag and queues on the UI dispatcher a call that asks WPF's
        /// CommandManager to re-query CanExecute, so CanProcessing is evaluated again. The queued
        /// action then blocks the dispatcher thread for 50 ms.
        /// </summary>
        bool Processing
        {
            get
            {
                return _Processing;
            }

            set
            {
                _Processing = value;
                this.Parent.Dispatcher.BeginInvoke(
                    (Action)(() => {
                        CommandManager.InvalidateRequerySuggested();

                        // 50ms待機
                        Task.Delay(50).Wait();
                    })
                );
            }
        }

        bool _Processing;

        /// <summary>
        /// 処理判定（実行可能）
        /// </summary>
        /// <returns>判定結果</returns>
        bool CanProcessing()
        {
            // Returns false while a click is being handled, so a repeated click does not start a
            // second handler at the same time.
            return (Processing == false);
        }

        // ==== 処理 ====
        public async void ButtonClick(String _param)
        {
            // Compares the button parameter ignoring case. The body is queued on the UI dispatcher
            // and awaited. Processing is cleared at its end even after a logged exception, so the
            // command is released on every path.
            Processing = true;
            await Parent.Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    // ShowMessage blocks in ShowDialog until ButtonClickMsg sets a flag and closes
                    // the dialog. Only a confirmed OK records EXITCODE_GUICANCEL and raises
                    // CloseEventHandler. Choosing cancel, or closing the dialog, leaves the wizard
                    // on its current page.
                    if (string.Compare(_param, "CANCEL", true) == 0)
                    {
                        Button_MESSAGE_OK = Button_MESSAGE_CANCEL = false;
                        ShowMessage(MESSAGE_INTERRUPTION, System.Windows.Media.Colors.Tomato, System.Windows.Media.Color.FromRgb(255, 245, 238), false);
                        if (Button_MESSAGE_OK)
                        {
                            ExitCode = EXITCODE_GUICANCEL;
                            AppCloseEventHandlerArg args = new AppCloseEventHandlerArg();
                            args.Dummy = 0;
                            CallAppClose(args);
                        }
                    }
                    else if (string.Compare(_param, "PREV", true) == 0)
                    {
                        PageEventHandlerArg args = new PageEventHandlerArg();
                        // Num -1 and +1 go to the page event subscribers, which decide how far to
                        // move.
                        args.Num = -1;
                        CallPrevPage(args);
                    }
                    else if (string.Compare(_param, "NEXT", true) == 0)
                    {
                        PageEventHandlerArg args = new PageEventHandlerArg();
                        args.Num = 1;
                        CallNextPage(args);
                    }
                    // P3も使用するため、通常のNEXTは動作差分を明確にするため追加
                    else if (string.Compare(_param, "P3NEXT", true) == 0)
                    {
                        // For any location other than local HDD a sync drive letter must be
                        // chosen. The message text depends on the language; either way it is shown
                        // as a single-button error and the page does not change.
                        if ((P3_WorkspaceLocationItem != 0 && P3_RAMDiskLetterListItem == null))
                        {
                            string strResource = null;
                            if (Lang == App.Language.Japanese)
                            {
                                //同期ドライブのドライブレターを設定してください。
                                strResource = "同期ドライブのドライブレターを設定してください。";
                            }
                            else
                            {
                                strResource = "Because drive letter in setting is used, please choose another drive letter.";
                            }
                            ShowMessage(strResource, System.Windows.Media.Colors.Tomato, System.Windows.Media.Color.FromRgb(255, 245, 238), true);
                        }
                        // A virtual disk (items 2 and 3) also needs its destination drive, which
                        // ConfirmParameter reads as P3_DestinationDrvLetterListItem.Value.
                        else if ((P3_WorkspaceLocationItem == 2 || P3_WorkspaceLocationItem == 3) && P3_DestinationDrvLetterListItem == null)
                        {
                            // Builds the message around the language-dependent P3_DestinationDrive
                            // caption, so the field name matches the label on screen.
                            string strResource = (Lang == App.Language.Japanese) ? "「" + P3_DestinationDrive + "」は入力必須項目です。" : "'" + P3_DestinationDrive + "' is a required.";
                            ShowMessage(strResource, System.Windows.Media.Colors.Tomato, System.Windows.Media.Color.FromRgb(255, 245, 238), true);
                        }
                        else
                        {
                            // Clamps before validation. For example, a volatile virtual disk
                            // (1024–16384) with 64 entered becomes 1024, and that corrected value
                            // is what ConfirmParameter stores.
                            if (P3_RAMDiskSize_Value < MinimumSize)
                            {
                                P3_RAMDiskSize_Value = MinimumSize;
                            }
                            else if (P3_RAMDiskSize_Value > MaximumSize)
                            {
                                P3_RAMDiskSize_Value = MaximumSize;
                            }

                            // Only a zero result from CheckInputData commits the fields to
                            // App.Params and moves on. Any error has already been shown in a
                            // dialog by then.
                            if (CheckInputData() == 0)
                            {
                                ConfirmParameter();
                                PageEventHandlerArg args = new PageEventHandlerArg();
                                args.Num = 1;
                                CallNextPage(args);
                            }
                        }
                    }
                    // ドライブ文字の設定
                    else if (string.Compare(_param, "DONE", true) == 0)
                    {
                        // DONE on the confirmation page settles the final sync drive letter,
                        // including the automatic "*" choice, before moving to the install page.
                        ConfirmParameterDriveLetter();
                        PageEventHandlerArg args = new PageEventHandlerArg();
                        args.Num = 1;
                        CallNextPage(args);
                    }
                    else if (string.Compare(_param, "ENDNOW", true) == 0)
                    {
                        // Stores 2 in App.Params.Reboot and sets the parent's Reboot flag before
                        // closing; this is what distinguishes ENDNOW from ENDAFTER. The log line
                        // records a manual reboot.
                        App.Params.Reboot = 2;
                        Parent.Reboot = true;
                        App.logger.WriteLog(App.LogLevels.Debug, "  Exec Reboot=Manual");
                        AppCloseEventHandlerArg args = new AppCloseEventHandlerArg();
                        args.Dummy = 0;
                        CallAppClose(args);
                    }
                    else if (string.Compare(_param, "ENDAFTER", true) == 0)
                    {
                        AppCloseEventHandlerArg args = new AppCloseEventHandlerArg();
                        args.Dummy = 0;
                        CallAppClose(args);
                    }
                    //アンインストールパスワードの編集ボタンクリック処理
                    else if (string.Compare(_param, "EditUninstallPW", true) == 0)
                    {
                        // The hash changes only when the dialog reports success and the new hash
                        // differs from the stored one. Re-entering the current password keeps the
                        // existing caption and font weight.
                        PasswordSettingWindow passwordSettingWindow = new PasswordSettingWindow();
                        passwordSettingWindow.ShowDialog();
                        if (passwordSettingWindow.Result)
                        {
                            string hash = GeneratePasswordHash(passwordSettingWindow.Password);
                            if (!this.UninstallPasswordHashValue.Equals(hash))
                            {
                                this.UninstallPasswordHashValue = hash;
                                P3_UninstallPasswordHash = PasswordChanged;
                                P3_UninstallPWFontWeight = "Bold";
                            }
                            
                        }
                    }
                    //アンインストールパスワードクリア処理
                    else if (string.Compare(_param, "ClearUninstallPW", true) == 0)
                    {
                        // Clearing empties the stored hash, so ConfirmParameter later writes an
                        // empty UninstallInfo.
                        this.UninstallPasswordHashValue = "";
                        P3_UninstallPasswordHash = PasswordCleared;
                        P3_UninstallPWFontWeight = "Bold";
                    }
                }
                catch (Exception e)
                {
                    // 例外処理
                    App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
                }
                Processing = false;
            }));
        }

        // アンインストールパスワードハッシュ生成
        private string GeneratePasswordHash(string password)
        {
            // Hashes the UTF-8 bytes of the password with SHA-256 and writes each of the 32 bytes
            // as two lower-case hex digits, giving a 64-character string; a byte of 0x0A, for
            // example, becomes "0a". The result depends only on the password, which the edit
            // handler relies on to detect a change.
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
                var builder = new System.Text.StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }

                return builder.ToString();
            }
        }


        /// <summary>
        /// Uses the same re-query pattern as Processing, kept as a separate flag so the dialog's
        /// command is not held by an outer click that is still running.
        /// </summary>
        bool ProcessingMsg
        {
            get
            {
                return _ProcessingMsg;
            }

            set
            {
                _ProcessingMsg = value;
                this.Parent.Dispatcher.BeginInvoke(
                    (Action)(() => {
                        CommandManager.InvalidateRequerySuggested();

                        // 50ms待機
                        Task.Delay(50).Wait();
                    })
                );
            }
        }

        bool _ProcessingMsg;

        /// <summary>
        /// 処理判定（実行可能）
        /// </summary>
        /// <returns>判定結果</returns>
        bool CanProcessingMsg()
        {
            return (ProcessingMsg == false);
        }

        // ==== 処理 ====
        public async void ButtonClickMsg(String _param)
        {
            // Sets the matching flag before closing, so when ShowDialog returns inside ShowMessage
            // the caller already finds it set. Any other parameter does nothing.
            ProcessingMsg = true;
            await Parent.Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    if (string.Compare(_param, "MESSAGE_OK", true) == 0)
                    {
                        Button_MESSAGE_OK = true;
                        MsgWnd.Close();
                    }
                    else if (string.Compare(_param, "MESSAGE_CANCEL", true) == 0)
                    {
                        Button_MESSAGE_CANCEL = true;
                        MsgWnd.Close();
                    }
                }
                catch (Exception e)
                {
                    // 例外処理
                    App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
                }
                ProcessingMsg = false;
            }));
        }


        // アプリ終了イベント
        public event EventHandler<AppCloseEventHandlerArg> CloseEventHandler;

        // アプリ終了を通知
        protected virtual void CallAppClose(AppCloseEventHandlerArg args)
        {
            // Each Call* helper passes subscribers a fresh args object copied from the one given.
            // It catches and logs exceptions thrown by subscribers, so they do not reach
            // ButtonClick or the worker tasks.
            try
            {
                if (CloseEventHandler != null)
                {
                    CloseEventHandler(this, new AppCloseEventHandlerArg() { Dummy = args.Dummy });
                }
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }

        // 次のページへイベント
        public event EventHandler<PageEventHandlerArg> NextPageHandler;

        // 次のページを通知
        protected virtual void CallNextPage(PageEventHandlerArg args)
        {
            // Raises NextPageHandler on the calling thread. The worker tasks in this class reach
            // it through Parent.Dispatcher so that subscribers run on the UI thread.
            try
            {
                if (NextPageHandler != null)
                {
                    NextPageHandler(this, new PageEventHandlerArg() { Num = args.Num });
                }
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }

        // 前のページへイベント
        public event EventHandler<PageEventHandlerArg> PreviousPageHandler;

        // 前のページを通知
        protected virtual void CallPrevPage(PageEventHandlerArg args)
        {
            try
            {
                if (PreviousPageHandler != null)
                {
                    PreviousPageHandler(this, new PageEventHandlerArg() { Num = args.Num });
                }
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }
        #endregion

        #region ページ処理
        /// <summary>
        /// 1Page
        /// </summary>
        public void Page1()
        {

            // Only silent mode (Silent == 1) moves on by itself. In GUI mode page 1 waits for the
            // Next button.
            if (App.Params.Silent == 1)
            {
                // サイレントインストールはAuto実行する
                System.Threading.Tasks.Task.Run(() => this._Page1());
            }
        }
        /// <summary>
        /// Runs on a worker task. It hides page 1's controls, sleeps 3 s on that thread, then
        /// raises NextPageHandler on the UI thread with Num = 4 instead of the 1 used by the Next
        /// button.
        /// </summary>
        public void _Page1()
        {
            try
            {
                P1_MessageVisibility = System.Windows.Visibility.Hidden;
                P1_AutoMessageVisibility = System.Windows.Visibility.Hidden;
                P1_CancelButtonVisibility = System.Windows.Visibility.Hidden;
                P1_NextButtonVisibility = System.Windows.Visibility.Hidden;

                Wait(3000);
                Parent.Dispatcher.BeginInvoke((Action)(() =>
                {
                    PageEventHandlerArg args = new PageEventHandlerArg();
                    args.Num = 4;
                    CallNextPage(args);
                }));
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }

        /// <summary>
        /// 2Page
        /// </summary>
        public void Page2()
        {
        }

        /// <summary>
        /// 3Page
        /// </summary>
        public void Page3()
        {
            try
            {
                // Copies App.Params into the page-3 properties, each through its setter, so the
                // dependent enable flags, size ranges and notifications follow.
                P3_CorporateCode_Value = App.Params.CorpId;

                // Finds the list position of the stored type value. An unknown value gives index
                // -1 and falls back to the first entry.
                var types = P3_WorkspaceType.Select(item => item.Value).ToList();
                var index = types.FindIndex(item => item == App.Params.WorkspaceType);
                P3_WorkspaceTypeItem = index == -1 ? 0 : index;

                var modeTypes = App.Params.WorkspaceModeType;

                // Any mode other than Multi, including unknown values, selects Single (index 0),
                // which also enables the workspace-name field.
                switch (modeTypes)
                {
                    case App.WorkspaceMode_Multi:
                        P3_WorkspaceModeTypeItem = 1;
                        break;
                    case App.WorkspaceMode_Single:
                    default:
                        P3_WorkspaceModeTypeItem = 0;
                        break;
                }

                // Assigned even in multi mode, so the disabled field still shows the stored name.
                P3_WorkspaceName = App.Params.WorkspaceName;


                // The Explorer restriction is read from App.settingInfo here, not from App.Params,
                // which is where ConfirmParameter writes it.
                if(App.settingInfo.ExplorerAccessRestriction == 1)
                {
                    P3_ExplorerAccessRestriction = true;
                }
                else
                {
                    P3_ExplorerAccessRestriction = false;
                }

                // A non-empty UninstallInfo is treated as an existing hash: it becomes
                // UninstallPasswordHashValue and the caption shows PasswordSet. When it is empty,
                // UninstallPasswordHashValue keeps its earlier value.
                if (!string.IsNullOrEmpty(App.Params.UninstallInfo))
                {
                    P3_UninstallPasswordHash = PasswordSet;
                    this.UninstallPasswordHashValue = App.Params.UninstallInfo;
                    P3_UninstallPWFontWeight = "Normal";
                }
                else
                {
                    P3_UninstallPasswordHash = NoRequired;
                    P3_UninstallPWFontWeight = "Normal";
                }

                var deployType = App.Params.WorkspaceLocation;

                // Maps the stored deploy type to a location index. A virtual disk splits on
                // VolatileType, volatile going to 2 and any other value to 3, and unknown deploy
                // types default to 3.
                switch (deployType)
                {
                    case App.DeployType_LocalHDD:
                        P3_WorkspaceLocationItem = 0;
                        break;
                    case App.DeployType_RAMDrive:
                        P3_WorkspaceLocationItem = 1;
                        break;
                    case App.DeployType_VirtualDisk:
                        if (App.Params.VolatileType == App.VolatileType_Volatile)
                        {
                            // 揮発性
                            P3_WorkspaceLocationItem = 2;
                        }
                        else
                        {
                            // 不揮発性
                            P3_WorkspaceLocationItem = 3;
                        }
                        break;
                    default:
                        P3_WorkspaceLocationItem = 3;
                        break;
                }

                // Server, share and group are loaded only when the folder is enabled; otherwise
                // the fields keep their earlier values.
                if (App.Params.ManagementFolderEnable)
                {
                    P3_ManagementFolderEnable = true;
                    P3_Server_Value = App.Params.ServerName;
                    P3_Share_Value = App.Params.ShareName;
                    P3_Group_Value = App.Params.GroupName;
                }
                else
                {
                    P3_ManagementFolderEnable = false;
                }

                // The saved letter is selected only if it is still in the list. InitializeDriveLetterLists
                // drops letters already in use, and silent runs never fill the list, so the
                // selection can stay null.
                foreach (ODRAMDrvLetterItemData item in P3_RAMDiskLetterList)
                {
                    if (string.Compare(item.Value, App.Params.RAMDiskDriveLetter, true) == 0)
                    {
                        P3_RAMDiskLetterListItem = item;
                    }
                }
                // Copies the stored size without clamping; MinimumSize and MaximumSize apply only
                // when Next is pressed.
                if (!string.IsNullOrEmpty(App.Params.RAMDiskSize.ToString()))
                {
                    P3_RAMDiskSize_Value = App.Params.RAMDiskSize;
                }
                // The destination letter is matched ignoring case. With no match the earlier
                // selection stays, which may be null.
                foreach (DestinationDriveLetterItemData item in P3_DestinationDrvLetterList)
                {
                    if (string.Compare(item.Value, App.Params.DestinationDrive, true) == 0)
                    {
                        P3_DestinationDrvLetterListItem = item;
                    }
                }

            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }

        /// <summary>
        /// 4Page
        /// </summary>
        public void Page4()
        {
            try
            {
                string text = "";

#region PreInstall
                // Pre-install runs show only the activation line and hide the back button. No
                // App.Params value is listed.
                if (App.PreInstall)
                {
                    if (Lang == App.Language.Japanese)
                    {
                        text = "アクティベート機能　：　有効";
                    }
                    else
                    {
                        text = "Activate　：　Enable";
                    }
                    Page4_ButtonVisibility_Back = System.Windows.Visibility.Hidden;
                }
                else
                {
#endregion
                    string setpass = "";
                    string typename = "";
                    string modename = "";
                    string deployname = "";

                    // Each switch maps a stored value to a display name, and the uninstall line
                    // shows whether App.Params.UninstallInfo is non-empty. A value with no case
                    // leaves its name empty, so its summary line ends after the separator.
                    if (Lang == App.Language.Japanese)
                    {
                        //-----WorkspaceType
                        switch (App.Params.WorkspaceType)
                        {
                            case App.WorkspaceTypeOneDrive:
                                typename = "OneDrive";
                                break;
                            case App.WorkspaceTypeWFolder:
                                typename = "ワークフォルダー";
                                break;
                            case App.WorkspaceTypeBoxDrive:
                                typename = "BoxDrive";
                                break;
                            case App.WorkspaceTypeNotUse:
                                typename = "使用しない";
                                break;
                        }

                        //-----WorkspaceModeType
                        switch (App.Params.WorkspaceModeType)
                        {
                            case App.WorkspaceMode_Multi:
                                modename = "マルチモード";
                                break;
                            case App.WorkspaceMode_Single:
                                modename = "シングルモード";
                                break;
                        }

                        //-----Workspace Location
                        switch (App.Params.WorkspaceLocation)
                        {
                            case App.DeployType_LocalHDD:
                                deployname = "ローカルHDD";
                                break;
                            case App.DeployType_RAMDrive:
                                deployname = " RAMディスク";
                                break;
                            case App.DeployType_VirtualDisk:
                                // VolatileType_Inunification is labelled non-volatile and every
                                // other value volatile. This matches ConfirmParameter, which
                                // stores Inunification for index 3 and Volatile for index 2.
                                if (App.Params.VolatileType == App.VolatileType_Inunification)
                                {
                                    deployname = "仮想ディスク(不揮発)";
                                }
                                else
                                {
                                    deployname = "仮想ディスク(揮発)";
                                }
                                break;
                        }

                        //-----UninstallInfo
                        if (!string.IsNullOrEmpty(App.Params.UninstallInfo))
                        {
                            setpass = "パスワードあり";
                        }
                        else
                        {
                            setpass = "パスワードなし";
                        }
                    }
                    else
                    {
                        //-----WorkspaceType
                        switch (App.Params.WorkspaceType)
                        {
                            case App.WorkspaceTypeOneDrive:
                                typename = "OneDrive";
                                break;
                            case App.WorkspaceTypeWFolder:
                                typename = "Work Folders";
                                break;
                            case App.WorkspaceTypeBoxDrive:
                                typename = "BoxDrive";
                                break;
                            case App.WorkspaceTypeNotUse:
                                typename = "Unused";
                                break;
                        }

                        //-----WorkspaceModeType
                        switch (App.Params.WorkspaceModeType)
                        {
                            case App.WorkspaceMode_Multi:
                                modename = "Multi Mode";
                                break;
                            case App.WorkspaceMode_Single:
                                modename = "Single Mode";
                                break;
                        }

                        //-----Workspace Location
                        switch (App.Params.WorkspaceLocation)
                        {
                            case App.DeployType_LocalHDD:
                                deployname = "Local HDD";
                                break;
                            case App.DeployType_RAMDrive:
                                deployname = "Ram Disk";
                                break;
                            case App.DeployType_VirtualDisk:
                                if (App.Params.VolatileType == App.VolatileType_Inunification)
                                {
                                    deployname = "Virtual Disk(Non-volatile)";
                                }
                                else
                                {
                                    deployname = "Virtual Disk(Volatile)";
                                }
                                break;
                        }

                        //-----UninstallInfo
                        if (!string.IsNullOrEmpty(App.Params.UninstallInfo))
                        {
                            setpass = "set";
                        }
                        else
                        {
                            setpass = "no required";
                        }
                    }

                    //-----共通部分
                    text += P4_InfoCorporateCode + "　：　" + App.Params.CorpId + "\n";
                
                    text += "\n" + P3_SynchronizedStorage_Title + "　：　" + typename + "\n";

                    text += "\n" + P3_WorkspaceModeType_Title + "　：　" + modename + "\n";
                    // The workspace name appears only in single mode, matching ConfirmParameter,
                    // which stores the name only in that mode.
                    if (App.Params.WorkspaceModeType == App.WorkspaceMode_Single)
                    {
                        text += "   " + P3_WorkspaceName_Title + "　：　" + App.Params.WorkspaceName + "\n";
                    }

                    if (App.Params.ManagementFolderEnable == true)
                    {
                        text += "\n" + P3_ManagementFolder_Title + "\n";
                        text += "   " + P4_InfoServer + "　：　" + App.Params.ServerName + "\n";
                        text += "   " + P4_InfoShare + "　：　" + App.Params.ShareName + "\n";
                        text += "   " + P4_InfoGroup + "　：　" + App.Params.GroupName + "\n";
                    }
                    else
                    {
                        //マネジメントフォルダーを使用しない場合
                        if (Lang == App.Language.Japanese)
                            text += "\n" + P3_ManagementFolder_Title + "　：　使用しない" + "\n";
                        else
                            text += "\n" + P3_ManagementFolder_Title + "　：　Not use" + "\n";
                    }

                    text += "\n" + P3_UninstallPassword_Title + "　：　" + setpass + "\n";

                    text += "\n" + P3_RAMDisk_Title + "　：　" + deployname + "\n";
                    // Size and letter lines are left out for local HDD, and the destination line
                    // is added only for a virtual disk. A volatile virtual disk of 2048 MB with
                    // letter X: and destination D:, for example, gives all three lines.
                    if (App.Params.WorkspaceLocation != App.DeployType_LocalHDD)
                    {
                        text += String.Format("   {0}　：　{1} MB\n", P4_InfoRAMDiskSize, App.Params.RAMDiskSize);
                        text += "   " + P4_InfoRAMDiskLetter + "　：　" + App.Params.RAMDiskDriveLetter + "\n";
                        if (App.Params.WorkspaceLocation == App.DeployType_VirtualDisk)
                        {
                            text += "   " + P3_DestinationDrive + "　：　" + App.Params.DestinationDrive + "\n";
                        }
                    }
#region PreInstall
                    // Also hides the back button when a setup file was found and
                    // App.EnableInputScreen is false.
                    if (App.isExistSetupFile && !App.EnableInputScreen)
                    {
                        Page4_ButtonVisibility_Back = System.Windows.Visibility.Hidden;
                    }
                }
#endregion
                // Assigned once at the end, so the bound text gets the whole summary in a single
                // notification.
                P4_Text = text;
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }

        /// <summary>
        /// 5Page
        /// </summary>
        public void Page5()
        {
            // A second call is dropped while an install task is still running. The flag is set
            // back when the task ends, whether or not _Page5 threw.
            if (!executable_Page5)
                return;
            executable_Page5 = false;
            System.Threading.Tasks.Task.Run(() => {
                try
                {
                    _Page5();
                }
                catch (Exception e)
                {
                    // 例外処理
                    App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
                }
                executable_Page5 = true;
            });
        }
        /// <summary>
        /// True while no install task started by Page5 is running.
        /// </summary>
        private bool executable_Page5 = true;
        /// <summary>
        /// Runs on the worker task. It sleeps 2 s and runs the install; on a non-zero result it
        /// runs the uninstall with false. It then sleeps 2 s more and raises the next page on the
        /// UI thread. The next page follows success and failure alike, and _Page6 tells them apart
        /// by ExitCode.
        /// </summary>
        public void _Page5()
        {
            try
            {
                Wait(2000);

                // 以下WindowsInstaller呼び出し
                ExitCode = setup.PassageDriveInstall();
                if (ExitCode != 0)
                {
                    // 直接msiを呼び出した場合、ユーザー設定ロールバックがサポートされないので、独自ロールバックする。
                    App.logger.WriteLog(App.LogLevels.Debug, "Install GUI failed : Recovery");
                    setup._PassageDriveUninstall(false);
                }

                Wait(2000);

                Parent.Dispatcher.BeginInvoke((Action)(() =>
                {
                    PageEventHandlerArg args = new PageEventHandlerArg();
                    args.Num = 1;
                    CallNextPage(args);
                }));
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }

        /// <summary>
        /// 6Page
        /// </summary>
        public void Page6()
        {
            // Runs the final-page logic on a worker task so that the countdown sleeps do not block
            // the UI.
            System.Threading.Tasks.Task.Run(() => this._Page6());
        }
        /// <summary>
        /// Decides the outcome. On success with Shutdown.exe present it may count down and then
        /// closes. On success without it, only silent runs close by themselves. On failure it shows
        /// the error and waits for the user. Closing is raised through the dispatcher after a short
        /// wait.
        /// </summary>
        public void _Page6()
        {
            try
            {
                bool RebootExec = false;

                // shutdown.exeの有無確認
                string shutdown_command = System.Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\Shutdown.exe");
                // Expands %SystemRoot%, so the check finds the Windows folder wherever it is.
                // Whether the file exists is the only test made.
                if (System.IO.File.Exists(shutdown_command))
                {
                    ExistShutdownEXE = true;
                }

                // 終了メッセージ設定
                if (ExitCode == 0 && ExistShutdownEXE)
                {
                    if (App.Params.Silent == 0)
                    {
                        P6_Message = P6_Message_Success_Reboot;

                        P6_AutoMessageVisibility = System.Windows.Visibility.Visible;
                        // Counts down from App.Params.Reboot to 0 inclusive, one second per step.
                        // With Reboot = 5 it shows 5, 4, 3, 2, 1, 0 and takes about 6 s. A GUI run
                        // counts even when Reboot is 0, a single step, while a silent run counts
                        // only when Reboot is above 0.
                        for (int i = App.Params.Reboot; i >= 0; i--)
                        {
                            P6_AutoInstallMessage = P6_Message_Reboot_CountDown.Replace("%Time%", i.ToString());
                            Wait(1 * 1000);
                        }
                        RebootExec = true;
                    }
                    else
                    {
                        string message = "";

                        // Silent success uses the reboot-needed text; whether a countdown follows
                        // depends on App.Params.Reboot.
                        message = P6_Message_Success_Auto_Reboot;
                        P6_Message = message;

                        if (App.Params.Reboot > 0)
                        {
                            P6_AutoMessageVisibility = System.Windows.Visibility.Visible;
                            for (int i = App.Params.Reboot; i >= 0; i--)
                            {
                                P6_AutoInstallMessage = P6_Message_Reboot_CountDown.Replace("%Time%", i.ToString());
                                Wait(1 * 1000);
                            }
                        }
                        RebootExec = true;
                    }

                }
                else if (ExitCode == 0)
                {
                    // Success without Shutdown.exe. A GUI run shows the reboot-needed text and
                    // leaves the end buttons to the user; a silent run goes on to close by itself.
                    if (App.Params.Silent == 0)
                    {
                        P6_Message = P6_Message_Success_Reboot;
                    }
                    else
                    {
                        P6_Message = P6_Message_Success_Auto_Reboot;
                        RebootExec = true;
                    }
                }
                else
                {
                    // Any non-zero ExitCode shows the error text, hides the reboot-now button and
                    // renames the other button to a finish label. The window then stays open until
                    // that button is pressed.
                    P6_Message = P6_Message_Error;
                    P6_EndNowButtonVisibility = System.Windows.Visibility.Hidden;
                    if (Lang == App.Language.Japanese)
                    {
                        P6_ButtonAfter_Title = "終 了";
                    }
                    else
                    {
                        P6_ButtonAfter_Title = "Finish";
                    }
                }

                // 終了
                if (RebootExec)
                {
                    // Both end buttons are hidden because closing happens automatically from this
                    // point.
                    P6_EndNowButtonVisibility = System.Windows.Visibility.Hidden;
                    P6_EndAfterButtonVisibility = System.Windows.Visibility.Hidden;

                    // A silent run with Reboot = 0 waits 3 s; every other case waits 1 s before
                    // closing.
                    if (App.Params.Silent != 0 && App.Params.Reboot == 0)
                    {
                        // サイレントかつ再起動しないとき待機
                        Wait(3 * 1000);
                    }
                    else
                    {
                        Wait(1 * 1000);
                    }

                    // 再起動してよいか？
                    if (ExistShutdownEXE && App.Params.Reboot != 0)
                    {
                        // 再起動
                        Parent.Reboot = true;
                        // Parent.Reboot has just been set because Shutdown.exe exists and
                        // App.Params.Reboot is non-zero. The close event below is raised whether
                        // or not that happened.
                        App.logger.WriteLog(App.LogLevels.Debug, "  Exec Reboot=Auto");
                    }

                    // The close is raised on the UI thread through the dispatcher because this
                    // method runs on a worker task.
                    Parent.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        AppCloseEventHandlerArg args = new AppCloseEventHandlerArg();
                        args.Dummy = 0;
                        CallAppClose(args);
                    }));
                }
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Blocks the calling thread. In this class it is called only from _Page1, _Page5 and
        /// _Page6, which the Page methods start with Task.Run, so the sleep does not freeze the
        /// window there.
        /// </summary>
        private void Wait(int _time_ms)
        {
            try
            {
                Thread.Sleep(_time_ms);
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }

        #region Other
        /// <summary>
        /// Shows a modal MessageWindow bound to this instance, after resetting both result flags
        /// and setting the text, border and background. _okonly hides the OK button for plain
        /// errors; otherwise OK is shown for a confirmation. ShowDialog blocks until the window
        /// closes, so callers can read Button_MESSAGE_OK as soon as it returns.
        /// </summary>
        void ShowMessage(string _message, System.Windows.Media.Color _bordercolor, System.Windows.Media.Color _bgcolor, bool _okonly)
        {
            try
            {
                Button_MESSAGE_OK = false;
                Button_MESSAGE_CANCEL = false;

                MsgWnd = new MessageWindow();
                // With this instance as DataContext, the window binds to MessageDlgText, the
                // colour properties and ButtonOKVisibility set just below.
                MsgWnd.DataContext = this;

                MessageDlgText = _message;
                MessageDlgBorderColor = new System.Windows.Media.SolidColorBrush(_bordercolor);
                MessageDlgBGColor = _bgcolor;
                MessageDlgBGBrush = new System.Windows.Media.SolidColorBrush(_bgcolor);
                if (_okonly)
                {
                    ButtonOKVisibility = System.Windows.Visibility.Hidden;
                    ButtonTitle_Cancel = "O K";
                }
                else
                {
                    ButtonOKVisibility = System.Windows.Visibility.Visible;
                    if (Lang == App.Language.Japanese)
                    {
                        ButtonTitle_Cancel = "キャンセル";
                    }
                    else
                    {
                        ButtonTitle_Cancel = "Cancel";
                    }
                }
                MsgWnd.ShowDialog();
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }

        /// <summary>
        /// Validates the page-3 fields in a fixed order and returns the code of the first failure.
        /// 0 means all passed; 1 is an empty corp code and 2 a code that is not six ASCII letters
        /// or digits; 3 is an empty single-mode workspace name; 4 and 5 are an empty server or
        /// share name. 6 is a bad server name, 7 a bad share name or a COM/LPT group name, 8 bad
        /// group characters, 9 a reserved group name, and 10000 an exception. A failure's message
        /// is shown in a single-button dialog.
        /// </summary>
        int CheckInputData()
        {
            int ret = 0;

            try
            {
                string errmsg = "";

                //企業コードチェック
                if (P3_CorporateCode_Value.Length <= 0)
                {
                    ret = 1;
                    errmsg = MESSAGE_CORPID_MANDATORYVALUE;
                }
                if (ret == 0)
                {
                    // Requires exactly six characters from a–z, A–Z and 0–9. "AB12CD" passes,
                    // while "AB12C" (five characters) and "AB12C-" (a hyphen) both give code 2.
                    if (P3_CorporateCode_Value.Length != 6 || !System.Text.RegularExpressions.Regex.IsMatch(P3_CorporateCode_Value, @"^[a-zA-Z0-9]+$"))
                    {
                        ret = 2;
                        errmsg = MESSAGE_CORPORATECODE_ERR;
                    }
                }



                //ワークスペースモードが単独のときはワークスペース名必須チェック
                if (ret == 0)
                {
                    // Index 0 is single mode; multi mode needs no workspace name.
                    if(P3_WorkspaceModeTypeItem == 0)
                    {
                        if (P3_WorkspaceName.Length <= 0)
                        {
                            ret = 3;
                            errmsg = MESSAGE_WORKSPACE_MANDATORYVALUE;
                        }
                    }
                }

                if (ret == 0)
                {
                    if(P3_ManagementFolderEnable == true)
                    {
                        //サーバー名必須チェック
                        if (ret == 0 && P3_Server_Value.Length <= 0)
                        {
                            ret = 4;
                            errmsg = MESSAGE_SERVERNAME_MANDATORYVALUE;
                        }
                        //共有名必須チェック
                        if (ret == 0 && P3_Share_Value.Length <= 0)
                        {
                            ret = 5;
                            errmsg = MESSAGE_SHARENAME_MANDATORYVALUE;
                        }


                        //サーバー名使用可能文字列チェック
                        if (ret == 0)
                        {
                            // A server name must pass Utility.isOnlyOneByte and contain none of
                            // the listed punctuation. Hyphen and period are not in the list, so a
                            // name such as file-srv.local gets past this list.
                            if (!Utility.isOnlyOneByte(P3_Server_Value) ||
                                P3_Server_Value.IndexOfAny(new char[] { '`', '~', '!', '@', '#', '$', '%', '^', '&', '*', '(', ')', '=', '+', '_', '[', ']', '{', '}', '\\', '|', ';', ':', '\'', '\"', ',', '<', '>', '/', '?' }) >= 0)
                            {
                                ret = 6;
                                errmsg = MESSAGE_SERVERNAME_ERR;
                            }
                        }

                        //共有名使用可能文字列チェック
                        if (ret == 0)
                        {
                            // A share name must also be 1 to 80 characters long and avoid the
                            // listed characters. Backslash, space and $ are not in this list.
                            if (!Utility.isOnlyOneByte(P3_Share_Value) ||
                                P3_Share_Value.Length < 1 || P3_Share_Value.Length > 80 ||
                                P3_Share_Value.IndexOfAny(new char[] { '/', '[', ']', ':', '|', '<', '>', '+', '=', ';', ',', '?', '*' }) >= 0)
                            {
                                ret = 7;
                                errmsg = MESSAGE_SHARENAME_ERR;
                            }
                        }

                        //グループ名使用可能文字列チェック
                        if (ret == 0)
                        {
                            // The group name is optional. An empty value has no invalid characters
                            // and an empty base name, so it passes.
                            if (!Utility.isOnlyOneByte(P3_Group_Value) ||
                                P3_Group_Value.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                            {
                                ret = 8;
                            }
                            else
                            {
                                // WindowsAPIで許可されている予約文字前方一致はNG（Window 95/98/Me）
                                var baseName = P3_Group_Value.Split('.', ' ')[0];
                                System.Console.WriteLine("[" + baseName + "]");
                                // Only the part before the first period or space is compared with
                                // device names, and the three-letter names are compared ignoring
                                // case. Assuming the earlier checks pass, "con.txt" gives base
                                // "con" and code 9, "LPT1 x" gives base "LPT1" and code 7, and
                                // "CONSOLE" is longer than three letters and passes.
                                if (baseName.Length == 3)
                                {
                                    if (string.Compare("CON", baseName, true) == 0 || string.Compare("AUX", baseName, true) == 0
                                       || string.Compare("PRN", baseName, true) == 0 || string.Compare("NUL", baseName, true) == 0)
                                    {
                                        ret = 9;
                                    }
                                }
                                if (baseName.Length == 4)
                                {
                                    if (baseName.StartsWith("COM", System.StringComparison.InvariantCulture) || baseName.StartsWith("LPT", System.StringComparison.InvariantCulture))
                                    {
                                        if (char.IsNumber(baseName[3]))
                                        {
                                            ret = 7;
                                        }
                                    }
                                }
                            }
                            // Every code this block can set is 7 or more, so any failure here
                            // selects the group-name message, even when the number matches the
                            // share-name code.
                            if (ret >= 5)
                            {
                                errmsg = MESSAGE_GROUPNAME_ERR;
                            }
                        }
                    }
                }

                if (ret != 0)
                {
                    //エラー表示
                    Button_MESSAGE_OK = Button_MESSAGE_CANCEL = false;
                    ShowMessage(errmsg, System.Windows.Media.Colors.Tomato, System.Windows.Media.Color.FromRgb(255, 245, 238), true);
                }
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
                // An exception returns 10000 without showing a dialog. Being non-zero, it still
                // keeps P3NEXT on the page.
                ret = 10000;
            }

            return ret;
        }

        /// <summary>
        /// Writes the page-3 selections into App.Params, converting list indexes back to stored
        /// values. It relies on CheckInputData having passed and on the letter selections P3NEXT
        /// checks. An exception is logged and leaves the fields after that point unchanged.
        /// </summary>
        private void ConfirmParameter()
        {
            try
            {
                //企業コード
                App.Params.CorpId = (P3_CorporateCode_Value != null && P3_CorporateCode_Value.Length > 0) ? P3_CorporateCode_Value : "";
                // Index lookup; an index outside P3_WorkspaceType throws
                // ArgumentOutOfRangeException and stops the copy here.
                App.Params.WorkspaceType = P3_WorkspaceType[P3_WorkspaceTypeItem].Value;

                if (P3_WorkspaceModeTypeItem == 0)
                {
                    App.Params.WorkspaceModeType = App.WorkspaceMode_Single;
                }
                else
                {
                    App.Params.WorkspaceModeType = App.WorkspaceMode_Multi;
                }

                // WorkspaceName is written only in single mode; in multi mode the earlier
                // App.Params value is kept.
                if (App.Params.WorkspaceModeType == App.WorkspaceMode_Single)
                {
                    App.Params.WorkspaceName = (P3_WorkspaceName != null && P3_WorkspaceName.Length > 0) ? P3_WorkspaceName : "";
                }

                // The enable flag and, just below, the server, share and group names are stored
                // whatever the flag is, so turning the folder off keeps any names that were typed.
                App.Params.ManagementFolderEnable = P3_ManagementFolderEnable;

                //マネジメント
                App.Params.ServerName = (P3_Server_Value != null && P3_Server_Value.Length > 0) ? P3_Server_Value : "";
                App.Params.ShareName = (P3_Share_Value != null && P3_Share_Value.Length > 0) ? P3_Share_Value : "";
                App.Params.GroupName = (P3_Group_Value != null && P3_Group_Value.Length > 0) ? P3_Group_Value : "";

                //アンインストールパスワード
                App.Params.UninstallInfo = (UninstallPasswordHashValue != null && UninstallPasswordHashValue.Length > 0) ? UninstallPasswordHashValue : "";

                if(P3_ExplorerAccessRestriction)
                {
                    App.Params.ExplorerAccessRestriction = 1;
                }
                else
                {
                    App.Params.ExplorerAccessRestriction = 0;
                }

                //敷設先情報
                switch (P3_WorkspaceLocationItem)
                {
                    // Index 0 maps to local HDD with Inunification, 1 to RAM drive with Volatile,
                    // 2 to virtual disk with Volatile, and 3 to virtual disk with Inunification.
                    // Page3 and Page4 decode the same pairs.
                    case 0:
                        App.Params.WorkspaceLocation = App.DeployType_LocalHDD;
                        App.Params.VolatileType = App.VolatileType_Inunification;
                        break;
                    case 1:
                        App.Params.WorkspaceLocation = App.DeployType_RAMDrive;
                        App.Params.VolatileType = App.VolatileType_Volatile;
                        break;
                    case 2:
                        App.Params.WorkspaceLocation = App.DeployType_VirtualDisk;
                        App.Params.VolatileType = App.VolatileType_Volatile;
                        break;
                    case 3:
                        App.Params.WorkspaceLocation = App.DeployType_VirtualDisk;
                        App.Params.VolatileType = App.VolatileType_Inunification;
                        break;
                }

                // Reads P3_RAMDiskLetterListItem, and for a virtual disk also
                // P3_DestinationDrvLetterListItem; the P3NEXT handler has checked that both are
                // selected.
                if (App.Params.WorkspaceLocation != App.DeployType_LocalHDD)
                {
                    App.Params.RAMDiskSize = P3_RAMDiskSize_Value;
                    App.Params.RAMDiskDriveLetter = P3_RAMDiskLetterListItem.Value;

                    if (App.Params.WorkspaceLocation == App.DeployType_VirtualDisk)
                    {
                        App.Params.DestinationDrive = P3_DestinationDrvLetterListItem.Value;
                    }
                }
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }

        /// <summary>
        /// Settles the final sync drive letter on the confirmation page. With no list selection, an
        /// empty or "*" stored letter, or local HDD, gets Utilities.GetLastUnuseDriveLetter(),
        /// while any other stored letter is kept. With a selection, "*" and local HDD both take the
        /// last list entry, the highest free letter; any other choice is used as it is.
        /// </summary>
        private void ConfirmParameterDriveLetter()
        {
            try
            {
                if (P3_RAMDiskLetterListItem == null)
                {
                    if (string.IsNullOrEmpty(App.Params.RAMDiskDriveLetter) || App.Params.RAMDiskDriveLetter == "*" || App.Params.WorkspaceLocation == App.DeployType_LocalHDD)
                    {
                        //自動設定
                        App.Params.RAMDiskDriveLetter = Utilities.GetLastUnuseDriveLetter();
                    }
                }
                else
                {
                    //指定のまま
                    if (App.Params.WorkspaceLocation != App.DeployType_LocalHDD)
                    {
                        // For example, with C:, D: and Z: in use the list is *, E:, …, Y:, so the
                        // automatic choice resolves to Y:.
                        App.Params.RAMDiskDriveLetter = (P3_RAMDiskLetterListItem.Value == "*") ? P3_RAMDiskLetterList.Last().Value : P3_RAMDiskLetterListItem.Value;
                    }
                    else
                    {
                        // 敷設場所がローカルHDDの場合、同期ドライブの設定は【自動】で設定
                        App.Params.RAMDiskDriveLetter = P3_RAMDiskLetterList.Last().Value;
                    }
                }
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }

        /// <summary>
        /// Builds both drive letter lists once. Letters reported by Directory.GetLogicalDrives are
        /// left out of the sync list. The automatic entry "*" comes first and never matches a
        /// drive, so it is always present.
        /// </summary>
        private void InitializeDriveLetterLists()
        {
            try
            {
                string[] usedDriveLetters = System.IO.Directory.GetLogicalDrives();
                for (int i = 0; i < usedDriveLetters.Length; i++)
                {
                    // GetLogicalDrives returns roots such as "C:\". Trimming the backslash makes
                    // them comparable with the "C:" values below.
                    usedDriveLetters[i] = usedDriveLetters[i].TrimEnd(new[] { '\\' });
                }


                if (Lang == App.Language.Japanese)
                {
                    // RAMディスクドライブ文字
                    string[,] letters = new string[,]{
                    {"自動選択","*"},
                    {"D:","D:"},{"E:","E:"},{"F:","F:"},{"G:","G:"},{"H:","H:"},
                    {"I:","I:"},{"J:","J:"},{"K:","K:"},{"L:","L:"},{"M:","M:"},
                    {"N:","N:"},{"O:","O:"},{"P:","P:"},{"Q:","Q:"},{"R:","R:"},
                    {"S:","S:"},{"T:","T:"},{"U:","U:"},{"V:","V:"},{"W:","W:"},
                    {"X:","X:"},{"Y:","Y:"},{"Z:","Z:"} };
                    for (int i = 0; i < letters.GetLength(0); i++)
                    {
                        ODRAMDrvLetterItemData item = new ODRAMDrvLetterItemData(letters[i, 0], letters[i, 1]);

                        // 使用されているドライブレターは表示しない。
                        string usedDrive = usedDriveLetters.FirstOrDefault(a => string.Compare(a, letters[i, 1], true) == 0);
                        // The comparison ignores case, so a drive reported as "d:" still removes
                        // "D:" from the list.
                        if (usedDrive == null)
                        {
                            P3_RAMDiskLetterList.Add(item);
                        }
                    }
                }
                else
                {
                    // RAMディスクドライブ文字
                    string[,] letters = new string[,]{
                    {"Automatic","*"},
                    {"D:","D:"},{"E:","E:"},{"F:","F:"},{"G:","G:"},{"H:","H:"},
                    {"I:","I:"},{"J:","J:"},{"K:","K:"},{"L:","L:"},{"M:","M:"},
                    {"N:","N:"},{"O:","O:"},{"P:","P:"},{"Q:","Q:"},{"R:","R:"},
                    {"S:","S:"},{"T:","T:"},{"U:","U:"},{"V:","V:"},{"W:","W:"},
                    {"X:","X:"},{"Y:","Y:"},{"Z:","Z:"} };
                    for (int i = 0; i < letters.GetLength(0); i++)
                    {
                        ODRAMDrvLetterItemData item = new ODRAMDrvLetterItemData(letters[i, 0], letters[i, 1]);

                        // 使用されているドライブレターは表示しない。
                        string usedDrive = usedDriveLetters.FirstOrDefault(a => string.Compare(a, letters[i, 1], true) == 0);
                        if (usedDrive == null)
                        {
                            P3_RAMDiskLetterList.Add(item);
                        }
                    }
                }

                // The destination list starts at C: and is not filtered, so letters of existing
                // drives stay selectable.
                string[,] destLetter = new string[,]{
                {"C:","C:"},{"D:","D:"},{"E:","E:"},{"F:","F:"},{"G:","G:"},{"H:","H:"},
                {"I:","I:"},{"J:","J:"},{"K:","K:"},{"L:","L:"},{"M:","M:"},
                {"N:","N:"},{"O:","O:"},{"P:","P:"},{"Q:","Q:"},{"R:","R:"},
                {"S:","S:"},{"T:","T:"},{"U:","U:"},{"V:","V:"},{"W:","W:"},
                {"X:","X:"},{"Y:","Y:"},{"Z:","Z:"} };
                for (int i = 0; i < destLetter.GetLength(0); i++)
                {
                    DestinationDriveLetterItemData item = new DestinationDriveLetterItemData(destLetter[i, 0], destLetter[i, 1]);
                    P3_DestinationDrvLetterList.Add(item);
                }
            }
            catch (Exception e)
            {
                // 例外処理
                App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
            }
        }
        #endregion
    }
}
