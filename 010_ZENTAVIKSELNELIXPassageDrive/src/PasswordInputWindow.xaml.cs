/*
 * Shows a localized password prompt that binds to itself. The caller reads the outcome through
 * DialogResult and the entered text as a SHA-256 hash. ButtonClick treats the OK parameter as
 * acceptance and anything else as cancel, then closes the window. GetPasswordHash turns the
 * Password property into lowercase hex. A nested DelegateCommand adapts delegates to ICommand and
 * ties its CanExecuteChanged to WPF's command requery.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// PasswordInputWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class PasswordInputWindow
		: Window, INotifyPropertyChanged
	{
		public ICommand ButtonCommand { get; set; }
		public Action Disable { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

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

		// メッセージ
		private string _Description = "";
		public string Description
		{
			get { return this._Description; }
			set { this.SetProperty(ref this._Description, value); }
		}

		private string _Password = "";
		/// <summary>
		/// The entered password, which GetPasswordHash() hashes. Unlike the SetProperty-based
		/// properties, it notifies with an explicit name.
		/// </summary>
		public string Password
		{
			get { return _Password; }
			set { _Password = value; NotifyPropertyChanged("Password"); }
		}

		// OKボタン
		private string _ButtonLabelOK = "OK";
		public string ButtonLabelOK
		{
			get { return this._ButtonLabelOK; }
			set { this.SetProperty(ref this._ButtonLabelOK, value); }
		}

		// キャンセルボタン
		private string _ButtonLableCancel = "キャンセル";
		public string ButtonLableCancel
		{
			get { return this._ButtonLableCancel; }
			set { this.SetProperty(ref this._ButtonLableCancel, value); }
		}

		/// <summary>
		/// Returns the Japanese text unless Env.Language is English or Chinese_Simplified.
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

		public PasswordInputWindow()
		{
			this.InitializeComponent();
			this.DataContext = this;

			// Passage Drive管理者画面
			this.LA_TitlePassageDrive = ZENTAVIK.SELNELIX.PassageDrive.Env.ProductFullName ?? "";
			this.Description = StrLang("パスワードを入力してください。", "Please enter password.", "请输入密码。");
			this.ButtonLabelOK = StrLang("OK", "OK", "OK");
			this.ButtonLableCancel = StrLang("キャンセル", "Cancel", "取消");

			// ボタンにバインドするコマンド
			this.ButtonCommand = new DelegateCommand<string>(this.ButtonClick);
		}

		/// <summary>
		/// コマンドがクリックされた時の動作
		/// </summary>
		/// <param name="_param"></param>
		public async void ButtonClick(string _param)
		{
			// The work is posted to the dispatcher and awaited, so DialogResult and Close run on
			// the UI thread.
			await this.Dispatcher.BeginInvoke((Action)(() =>
			{
				try
				{
					bool closedlg = false;

					// OK
					if (string.Compare(_param, "OK", true) == 0)
					{
						closedlg = true;
						this.DialogResult = true;
					}
					// キャンセル
					else
					{
						this.DialogResult = false;
						closedlg = true;
					}

					if (closedlg)
					{
						this.Close();
					}
				}
				catch (Exception e)
				{
					Log.WriteException(e.HResult, e, "ButtonClick");
				}

				return;

			}));

		}

		// パスワードハッシュ値の取得
		public string GetPasswordHash()
		{
			// Hashes the current Password in the format the static overload produces.
			return GetPasswordHash(this.Password);
		}

		public static string GetPasswordHash(string password)
		{
			// SHA-256 over UTF-8, written as 64 lowercase hex characters; for example, a byte 0xFF
			// becomes "ff". A null password makes GetBytes throw.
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
			this.DragMove();
		}

		/// <summary>
		/// Wraps an Action&lt;T&gt; and a parameterless predicate as an ICommand. CanExecute
		/// ignores its parameter.
		/// </summary>
		public class DelegateCommand<T> : ICommand
		{
			private readonly Action<T> _execute;
			private readonly Func<bool> _canExecute;

			/// <summary>
			/// Without a predicate the command is always executable.
			/// </summary>
			public DelegateCommand(Action<T> execute) : this(execute, () => { return true; })
			{
			}

			public DelegateCommand(Action<T> execute, Func<bool> canExecute)
			{
				this._execute = execute;
				this._canExecute = canExecute;
			}

			public void Execute(object parameter)
			{
				// The cast throws InvalidCastException when the parameter is not a T; null passes
				// when T is a reference type.
				this._execute((T)parameter);
			}

			public bool CanExecute(object parameter)
			{
				return this._canExecute();
			}

			/// <summary>
			/// Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on its
			/// own triggers or after InvalidateRequerySuggested, so the command never raises the
			/// event itself.
			/// </summary>
			public event EventHandler CanExecuteChanged
			{
				add { System.Windows.Input.CommandManager.RequerySuggested += value; }
				remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
			}
		}

	}
}
