/*
 * Acts as the view model for a WPF uninstall wizard. Its pages and a modal MessageWindow bind to
 * its localized strings, visibilities and dialog colours, and their buttons send string parameters
 * through two commands. The constructor picks the language from the UI culture, creates the
 * PassageDriveSetup object and wires the commands. ButtonClick handles the page buttons: it asks
 * for confirmation through ShowMessage and ButtonClickMsg, checks an optional password hash, and
 * raises NextPageHandler or CloseEventHandler. Page2 runs the uninstall on a worker thread and
 * stores ExitCode, which Page3 then reads to choose the final message and buttons.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	public class UninstallMain : INotifyPropertyChanged
	{
		/// <summary>
		/// Stays 0 unless the PassageDriveSetup object reports a nonzero InitStatus during
		/// construction, in which case it becomes 1.
		/// </summary>
		public int InitStatus;
		private UninstallGUIMain Parent;
		private PassageDriveSetup setup;
		public int ExitCode;
		/// <summary>
		/// Exit code stored when the user confirms the cancel dialog.
		/// </summary>
		private static int EXITCODE_GUICANCEL = 100;
		private MessageWindow MsgWnd;
		/// <summary>
		/// Set only by Page3, and only to true.
		/// </summary>
		private bool ExistShutdownEXE;

		public ICommand ButtonCommand { get; set; }
		public ICommand ButtonCommandMsg { get; set; }

		/// <summary>
		/// ShowMessage resets both flags before opening the dialog, and ButtonClickMsg sets one of
		/// them. If the dialog is closed any other way, both stay false, and ButtonClick treats
		/// that as "not confirmed".
		/// </summary>
		bool Button_MESSAGE_OK
		{
			get;
			set;
		}
		bool Button_MESSAGE_CANCEL
		{
			get;
			set;
		}
		public string SetupFont
		{
			get;
			set;
		} = "Yu Gothic UI";

		/// <summary>
		/// Static and set by every constructor call, so the language chosen by the most recent
		/// instance applies to all localized getters.
		/// </summary>
		public static App.Language Lang
		{
			get;
			private set;
		}

		private string _WindowTitle = App.fullName + @" のアンインストール";
		public string WindowTitle
		{
			get
			{
				// The getter rebuilds the title from Lang on every read, so a value assigned
				// through the setter is replaced at the next read. The same holds for the other
				// getters that switch on Lang.
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_WindowTitle = App.fullName + @" のアンインストール";
				}
				else
				{
					// Other : English
					_WindowTitle = App.fullName + @" Uninstallation";
				}
				return _WindowTitle;
			}
			set
			{
				_WindowTitle = value;
			}
		}
		private string _ButtonTitle_Cancel = @"キャンセル";
		/// <summary>
		/// Unlike most titles, this one raises change notification because ShowMessage relabels it
		/// between Cancel and OK while a dialog is bound to it.
		/// </summary>
		public string ButtonTitle_Cancel
		{
			get
			{
				return _ButtonTitle_Cancel;
			}
			set
			{
				_ButtonTitle_Cancel = value;
				NotifyPropertyChanged(nameof(ButtonTitle_Cancel));
			}
		}
		private string _ButtonTitle_Back = @"戻 る";
		public string ButtonTitle_Back
		{
			get
			{
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_ButtonTitle_Back = "戻 る";
				}
				else
				{
					// Other : English
					_ButtonTitle_Back = "Return";
				}
				return _ButtonTitle_Back;
			}
			set
			{
				_ButtonTitle_Back = value;
			}
		}
		private string _ButtonTitle_Next = @"次 へ";
		public string ButtonTitle_Next
		{
			get
			{
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_ButtonTitle_Next = "次 へ";
				}
				else
				{
					// Other : English
					_ButtonTitle_Next = "Next";
				}
				return _ButtonTitle_Next;
			}
			set
			{
				_ButtonTitle_Next = value;
			}
		}
		private string _ButtonTitle_Run = @"実 行";
		public string ButtonTitle_Run
		{
			get
			{
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_ButtonTitle_Run = "実 行";
				}
				else
				{
					// Other : English
					_ButtonTitle_Run = "Done";
				}
				return _ButtonTitle_Run;
			}
			set
			{
				_ButtonTitle_Run = value;
			}
		}
		private string _ButtonTitle_OK = @"O K";
		public string ButtonTitle_OK
		{
			get
			{
				return _ButtonTitle_OK;
			}
			set
			{
				_ButtonTitle_OK = value;
			}
		}
		private string _MessageDlgText;
		public string MessageDlgText
		{
			get
			{
				return _MessageDlgText;
			}
			set
			{
				_MessageDlgText = value;
				NotifyPropertyChanged(nameof(MessageDlgText));
			}
		}
		private Brush _MessageDlgBorderColor = new SolidColorBrush(Colors.Tomato);
		public Brush MessageDlgBorderColor
		{
			get
			{
				return _MessageDlgBorderColor;
			}
			set
			{
				_MessageDlgBorderColor = value;
				NotifyPropertyChanged(nameof(MessageDlgBorderColor));
			}
		}
		private Color _MessageDlgBGColor = Color.FromRgb(255, 245, 238);
		public Color MessageDlgBGColor
		{
			get
			{
				return _MessageDlgBGColor;
			}
			set
			{
				_MessageDlgBGColor = value;
				NotifyPropertyChanged(nameof(MessageDlgBGColor));
			}
		}
		private Brush _MessageDlgBGBrush = new SolidColorBrush(Color.FromRgb(255, 245, 238));
		public Brush MessageDlgBGBrush
		{
			get
			{
				return _MessageDlgBGBrush;
			}
			set
			{
				_MessageDlgBGBrush = value;
				NotifyPropertyChanged(nameof(MessageDlgBGBrush));
			}
		}
		/// <summary>
		/// The field defaults to Visibility.Visible (the enum's zero value) until ShowMessage sets
		/// it.
		/// </summary>
		private Visibility _ButtonOKVisibility;
		public Visibility ButtonOKVisibility
		{
			get
			{
				return _ButtonOKVisibility;
			}
			set
			{
				_ButtonOKVisibility = value;
				NotifyPropertyChanged(nameof(ButtonOKVisibility));
			}
		}
		private string _Message_Interruption = "アンインストールを中断します。" + "\n\nよろしければ【OK】ボタンを押してください。";
		private string Message_Interruption
		{
			get
			{
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_Message_Interruption = @"アンインストールを中断します。" + "\n\n" + @"よろしければ【OK】ボタンを押してください。";
				}
				else
				{
					// Other : English
					_Message_Interruption = @"Uninstallation will be aborted." + "\n\n" + @"Please click 'OK' button if you do not mind.";
				}
				return _Message_Interruption;
			}
		}

		public string PA_ProductName { get; set; } = "Passage Drive";
		public string PA_OptionName { get; set; } = "";
		public string PA_Version { get; set; } = TextDefine.UIVersion;

		private string _P1_Message = App.shortName + "のアンインストールを開始します。" + "\n" + @"よろしければ【実行】ボタンを押してください。";
		public string P1_Message
		{
			get
			{
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_P1_Message = App.shortName + @"をアンインストールしますか？";
				}
				else
				{
					// Other : English
					_P1_Message = @"Uninstall " + App.shortName + "?";
				}
				return _P1_Message;
			}
			set
			{
				_P1_Message = value;
			}
		}
		private string _TitlePassword = "アンインストールパスワード";
		public string TitlePassword
		{
			get
			{
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_TitlePassword = "アンインストールパスワード";
				}
				else
				{
					// Other : English
					_TitlePassword = "Uninstall password";
				}
				return _TitlePassword;
			}
			set
			{
				_TitlePassword = value;
			}
		}
		/// <summary>
		/// The password title and box stay hidden unless the constructor finds a non-empty
		/// App.UninstallInfo.
		/// </summary>
		private Visibility _TitlePasswordVisibility = Visibility.Hidden;
		public Visibility TitlePasswordVisibility
		{
			get
			{
				return _TitlePasswordVisibility;
			}
			set
			{
				_TitlePasswordVisibility = value;
				NotifyPropertyChanged(nameof(TitlePasswordVisibility));
			}
		}
		private string _InputPassword;
		public string InputPassword
		{
			get
			{
				return _InputPassword;
			}
			set
			{
				_InputPassword = value;
				NotifyPropertyChanged(nameof(InputPassword));
			}
		}
		private Visibility _InputPasswordVisibility = Visibility.Hidden;
		public Visibility InputPasswordVisibility
		{
			get
			{
				return _InputPasswordVisibility;
			}
			set
			{
				_InputPasswordVisibility = value;
				NotifyPropertyChanged(nameof(InputPasswordVisibility));
			}
		}
		private string _Message_Incorrect = "パスワードは不正です。";
		private string Message_Incorrect
		{
			get
			{
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_Message_Incorrect = "パスワードは不正です。";
				}
				else
				{
					// Other : English
					_Message_Incorrect = "Input password is incorrect.";
				}
				return _Message_Incorrect;
			}
		}

		private string _P2_Message = App.shortName + "をアンインストールしています。" + "\n\nしばらくお待ちください。";
		public string P2_Message
		{
			get
			{
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_P2_Message = App.shortName + "をアンインストールしています。" + "\n\nしばらくお待ちください。";
				}
				else
				{
					// Other : English
					_P2_Message = App.shortName + " is being uninstalling." + "\n\n" + @"Please wait.";
				}
				return _P2_Message;
			}
			set
			{
				_P2_Message = value;
			}
		}

		/// <summary>
		/// The constructor overwrites this title per language, and Page3 may hide the button.
		/// </summary>
		private string _P3_ButtonNow_Title = "今すぐ再起動";
		public string P3_ButtonNow_Title
		{
			get
			{
				return _P3_ButtonNow_Title;
			}
			set
			{
				_P3_ButtonNow_Title = value;
				NotifyPropertyChanged(nameof(P3_ButtonNow_Title));
			}
		}
		private Visibility _P3_EndNowButtonVisibility = Visibility.Visible;
		public Visibility P3_EndNowButtonVisibility
		{
			get
			{
				return _P3_EndNowButtonVisibility;
			}
			set
			{
				_P3_EndNowButtonVisibility = value;
				NotifyPropertyChanged(nameof(P3_EndNowButtonVisibility));
			}
		}
		/// <summary>
		/// Page3 relabels this button to a finish caption when the reboot-now option is hidden.
		/// </summary>
		private string _P3_ButtonAfter_Title = "後で再起動";
		public string P3_ButtonAfter_Title
		{
			get
			{
				return _P3_ButtonAfter_Title;
			}
			set
			{
				_P3_ButtonAfter_Title = value;
				NotifyPropertyChanged(nameof(P3_ButtonAfter_Title));
			}
		}
		private string _P3_Message = "";
		public string P3_Message
		{
			get
			{
				return _P3_Message;
			}
			set
			{
				_P3_Message = value;
				NotifyPropertyChanged(nameof(P3_Message));
			}
		}
		private string _P3_Message_Success_Reboot = App.shortName + "がアンインストールされました。" + "\n\n" + @"アンインストールを完了するためには再起動が必要です。";
		private string P3_Message_Success_Reboot
		{
			get
			{
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_P3_Message_Success_Reboot = App.shortName + @"がアンインストールされました。" + "\n\n" + @"アンインストールを完了するためには再起動が必要です。";
				}
				else
				{
					// Other : English
					_P3_Message_Success_Reboot = @"Uninstalled " + App.shortName + ".\n\nRestart is required to complete the uninstallation.";
				}
				return _P3_Message_Success_Reboot;
			}
		}
		private string _P3_Message_Error = App.shortName + "のアンインストール中にエラーが発生しました。";
		private string P3_Message_Error
		{
			get
			{
				if (Lang == App.Language.Japanese)
				{
					// 日本語
					_P3_Message_Error = App.shortName + @"のアンインストール中にエラーが発生しました。";
				}
				else
				{
					// Other : English
					_P3_Message_Error = @"An error occurred while uninstalling " + App.shortName + ".";
				}
				return _P3_Message_Error;
			}
		}
		/// <summary>
		/// Exceptions are only logged, so a failure partway through leaves later steps undone. For
		/// example, if an exception occurs before the command assignments, both commands stay null.
		/// </summary>
		public UninstallMain(UninstallGUIMain _parent)
		{
			try
			{
				Parent = _parent;
				// Only LCID 1041 selects Japanese; any other LCID falls back to English.
				if (System.Globalization.CultureInfo.CurrentUICulture.LCID == 1041/*Japanese*/)
				{
					Lang = App.Language.Japanese;
					P3_ButtonNow_Title = "今すぐ再起動";
					P3_ButtonAfter_Title = "後で再起動";
					ButtonTitle_Cancel = "キャンセル";
				}
				else
				{
					Lang = App.Language.English;
					P3_ButtonNow_Title = "Reboot Now";
					P3_ButtonAfter_Title = "Reboot Later";
					ButtonTitle_Cancel = "Cancel";
				}

				// A non-empty App.UninstallInfo holds the expected password hash, and it turns on
				// the password prompt on page 1.
				if (!string.IsNullOrEmpty(App.UninstallInfo))
				{
					TitlePasswordVisibility = Visibility.Visible;
					InputPasswordVisibility = Visibility.Visible;
				}

				// set-upオブジェクトを作る
				setup = new PassageDriveSetup();
				if (setup.InitStatus != 0)
				{
					// set-upエラー
					InitStatus = 1;
				}

				// Each command is paired with its own busy flag, so a button is disabled while its
				// previous click is still being handled.
				ButtonCommand = new DelegateCommand<string>(ButtonClick, CanProcessing);
				ButtonCommandMsg = new DelegateCommand<string>(ButtonClickMsg, CanProcessingMsg);
			}
			catch (Exception ex)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Returns quietly when nothing is subscribed.
		/// </summary>
		protected virtual void NotifyPropertyChanged(string name)
		{
			if (PropertyChanged == null)
				return;

			PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		public event EventHandler<AppCloseEventHandlerArg> CloseEventHandler;
		/// <summary>
		/// Passes subscribers a new argument that carries over only Dummy.
		/// </summary>
		protected virtual void CallAppClose(AppCloseEventHandlerArg args)
		{
			try
			{
				if (CloseEventHandler != null)
				{
					CloseEventHandler(this, new AppCloseEventHandlerArg() { Dummy = args.Dummy });
				}
			}
			catch (Exception ex)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
			}
		}
		public event EventHandler<PageEventHandlerArg> NextPageHandler;
		protected virtual void CallNextPage(PageEventHandlerArg args)
		{
			try
			{
				if (NextPageHandler != null)
				{
					NextPageHandler(this, new PageEventHandlerArg() { Dummy = args.Dummy });
				}
			}
			catch (Exception ex)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
			}
		}

		private bool _Processing;
		/// <summary>
		/// The setter posts a requery to the UI dispatcher so WPF re-evaluates CanProcessing and
		/// enables or disables the bound buttons. The posted action then blocks the dispatcher
		/// thread for 50 ms.
		/// </summary>
		private bool Processing
		{
			get
			{
				return _Processing;
			}
			set
			{
				_Processing = value;
				Parent.Dispatcher.BeginInvoke(new Action(() =>
				{
					CommandManager.InvalidateRequerySuggested();
					Task.Delay(50).Wait();
				}));
			}
		}
		private bool CanProcessing()
		{
			return !Processing;
		}
		/// <summary>
		/// Marks the command busy, then runs the dispatch on the UI thread. The awaited BeginInvoke
		/// completes only after the whole branch has run, including any modal dialog.
		/// </summary>
		public async void ButtonClick(string _param)
		{
			Processing = true;

			await Parent.Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					if (string.Compare(_param, "CANCEL", true) == 0)
					{
						// ShowMessage blocks until the dialog closes. Button_MESSAGE_OK is
						// therefore already decided when the next line reads it.
						ShowMessage(Message_Interruption, Colors.Tomato, Color.FromRgb(255, 245, 238), false);
						if (Button_MESSAGE_OK == true)
						{
							// [Cancel]ボタンのクリックはクリック＝アンインストール中止とみなし、exitcodeを返す
							ExitCode = EXITCODE_GUICANCEL;
							CallAppClose(new AppCloseEventHandlerArg() { Dummy = 0 });
						}
					}
					else if (string.Compare(_param, "PREV", true) == 0)
					{
					}
					else if (string.Compare(_param, "P1_NEXT", true) == 0)
					{
						// 確認
						if (!string.IsNullOrEmpty(App.UninstallInfo))
						{
							// An empty entry is rejected without hashing. A wrong entry is also
							// cleared from the box.
							if (string.IsNullOrEmpty(InputPassword))
							{
								MessageBox.Show(Message_Incorrect);
							}
							else if (string.Compare(GeneratePasswordHash(InputPassword), App.UninstallInfo, true) != 0)
							{
								MessageBox.Show(Message_Incorrect);
								InputPassword = null;
							}
							else
							{
								// 次ページへ
								CallNextPage(new PageEventHandlerArg() { Dummy = 0 });
							}
						}
						else
						{
							// 次ページへ
							CallNextPage(new PageEventHandlerArg() { Dummy = 0 });
						}
					}
					else if (string.Compare(_param, "P2_NEXT", true) == 0)
					{
						// 次ページへ
						CallNextPage(new PageEventHandlerArg() { Dummy = 0 });
					}
					else if (string.Compare(_param, "ENDNOW", true) == 0)
					{
						// 今すぐPCを再起動
						App.Params.Reboot = 2;
						// The reboot-now choice stores 2 in App.Params.Reboot before closing. The
						// reboot-later branch closes without changing it.
						App.logger.WriteLog(App.LogLevels.Debug, @"  Exec Reboot=Manual");

						// close
						CallAppClose(new AppCloseEventHandlerArg() { Dummy = 0 });
					}
					else if (string.Compare(_param, "ENDAFTER", true) == 0)
					{
						// 後でPCを再起動
						// close
						CallAppClose(new AppCloseEventHandlerArg() { Dummy = 0 });
					}
				}
				catch (Exception ex)
				{
					App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
				}
				// Sits outside the try block, so the buttons are re-enabled even when a branch
				// throws.
				Processing = false;
			}));
		}
		/// <summary>
		/// Hashes the UTF-8 bytes of the password with SHA-256 and joins the 32 result bytes as
		/// two-digit lowercase hex, giving 64 characters.
		/// </summary>
		public static string GeneratePasswordHash(string password)
		{
			string hash = string.Empty;
			try
			{
				// SHA-256カテゴリのアルゴリズムを提供する
				using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					// パスワードをバイト配列に変換して、ハッシュ値を計算する
					byte[] hashbytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));

					// 各byteを16進数に変換しつなぐ
					StringBuilder stringBuilder = new StringBuilder();
					for (int i = 0; i < hashbytes.Length; i++)
					{
						// The "x2" format pads each byte to two digits, for example 10 becomes
						// "0a" and 255 becomes "ff".
						stringBuilder.Append(hashbytes[i].ToString("x2"));
					}
					hash = stringBuilder.ToString();
				}
			}
			catch (Exception ex)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
			}
			// If hashing fails, the result is an empty string. That cannot match a non-empty
			// UninstallInfo, so the check fails.
			return hash;
		}

		private bool _ProcessingMsg;
		/// <summary>
		/// A separate busy flag is used because ButtonClick is still marked busy while its modal
		/// dialog is open. Sharing one flag would disable the dialog's own buttons.
		/// </summary>
		private bool ProcessingMsg
		{
			get
			{
				return _ProcessingMsg;
			}
			set
			{
				_ProcessingMsg = value;
				Parent.Dispatcher.BeginInvoke(new Action(() =>
				{
					CommandManager.InvalidateRequerySuggested();
					Task.Delay(50).Wait();
				}));
			}
		}
		private bool CanProcessingMsg()
		{
			return !ProcessingMsg;
		}
		public async void ButtonClickMsg(string _param)
		{
			ProcessingMsg = true;

			await Parent.Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					if (string.Compare(_param, "MESSAGE_OK", true) == 0)
					{
						Button_MESSAGE_OK = true;
						// Closing the window returns control to ShowDialog inside ShowMessage,
						// which lets the waiting ButtonClick continue.
						MsgWnd.Close();
					}
					else if (string.Compare(_param, "MESSAGE_CANCEL", true) == 0)
					{
						Button_MESSAGE_CANCEL = true;
						MsgWnd.Close();
					}
				}
				catch (Exception ex)
				{
					App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
				}
				ProcessingMsg = false;
			}));
		}
		public void Page1()
		{
			// nop
		}
		public void Page2()
		{
			// Returns at once and leaves the uninstall to a thread-pool thread, so the UI thread
			// stays responsive.
			Task.Run(() => _Page2());
		}
		public void _Page2()
		{
			try
			{
				// The thread-pool thread pauses one second before the uninstall and two seconds
				// after it, using blocking sleeps. NextPageHandler subscribers are then invoked on
				// this worker thread, not the UI thread.
				Wait(1000);

				// ExitCode 0 is read by Page3 as success, and any other value as failure.
				ExitCode = setup.PassageDriveUninstall();

				Wait(2000);

				// 最終ページへ
				PageEventHandlerArg arg = new PageEventHandlerArg() { Dummy = 0 };
				// If PassageDriveUninstall throws, the exception is logged, its HResult becomes the
				// exit code, and the final page is still requested.
				CallNextPage(arg);
			}
			catch (Exception ex)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
				ExitCode = ex.HResult;
				CallNextPage(new PageEventHandlerArg() { Dummy = 0 });
			}
		}
		public void Page3()
		{
			try
			{
				// Whether Shutdown.exe is present decides whether the reboot-now option is
				// offered.
				if (System.IO.File.Exists(Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\Shutdown.exe")))
				{
					ExistShutdownEXE = true;
				}

				// A zero exit code shows the success-and-reboot message whether or not
				// Shutdown.exe exists; any other code shows the error message.
				if (ExitCode == 0 && ExistShutdownEXE == true)
				{
					P3_Message = P3_Message_Success_Reboot;
				}
				else if (ExitCode == 0)
				{
					P3_Message = P3_Message_Success_Reboot;
				}
				else
				{
					P3_Message = P3_Message_Error;
				}

				// On failure, or on success without Shutdown.exe, only the remaining button is
				// shown, captioned to finish. For example, ExitCode 0 with Shutdown.exe present
				// keeps both reboot buttons.
				if (ExitCode !=0)
				{
					P3_EndNowButtonVisibility = Visibility.Hidden;
					if (Lang == App.Language.Japanese)
					{
						// 日本語
						P3_ButtonAfter_Title = "終 了";
					}
					else
					{
						// Other : English
						P3_ButtonAfter_Title = "Finish";
					}
				}
				else
				{
					if (ExistShutdownEXE == false)
					{
						P3_EndNowButtonVisibility = Visibility.Hidden;
						if (Lang == App.Language.Japanese)
						{
							// 日本語
							P3_ButtonAfter_Title = "終 了";
						}
						else
						{
							// Other : English
							P3_ButtonAfter_Title = "Finish";
						}
					}
				}
			}
			catch (Exception ex)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
			}
		}
		/// <summary>
		/// Blocks the calling thread and logs, rather than rethrows, any exception from the sleep.
		/// </summary>
		private void Wait(int _time_ms)
		{
			try
			{
				Thread.Sleep(_time_ms);
			}
			catch (Exception ex)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
			}
		}

		/// <summary>
		/// Builds a fresh MessageWindow bound to this object, fills the shared dialog properties,
		/// and shows it modally. The result comes back through Button_MESSAGE_OK and
		/// Button_MESSAGE_CANCEL.
		/// </summary>
		private void ShowMessage(string _message, Color _bordercolor, Color _bgcolor, bool _okonly)
		{
			try
			{
				Button_MESSAGE_OK = false;
				Button_MESSAGE_CANCEL = false;

				MsgWnd = new MessageWindow();
				// The window binds to this same object, so the properties set below and
				// ButtonCommandMsg reach its controls.
				MsgWnd.DataContext = this;

				MessageDlgText = _message;
				MessageDlgBorderColor = new SolidColorBrush(_bordercolor);
				MessageDlgBGColor = _bgcolor;
				MessageDlgBGBrush = new SolidColorBrush(_bgcolor);

				// In OK-only mode the OK button is hidden and the cancel button is relabelled OK.
				// Clicking it still sends MESSAGE_CANCEL.
				if (_okonly == true)
				{
					ButtonOKVisibility = Visibility.Hidden;
					if (Lang == App.Language.Japanese)
					{
						// 日本語
						ButtonTitle_Cancel = "O K";
					}
					else
					{
						// Other : English
						ButtonTitle_Cancel = "OK";
					}
				}
				else
				{
					ButtonOKVisibility = Visibility.Visible;
					if (Lang == App.Language.Japanese)
					{
						// 日本語
						ButtonTitle_Cancel = "キャンセル";
					}
					else
					{
						// Other : English
						ButtonTitle_Cancel = "Cancel";
					}
				}

				// Blocks until ButtonClickMsg or the user closes the window.
				MsgWnd.ShowDialog();
			}
			catch (Exception ex)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
			}
		}
	}
}
