/*
 * Shows an admin-mode password prompt that binds to itself and, when the Disable command arrives,
 * checks the entered text against a stored hash. ButtonClick hashes DisableControlPassword with
 * GeneratePasswordHash on a worker thread and compares the result to
 * Env.DisableControlPasswordHash. On a match it runs the caller's Disable callback and closes the
 * window; on a mismatch the window stays open. In both cases a MessageWindow reports the outcome
 * in the language that StrLang picks. Any other command parameter closes the window without a
 * check.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using ZENTAVIK.SELNELIX.PassageDrive;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// DisableControlPasswordInputWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class DisableControlPasswordInputWindow
		: Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Bound to the buttons and built in the constructor with ButtonClick as its handler; the
		/// command parameter string selects the action.
		/// </summary>
		public ICommand ButtonCommand { get; set; }
		/// <summary>
		/// The caller sets this before showing the window. It runs only after a matching password,
		/// on a thread-pool thread, and is skipped when null.
		/// </summary>
		public Action Disable { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The compiler fills in the calling property's name, so setters need not pass it. It
		/// notifies even when the value is unchanged.
		/// </summary>
		void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			field = value;
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected virtual void NotifyPropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged.Invoke(this, new PropertyChangedEventArgs(name));
			}
		}

		private string _LA_TitlePassageDrive = "";
		public string LA_TitlePassageDrive
		{
			get { return this._LA_TitlePassageDrive; }
			set { this.SetProperty(ref this._LA_TitlePassageDrive, value); }
		}

		// 管理モードパスワードの入力
		private string _Password = "";
		/// <summary>
		/// Holds the prompt text that the constructor sets. The text that gets hashed and checked
		/// is DisableControlPassword.
		/// </summary>
		public string Password
		{
			get { return this._Password; }
			set { this.SetProperty(ref this._Password, value); }
		}
		private string _DisableControlPassword = "";
		public string DisableControlPassword
		{
			get { return _DisableControlPassword; }
			set { _DisableControlPassword = value; NotifyPropertyChanged("DisableControlPassword"); }
		}

		// 一次的なパスワードの解除ボタン
		private string _ButtonDisable = "OK";
		public string ButtonDisable
		{
			get { return this._ButtonDisable; }
			set { this.SetProperty(ref this._ButtonDisable, value); }
		}

		// キャンセルボタン
		private string _ButtonCancel = "キャンセル";
		public string ButtonCancel
		{
			get { return this._ButtonCancel; }
			set { this.SetProperty(ref this._ButtonCancel, value); }
		}

		/// <summary>
		/// Returns the Japanese text unless Env.Language is English or Chinese_Simplified, so any
		/// other language value falls back to Japanese.
		/// </summary>
		private static string StrLang(string japanese, string english, string chinese)
		{
			string str = japanese;
			if (Env.Language == ZENTAVIK.SELNELIX.PassageDrive.Language.English)
			{
				str = english;
			}
			else if (Env.Language == ZENTAVIK.SELNELIX.PassageDrive.Language.Chinese_Simplified)
			{
				str = chinese;
			}
			return str;
		}

		public DisableControlPasswordInputWindow()
		{
			this.InitializeComponent();
			this.DataContext = this;

			// Passage Drive管理者画面
			this.LA_TitlePassageDrive = ZENTAVIK.SELNELIX.PassageDrive.Env.ProductFullName ?? "";
			this.Password = StrLang("管理モードのパスワードを入力してください。", "Please enter Admin-Mode password.", "请输入管理员模式密码。");
			this.ButtonDisable = StrLang("OK", "OK", "OK");
			this.ButtonCancel = StrLang("キャンセル", "Cancel", "取消");

			// ボタンにバインドするコマンド
			this.ButtonCommand = new DelegateCommand<string>(this.ButtonClick);
		}

		/// <summary>
		/// コマンドがクリックされた時の動作
		/// </summary>
		/// <param name="_param"></param>
		public async void ButtonClick(string _param)
		{
			string message;
			Color color;
			bool closedlg;
			string PlateFont;

			try
			{
				// 閉じる判定
				closedlg = false;
				PlateFont = "";
				message = "";
				color = Colors.Red;

				// 一時的に解除
				if (string.Compare(_param, "Disable", true) == 0)
				{
					// The hash check, the Disable callback and the settings reads run off the UI
					// thread. An exception thrown here surfaces at the await and is logged by the
					// catch below, and the window stays open.
					await Task.Run(() =>
					{
						// パスワードのチェック

						if (GeneratePasswordHash(this.DisableControlPassword).Equals(ZENTAVIK.SELNELIX.PassageDrive.Env.DisableControlPasswordHash))
						{
							message = StrLang("一時無効化が完了しました。\n次回サインイン時は、Passage Driveの制限を適用しません。", "One-time invalidation is complete.\nThe next time sign in, the Passage Drive restrictions will not apply.", "临时无效已设置成功。\n再次登录时，Passage Drive将恢复原始状态。");
							color = Colors.Blue; // 伝達完了の色

							// 一時的な解除処理
							this.Disable?.Invoke();

							closedlg = true; // 終了

						}
						else
						{
							message = StrLang("パスワードは不正です。", "Input password is incorrect.", "密码错误。");
							color = Colors.Red; // エラーの色
						}

						// The message uses Settings.PlateFont only when settings loaded
						// successfully and the font is non-empty; otherwise PlateFont stays empty.
						if (ZENTAVIK.SELNELIX.PassageDrive.Settings.InitStatus == ZENTAVIK.SELNELIX.PassageDrive.PsgdErr.Success &&
							!string.IsNullOrEmpty(ZENTAVIK.SELNELIX.PassageDrive.Settings.PlateFont))
						{
							PlateFont = ZENTAVIK.SELNELIX.PassageDrive.Settings.PlateFont;
						}

						// Windows must be created on the UI thread, so the message dialog is
						// queued to the dispatcher. It is not awaited.
						this.Dispatcher.BeginInvoke((Action)(() =>
						{
							var dlg = new MessageWindow(ZENTAVIK.SELNELIX.PassageDrive.Env.ProductFullName, message, true, true, true, color, PlateFont);
							dlg.ShowDialog();
						}));
					});
				}
				// キャンセル
				else
				{
					closedlg = true;
				}

				// The await resumed in the UI context, so Close runs on the UI thread.
				if (closedlg)
				{
					this.Close();
				}
			}
			catch (Exception e)
			{
				Log.WriteException(e.HResult, e, "ButtonClick");
			}
		}

		// パスワードハッシュ値の取得
		public static string GeneratePasswordHash(string password)
		{
			// Returns the SHA-256 of the UTF-8 bytes as lowercase hex. The 32 hash bytes give 64
			// characters, and a byte 0x0A is written as "0a". A null password makes GetBytes
			// throw.
			using (var sha256 = SHA256.Create())
			{
				byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));

				// 16進数に変換
				var sb = new StringBuilder();
				for (int i = 0; i < bytes.Length; i++)
				{
					sb.Append(bytes[i].ToString("x2"));
				}

				return sb.ToString();
			}
		}

		// ドラッグで移動
		private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// DragMove works only while the left button is held, which this mouse-down handler
			// provides.
			this.DragMove();
		}
	}

}
