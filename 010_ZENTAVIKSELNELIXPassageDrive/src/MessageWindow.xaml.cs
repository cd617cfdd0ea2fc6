/*
 * Shows a message dialog that binds to itself and reports the user's choice through the Result
 * field. Both constructors pass their arguments to Initialize, which sets the language, button
 * set, resize mode, border color, warning visibility and font. ButtonClick records OK or Cancel in
 * Result and starts the MsgWindowEnd storyboard instead of closing directly. From the click onward
 * the Processing flag keeps the command disabled. The button captions are recomputed from the
 * button set and language every time they are read.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// Interaction logic for MessageWindow.xaml
	/// </summary>
	public partial class MessageWindow
		: Window, INotifyPropertyChanged
	{
		public ICommand ButtonCommand { get; set; }

		public enum Language
		{
			Japanese,
			English,
			Chinese,
		}

		/// <summary>
		/// Static, so every MessageWindow shares it and it reflects the most recently initialized
		/// one. Initialize sets it only to Japanese or English.
		/// </summary>
		public static Language Lang { get; private set; }

		/// <summary>
		/// The caller reads this after the dialog ends. It is true after MESSAGE_OK, and false
		/// after MESSAGE_CANCEL or when no choice was made.
		/// </summary>
		public bool Result = false;

		private Brush _MessageBorderColor = new SolidColorBrush(Colors.Orange);
		public Brush MessageBorderColor
		{
			get { return _MessageBorderColor; }
			set { _MessageBorderColor = value; NotifyPropertyChanged("MessageBorderColor"); }
		}

		private string _WindowTitle = "";
		public string WindowTitle
		{
			get { return _WindowTitle; }
			set { _WindowTitle = value; NotifyPropertyChanged("WindowTitle"); }
		}

		private ResizeMode _Resize = ResizeMode.CanResizeWithGrip;
		public ResizeMode Resize
		{
			get { return _Resize; }
			set { _Resize = value; NotifyPropertyChanged("Resize"); }
		}

		private string _ButtonTitle_OK = "O K";
		public string ButtonTitle_OK
		{
			get
			{
				// Each read rebuilds the caption from _buttonState and Lang, so a value given to
				// the setter is replaced on the next read. For example, YesNo in English gives
				// "Yes".
				switch (_buttonState)
				{
					case MessageBoxButton.OK:
					case MessageBoxButton.OKCancel:
						if (Lang == Language.Japanese)
						{
							_ButtonTitle_OK = "O K";
						}
						else
						{
							_ButtonTitle_OK = "OK";
						}
						break;
					case MessageBoxButton.YesNo:
					case MessageBoxButton.YesNoCancel:
						if (Lang == Language.Japanese)
						{
							_ButtonTitle_OK = "はい";
						}
						else
						{
							_ButtonTitle_OK = "Yes";
						}
						break;
				}
				return _ButtonTitle_OK;
			}
			set { _ButtonTitle_OK = value; NotifyPropertyChanged("ButtonTitle_OK"); }
		}

		private string _ButtonTitle_Cancel = "キャンセル";
		public string ButtonTitle_Cancel
		{
			get
			{
				// As with the OK caption, each read overwrites the setter's value: Japanese gets
				// its own text and any other language gets "Cancel".
				if (Lang == Language.Japanese)
				{
					_ButtonTitle_Cancel = "キャンセル";
				}
				else
				{
					_ButtonTitle_Cancel = "Cancel";
				}
				return _ButtonTitle_Cancel;
			}
			set { _ButtonTitle_Cancel = value; NotifyPropertyChanged("ButtonTitle_Cancel"); }
		}

		private Visibility _Button_Cancel_Visibility;
		public Visibility Button_Cancel_Visibility
		{
			get { return _Button_Cancel_Visibility; }
			set { _Button_Cancel_Visibility = value; NotifyPropertyChanged("Button_Cancel_Visibility"); }
		}

		private string _MessageText = "";
		public string MessageText
		{
			get { return _MessageText; }
			set { _MessageText = value; NotifyPropertyChanged("MessageText"); }
		}

		private Visibility _WarningVisibility = Visibility.Collapsed;
		public Visibility WarningVisibility
		{
			get { return _WarningVisibility; }
			set { _WarningVisibility = value; NotifyPropertyChanged("WarningVisibility"); }
		}

		private string _MessageFont = "";
		public string MessageFont
		{
			get { return _MessageFont; }
			set { _MessageFont = value; NotifyPropertyChanged("MessageFont"); }
		}

		/// <summary>
		/// The button set chosen at construction. It drives Cancel visibility and both captions.
		/// </summary>
		MessageBoxButton _buttonState;

		public MessageWindow(string title,
							 string message,
							 MessageBoxButton btn,
							 bool IsResize,
							 bool IsWarning,
							 Color _bordercolor,
							 string messageFont = "")
		{
			this.InitializeComponent();
			Initialize(title, message, btn, IsResize, IsWarning, _bordercolor, messageFont);
		}

		public MessageWindow(string title,
							 string message,
							 bool IsOneButton,
							 bool IsResize,
							 bool IsWarning,
							 Color _bordercolor,
							 string messageFont = "")
		{
			this.InitializeComponent();
			// IsOneButton true gives an OK-only dialog; false gives OK and Cancel.
			Initialize(title, message, IsOneButton ? MessageBoxButton.OK : MessageBoxButton.OKCancel, IsResize, IsWarning, _bordercolor, messageFont);
		}

		public void Initialize(string title,
							   string message,
							   MessageBoxButton btn,
							   bool IsResize,
							   bool IsWarning,
							   Color _bordercolor,
							   string messageFont = "")
		{
			// Any exception is swallowed, and the window keeps whatever was set before the
			// failure.
			try
			{
				this.DataContext = this;
				this._buttonState = btn;

				// Only UI culture LCID 1041 (Japanese) selects Japanese captions; every other
				// culture gets English.
				if (CultureInfo.CurrentUICulture.LCID == 1041)
				{
					Lang = Language.Japanese;
				}
				else
				{
					Lang = Language.English;
				}

				WindowTitle = title;
				MessageText = message;

				switch (_buttonState)
				{
					case MessageBoxButton.OK:
						// With OK alone the Cancel button is collapsed; the three other button
						// sets show it.
						Button_Cancel_Visibility = Visibility.Collapsed;
						break;
					case MessageBoxButton.OKCancel:
					case MessageBoxButton.YesNoCancel:
					case MessageBoxButton.YesNo:
						Button_Cancel_Visibility = Visibility.Visible;
						break;
				}

				Resize = IsResize ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;

				MessageBorderColor = new SolidColorBrush(_bordercolor);

				if (IsWarning)
				{
					WarningVisibility = Visibility.Visible;
				}
				else
				{
					WarningVisibility = Visibility.Collapsed;
				}

				MessageFont = messageFont;
				// Passing CanProcessing makes the buttons disable while Processing is true.
				ButtonCommand = new DelegateCommand<string>(ButtonClick, this.CanProcessing);
			}
			catch (Exception)
			{
			}
		}

		private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// Dragging from the maximized state first restores the window to Normal at the
				// top-left corner. Its size comes from MaxWidth and MaxHeight, or from the work
				// area when those are unbounded.
				if (WindowState == WindowState.Maximized)
				{
					Left = 0;
					Top = 0;
					if (this.MaxWidth == double.PositiveInfinity)
					{
						this.Width = SystemParameters.WorkArea.Width;
					}
					else
					{
						this.Width = this.MaxWidth;
					}
					if (this.MaxHeight == double.PositiveInfinity)
					{
						this.Height = SystemParameters.WorkArea.Height;
					}
					else
					{
						this.Height = this.MaxHeight;
					}
					WindowState = WindowState.Normal;
				}
				// DragMove throws unless the left button is down; the catch below absorbs that.
				DragMove();
			}
			catch (Exception)
			{
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void NotifyPropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged.Invoke(this, new PropertyChangedEventArgs(name));
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}

		/// <summary>
		/// Closes the window; any error during closing is ignored.
		/// </summary>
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

		bool _Processing = false;
		/// <summary>
		/// Setting this queues a dispatcher call that makes WPF re-query CanExecute, so bound
		/// buttons enable or disable. That call then blocks the UI thread for 50 ms.
		/// </summary>
		private bool Processing
		{
			get { return _Processing; }
			set
			{
				_Processing = value;
				this.Dispatcher.BeginInvoke((Action)(() =>
				{
					CommandManager.InvalidateRequerySuggested();
					System.Threading.Tasks.Task.Delay(50).Wait();
				}));
			}
		}
		private bool CanProcessing()
		{
			return !this.Processing;
		}
		public async void ButtonClick(string _param)
		{
			// Set first so that CanProcessing reports false and the buttons disable once WPF
			// re-queries.
			this.Processing = true;

			await this.Dispatcher.BeginInvoke((Action)(() =>
			{
				try
				{
					// Parameters compare case-insensitively, and both choices start the
					// MsgWindowEnd storyboard rather than closing here. If the resource is
					// missing, FindResource throws and the catch swallows it.
					if (String.Compare(_param, "MESSAGE_OK", true) == 0)
					{
						Result = true;
						Storyboard CD_Storyboard = this.FindResource("MsgWindowEnd") as Storyboard;
						this.BeginStoryboard(CD_Storyboard);
					}
					else if(String.Compare(_param, "MESSAGE_CANCEL", true) == 0)
					{
						Result = false;
						Storyboard CD_Storyboard = this.FindResource("MsgWindowEnd") as Storyboard;
						this.BeginStoryboard(CD_Storyboard);
					}
				}
				catch (Exception)
				{
				}

				// Only unrecognized parameters clear Processing. After OK or Cancel the command
				// stays disabled while the window ends.
				if ((String.Compare(_param, "MESSAGE_OK", true) != 0) && (String.Compare(_param, "MESSAGE_CANCEL", true) != 0))
				{
					this.Processing = false;
				}

				return;

			}));

		}


	}
}
