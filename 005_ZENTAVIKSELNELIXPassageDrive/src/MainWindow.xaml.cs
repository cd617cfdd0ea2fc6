/*
 * Runs a WPF window that either activates or deactivates a license, depending on Env.ActivateMode.
 * The constructor picks the page and, with DataContext = this, exposes these properties as the
 * binding source for captions and enable flags. Clicks arrive through ButtonCommand as string
 * parameters handled in ButtonClick. The "ACTIVE" case starts a BackgroundWorker whose
 * ExecuteActivation connects activateCtrl and then calls Activation or Deactivation. Each of those
 * builds a PsgdErr code step by step, queues a result MessageWindow onto the UI thread and, on
 * success, offers a forced restart; deactivation first compares a SHA-256 hex hash of
 * ConfirmPassword with the hash read from the registry at startup.
 */
using System.Windows;
using System.Windows.Input;
using System;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using System.Reflection;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.ServiceProcess;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Source of localized text by key. The caption getters below call it on every read, so
		/// each read returns the current resource string.
		/// </summary>
		private ResourcesControl res = new ResourcesControl();
        /// <summary>
        /// GetCurrentLanguage defaults to English, and the enum name (for example "Japanese") is
        /// the language string passed to activateCtrl.Activation.
        /// </summary>
        public enum Language
        {
            Japanese, English, Chinese
        }

        private string _WindowTitleLong = "";

		private string _WindowTitleShort = "";

		/// <summary>
		/// These initial Japanese captions are only placeholders. Each caption getter overwrites
		/// its backing field with the res text before returning it, so these values are never
		/// returned.
		/// </summary>
		private string _ButtonTitle_Exit = "キャンセル";

		private string _ButtonTitle_Activate = "アクティベート";

		private string _ActivateFileTitle = "アクティベートファイルパス";

		private string _ActivateFile = "";

		private string _DeactivatePasswordTitle = "ディアクティベートパスワード";

		private string _ConfirmPassword = "";

		private string _ButtonTitle_Load = "参照";

		/// <summary>
		/// Backs Button_Activate_Enabled and starts false, so the action button needs a file, a
		/// password or the no-password deactivate case before it is enabled.
		/// </summary>
		private bool _Button_Active_Enabled = false;

        private bool _Button_Exit_Enabled = true;

        private Visibility _Password_Visibility = Visibility.Collapsed;

		/// <summary>
		/// Non-null while a worker run is in flight. ButtonClick only creates a worker when this is
		/// null, and StopActivationWorkder clears it at the end of ExecuteActivation.
		/// </summary>
		private BackgroundWorker activationWorkder = null;

		/// <summary>
		/// Set true while ButtonClick handles a click; CanProcessing returns its negation.
		/// </summary>
		private bool _Processing = false;


        public System.Windows.Input.ICommand ButtonCommand { get; set; }

		public string WindowTitleLong
		{
			get
			{
				return this._WindowTitleLong;
			}
			set
			{
				this._WindowTitleLong = value;
				this.NotifyPropertyChanged("WindowTitleLong");
			}
		}

		/// <summary>
		/// Unlike the other setters, this one raises no PropertyChanged. The constructor sets it
		/// once, and it serves as the title of every MessageWindow.
		/// </summary>
		public string WindowTitleShort
		{
			get
			{
				return this._WindowTitleShort;
			}
			set
			{
				this._WindowTitleShort = value;
			}
		}

		public string ButtonTitle_Exit
		{
			get
			{
				this._ButtonTitle_Exit = res.GetResourcesText("STR_CANCELBTN");
				return this._ButtonTitle_Exit;
			}
			set
			{
				this._ButtonTitle_Exit = value;
				this.NotifyPropertyChanged("ButtonTitle_Exit");
			}
		}

		public string ButtonTitle_Activate
		{
			get
			{
                // The caption follows the mode on each read: ACTIVATE mode gives the activate
                // text, and any other mode gives the deactivate text.
                if (Env.ActivateMode == ActivateMode.ACTIVATE)
                {
                    this._ButtonTitle_Activate = res.GetResourcesText("STR_ACTIVATEBTN");
                }
                else
                {
                    this._ButtonTitle_Activate = res.GetResourcesText("STR_DEACTIVATEBTN");
                }

				return this._ButtonTitle_Activate;
			}
			set
			{
				this._ButtonTitle_Activate = value;
				this.NotifyPropertyChanged("ButtonTitle_Activate");
			}
		}

		public string ActivateFileTitle
		{
			get
			{
				this._ActivateFileTitle = res.GetResourcesText("STR_FILEPATH");
				return this._ActivateFileTitle;
			}
			set
			{
				this._ActivateFileTitle = value;
				this.NotifyPropertyChanged("ActivateFileTitle");
			}
		}

        public string ActivateFile
		{
			get
			{
				return this._ActivateFile;
			}
			set
			{
				this._ActivateFile = value;
                // A non-empty path enables the button. A null or empty path leaves the flag
                // unchanged.
                if (!string.IsNullOrEmpty(value))
                {
                    this.Button_Activate_Enabled = true;
                }
 				this.NotifyPropertyChanged("ActivateFile");
			}
		}

        public string DeactivatePasswordTitle
		{
			get
			{
				this._DeactivatePasswordTitle = res.GetResourcesText("STR_PASSWORD");
				return this._DeactivatePasswordTitle;
			}
			set
			{
				this._DeactivatePasswordTitle = value;
				this.NotifyPropertyChanged("DeactivatePasswordTitle");
			}
		}

		public string ConfirmPassword
		{
			get
			{
				return this._ConfirmPassword;
			}
			set
			{
				this._ConfirmPassword = value;
				// The button state follows the password box, so clearing the text disables the
				// action again.
				if (!string.IsNullOrEmpty(value))
				{
					this.Button_Activate_Enabled = true;
				}
				else
				{
					this.Button_Activate_Enabled = false;
				}
				this.NotifyPropertyChanged("ConfirmPassword");
			}
		}

		public string ButtonTitle_Load
		{
			get
			{
				this._ButtonTitle_Load = res.GetResourcesText("STR_BROWSE");
				return this._ButtonTitle_Load;
			}
			set
			{
				this._ButtonTitle_Load = value;
				this.NotifyPropertyChanged("ButtonTitle_Load");
			}
		}

        public bool Button_Activate_Enabled
        {
            get
            {
                return this._Button_Active_Enabled;
            }
            set
            {
                this._Button_Active_Enabled = value;
                this.NotifyPropertyChanged("Button_Activate_Enabled");
            }
        }

        public bool Button_Exit_Enabled
        {
            get
            {
                return _Button_Exit_Enabled;
            }
            set
            {
                _Button_Exit_Enabled = value;
                NotifyPropertyChanged("Button_Exit_Enabled");
            }
        }

        public Visibility Password_Visibility
		{
            get
            {
                return _Password_Visibility;
            }
            set
            {
                _Password_Visibility = value;
                NotifyPropertyChanged("Password_Visibility");
            }
        }

        /// <summary>
        /// The message properties have no backing field and read res on every access. Activation
        /// and Deactivation use them as dialog bodies.
        /// </summary>
        public string MSG_ERROR_InputPassword
        {
            get
            {
                return res.GetResourcesText("STR_ERROR_PASSWORD");
            }
        }

        public string MSG_ERROR_LoadActivateFile
        {
            get
            {
                return res.GetResourcesText("STR_ERROR_ACTIVATEFILE");
            }
        }


        public string MSG_ERROR_InvalidLicense
        {
            get
            {
                return res.GetResourcesText("STR_ERROR_INVALIDLICENSE");
            }
        }

        public string MSG_ERROR_LicenseServer
        {
            get
            {
                return res.GetResourcesText("STR_ERROR_SERVER");
            }
        }

        public string MSG_ERROR_Network
        {
            get
            {
                return res.GetResourcesText("STR_ERROR_NETWORK");
            }
        }

        public string MSG_ERROR_Service
        {
            get
            {
                return res.GetResourcesText("STR_ERROR_SERVICE");
            }
        }

        public string MSG_ERROR_Activate
        {
            get
            {
                return res.GetResourcesText("STR_ERROR_ACTIVATE");
            }
        }

        public string MSG_ERROR_Deactivate
        {
            get
            {
                return res.GetResourcesText("STR_ERROR_DEACTIVATE");
            }
        }

        public string MSG_SUCCESS_Activate
        {
            get
            {
                return res.GetResourcesText("STR_SUCCESS_ACTIVATE");
            }
        }

        public string MSG_SUCCESS_Deactivate
        {
            get
            {
                return res.GetResourcesText("STR_SUCCESS_DEACTIVATE");
            }
        }

        /// <summary>
        /// Created lazily by the first ExecuteActivation and reused by later runs.
        /// </summary>
        private ActivateCtrl activateCtrl { get; set; } = null;

		/// <summary>
		/// Created lazily by the first Activation and reused for later license checks.
		/// </summary>
		private PsgdLic psgdLicLib { get; set; } = null;

        /// <summary>
        /// Set only in deactivate mode, by the constructor. It is empty when the registry key or
        /// value is missing or the read throws.
        /// </summary>
        private string deactivatePasHash { get; set; }

		/// <summary>
		/// These static names are filled from GetProductInfo in the constructor. Their private
		/// setters restrict writes to this class.
		/// </summary>
		public static string id { get; private set; } = null;

		public static string familyName { get; private set; } = null;

		public static string shortName { get; private set; } = null;

		public static string fullName { get; private set; } = null;

		public static string toolName { get; private set; } = null;

		public MainWindow()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "MainWindow");
			this.InitializeComponent();
			try
			{
				DataContext = this;
				(familyName, shortName, toolName) = MainWindow.GetProductInfo();
                this.WindowTitleLong = toolName;
                this.WindowTitleShort = MainWindow.shortName + " Activate Tool";
                // CanProcessing is passed as the second argument, tying the command's availability
                // to the Processing flag.
                this.ButtonCommand = new DelegateCommand<string>(this.ButtonClick, this.CanProcessing);

                // ACTIVATE shows the activation page. Every other mode takes the deactivation
                // branch and loads the stored password hash.
                if (Env.ActivateMode == ActivateMode.ACTIVATE)
                {
                    ActivatePage page = new ActivatePage(this);
                    Frame.Navigate(page);
                }
                else
                {
                    DeactivatePage page = new DeactivatePage(this);
                    Frame.Navigate(page);
                    deactivatePasHash = GetDeactivePassword();
                    // With a stored hash, the password field is shown and the button waits for
                    // ConfirmPassword to become non-empty. Without one, no password is asked for
                    // and the button is enabled at once.
                    if (!string.IsNullOrEmpty(deactivatePasHash))
                    {
                        Button_Activate_Enabled = false;
                        Password_Visibility = Visibility.Visible;
                    }
                    else
                    {
                        Password_Visibility = Visibility.Collapsed;
                        Button_Activate_Enabled = true;
                    }
                }
			}
			catch (Exception ex)
			{
				// Setup failures are only logged, so the window still opens with whatever state
				// was reached.
				Log.WriteException(ex.HResult, ex);
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "MainWindow");
		}

        /// <summary>
        /// Shows an open-file dialog limited to *.DAT. On OK it stores the chosen path through
        /// ActivateFile. Cancel or closing the dialog changes nothing.
        /// </summary>
        private void LoadActiveFile()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
            try
            {
                OpenFileDialog dlg = new OpenFileDialog()
                {
                    Title = "Browse Active Files",
                    CheckFileExists = true,
                    CheckPathExists = true,
                    FilterIndex = 2,
                    RestoreDirectory = true,
                    ReadOnlyChecked = true,
                    ShowReadOnly = true,
                    Filter = "Active File (*.DAT)|*.DAT"
                };
                // This local res shadows the resources field inside this method.
                bool? res = dlg.ShowDialog();
                if (res == true)
                {
                    ActivateFile = dlg.FileName;
                    Button_Activate_Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0);
        }

        /// <summary>
        /// Reads DeactivateInfo from an HKLM key opened read-only. It returns an empty string when
        /// the key or value is absent, and also on any exception.
        /// </summary>
        private string GetDeactivePassword()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			string passwordHash = string.Empty;
			try
			{
				using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZENTAVIK\\Flex Work Place\\PassageDrive", false))
				{
					if (regKey != null)
					{
						passwordHash = regKey.GetValue("DeactivateInfo", string.Empty)?.ToString();
						// Only a mask is logged, never the hash itself.
						Log.Write(LogLevels.Debug, LogTypes.Nomal, 0, string.IsNullOrEmpty(passwordHash) ? "" : "********");
                    }
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0);
            return passwordHash;
		}

		/// <summary>
		/// Runs on the BackgroundWorker thread. Connect is called before either path. A mode that
		/// is neither ACTIVATE nor DEACTIVATE performs no request but still clears the worker.
		/// </summary>
		private void ExecuteActivation(object sender, DoWorkEventArgs e)
		{
			Log.Write(LogLevels.Info, LogTypes.Enter, 0, "Start ExecuteActivation");
			try
			{
				if (activateCtrl == null)
				{
					activateCtrl = new ActivateCtrl();
				}
				activateCtrl.Connect();
				if (Env.ActivateMode == ActivateMode.ACTIVATE)
				{
					this.Activation();
				}
				else if (Env.ActivateMode == ActivateMode.DEACTIVATE)
				{
					this.Deactivation();
				}
				// Clearing the worker lets the next ACTIVE click create a fresh one.
				this.StopActivationWorkder();
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}
			Log.Write(LogLevels.Info, LogTypes.Exit, 0, "End ExecuteActivation");
		}

		/// <summary>
		/// errno moves through a chain of checks. A missing file or a null decrypt result gives
		/// ACT_FILEREAD_FAIL. Otherwise the CorpID license check decides: success sends the
		/// request, no network gives ACT_NONETWORK, and any other status gives ACT_INVALID_LICENSE.
		/// Each outcome then maps to one dialog.
		/// </summary>
		private void Activation()
		{
			Log.Write(LogLevels.Info, LogTypes.Enter, 0, "Start Activation");
			PsgdErr errno = PsgdErr.Success;
			try
			{
				if (!File.Exists(ActivateFile))
				{
					errno = PsgdErr.ACT_FILEREAD_FAIL;
				}
				if(errno == PsgdErr.Success)
				{
					ActivateControl activateControl = new ActivateControl(ActivateFile);
					activateControl.ActivateInfo = activateControl.DecryptActivateFile();
                    if (activateControl.ActivateInfo != null)
                    {
                        if (psgdLicLib == null)
                        {
                            psgdLicLib = new PsgdLic();
                        }
                        // The raw ActivateAuth result is cast to ActivateContract so it can be
                        // matched against the success and no-network values.
                        ActivateContract NetworkStatus = (ActivateContract)psgdLicLib.ActivateAuth(activateControl.ActivateInfo.CorpID);
                        if (NetworkStatus == ActivateContract.ACT_SUCCESS)
                        {
                            errno = this.SendRequestActive();
                        }
                        else if (NetworkStatus == ActivateContract.ACT_NONETWORK)
                        {
                            errno = PsgdErr.ACT_NONETWORK;
                        }
                        else
                        {
                            errno = PsgdErr.ACT_INVALID_LICENSE;
                        }
                    }
                    else
                    {
                        errno = PsgdErr.ACT_FILEREAD_FAIL;
                    }
                }
				if (errno == PsgdErr.Success)
				{
					Log.Write(LogLevels.Debug, LogTypes.Nomal, 0, "Activate Success");
					// This runs on the worker thread, so the dialog is queued onto the UI thread.
					// The worker does not wait for the user's answer.
					this.Dispatcher.BeginInvoke(new Action(delegate
					{
						MessageWindow window = new MessageWindow(this.WindowTitleShort, this.MSG_SUCCESS_Activate, true, false, false, Colors.Blue)
						{
							Owner = this
						};
						window.ShowDialog();
						// The restart runs only when the user confirms in the success dialog.
						if (window.Result)
						{
							this.RestartPC();
						}
					}), new object[0]);


                }
				else if(errno == PsgdErr.ACT_FILEREAD_FAIL)
				{
					Log.Write(LogLevels.Debug, LogTypes.Nomal, 0, "Load Activate file Failed");
					this.Dispatcher.BeginInvoke(new Action(delegate
					{
						MessageWindow window = new MessageWindow(this.WindowTitleShort, this.MSG_ERROR_LoadActivateFile, true, false, false, Colors.Red)
						{
							Owner = this
						};
						window.ShowDialog();
					}), new object[0]);
				}
                else if (errno == PsgdErr.ACT_NONETWORK)
                {
                    Log.Write(LogLevels.Debug, LogTypes.Nomal, 0, "Network Not Available");
                    this.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        MessageWindow window = new MessageWindow(this.WindowTitleShort, this.MSG_ERROR_Network, true, false, false, Colors.Red)
                        {
                            Owner = this
                        };
                        window.ShowDialog();
                    }), new object[0]);
                }
                else if (errno == PsgdErr.ACT_NOT_START_SERVICE)
				{
					Log.Write(LogLevels.Debug, LogTypes.Nomal, 0, "PassageDrive Service doesn't start");
					this.Dispatcher.BeginInvoke(new Action(delegate
					{
						MessageWindow window = new MessageWindow(this.WindowTitleShort, this.MSG_ERROR_Service, true, false, false, Colors.Red)
						{
							Owner = this
						};
						window.ShowDialog();
					}), new object[0]);

                }
				else
				{
                    Log.Write(LogLevels.Debug, LogTypes.Nomal, 0, "Activate Failed");
                    this.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        MessageWindow window = new MessageWindow(this.WindowTitleShort, this.MSG_ERROR_InvalidLicense, true, false, false, Colors.Red)
                        {
                            Owner = this
                        };
                        window.ShowDialog();
                    }), new object[0]);
                }
				// Success leaves the button disabled. Any failure re-enables it so the user can
				// retry.
				if (errno == PsgdErr.Success)
				{
                    Button_Activate_Enabled = false;
                }
				else
				{
                    Button_Activate_Enabled = true;
				}
            }
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)errno);
		}

		/// <summary>
		/// Requires the Windows service to be Running before calling activateCtrl.Activation with
		/// the file path and the language name. A nonzero return, or any exception, gives ACT_FAIL.
		/// ServiceController.Status throws when the service is not installed, so that case also
		/// ends here as ACT_FAIL.
		/// </summary>
		private PsgdErr SendRequestActive()
		{
			PsgdErr errnoResult = PsgdErr.Success;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			try
			{
                ServiceController sc = new ServiceController("PsgdSvc");
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    errnoResult = PsgdErr.ACT_NOT_START_SERVICE;
                }
                else
                {
                    if (activateCtrl.Activation(ActivateFile, this.GetCurrentLanguage().ToString()) != 0)
                    {
                        errnoResult = PsgdErr.ACT_FAIL;
                    }
                }

			} catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
                errnoResult = PsgdErr.ACT_FAIL;
            }
			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)errnoResult);
			return errnoResult;
		}

		/// <summary>
		/// Runs the password check and then the service request. The first failure skips the
		/// request, and the resulting code selects one dialog, as in Activation.
		/// </summary>
		private void Deactivation()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			PsgdErr errno = PsgdErr.Success;
			try
			{
				errno = this.CheckDeactivePassword();
				if (errno == PsgdErr.Success)
				{
					errno = this.SendRequestDeactive();
				}
				if (errno == PsgdErr.Success)
				{
					Log.Write(LogLevels.Debug, LogTypes.Nomal, 0, "Deactivate Success");
					this.Dispatcher.BeginInvoke(new Action(delegate
					{
						MessageWindow window = new MessageWindow(this.WindowTitleShort, this.MSG_SUCCESS_Deactivate, true, false, false, Colors.Blue)
						{
							Owner = this
						};
						window.ShowDialog();
						if (window.Result)
						{
							this.RestartPC();
						}
					}), new object[0]);
				}
				else if (errno == PsgdErr.ACT_INVALID_PASSWORD)
				{
					Log.Write(LogLevels.Debug, LogTypes.Nomal, 0, "Deactivate Password Wrong");
					this.Dispatcher.BeginInvoke(new Action(delegate
					{
						MessageWindow window = new MessageWindow(this.WindowTitleShort, this.MSG_ERROR_InputPassword, true, false, false, Colors.Red)
						{
							Owner = this
						};
						window.ShowDialog();
					}), new object[0]);
				}
				else if (errno == PsgdErr.ACT_NOT_START_SERVICE)
				{
					Log.Write(LogLevels.Debug, LogTypes.Nomal, 0, "Passage Drive doesn't start");
					this.Dispatcher.BeginInvoke(new Action(delegate
					{
						MessageWindow window = new MessageWindow(this.WindowTitleShort, this.MSG_ERROR_Service, true, false, false, Colors.Red)
						{
							Owner = this
						};
						window.ShowDialog();
					}), new object[0]);
				}
				else
				{
                    Log.Write(LogLevels.Debug, LogTypes.Nomal, 0, "Deactivate Fail");
                    this.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        MessageWindow window = new MessageWindow(this.WindowTitleShort, this.MSG_ERROR_Deactivate, true, false, false, Colors.Red)
                        {
                            Owner = this
                        };
                        window.ShowDialog();
                    }), new object[0]);
                }
				// Success keeps the button disabled. A failure re-enables it for another attempt.
				if (errno == PsgdErr.Success)
				{
                    Button_Activate_Enabled = false;
                }
				else
				{
                    Button_Activate_Enabled = true;
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)errno);
		}

		/// <summary>
		/// When both the stored hash and the entered password are empty, it returns Success without
		/// hashing. Otherwise it hashes ConfirmPassword, treating null as empty, and compares the
		/// result with the stored value. For example, no stored hash plus typed text compares a
		/// 64-character hex hash with an empty string, which gives ACT_INVALID_PASSWORD.
		/// </summary>
		private PsgdErr CheckDeactivePassword()
		{
			PsgdErr errno = PsgdErr.Success;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			try
			{
				if (!string.IsNullOrEmpty(deactivatePasHash) || !string.IsNullOrEmpty(ConfirmPassword))
				{
					string confirmPasswordHash = GeneratePasswordHash(ConfirmPassword ?? string.Empty);
					// Any difference yields a nonzero result. GeneratePasswordHash emits lowercase
					// hex, so the stored value must be 64 lowercase hex characters to match.
					if (confirmPasswordHash.CompareTo(deactivatePasHash) != 0)
					{
						errno = PsgdErr.ACT_INVALID_PASSWORD;
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				// A failure while hashing or comparing counts as a wrong password rather than
				// passing the check.
				errno = PsgdErr.ACT_INVALID_PASSWORD;
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)errno);
			return errno;
		}

		/// <summary>
		/// Uses the same Running-service gate as SendRequestActive. A nonzero Deactivation result,
		/// or any exception, gives DEACT_FAIL.
		/// </summary>
		private PsgdErr SendRequestDeactive()
		{
			PsgdErr errnoResultSDR = PsgdErr.Success;
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			try
			{
                ServiceController sc = new ServiceController("PsgdSvc");
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    errnoResultSDR = PsgdErr.ACT_NOT_START_SERVICE;
                }
                else
                {
					if (activateCtrl.Deactivation() != 0)
					{
						errnoResultSDR = PsgdErr.DEACT_FAIL;
					}
                }
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
                errnoResultSDR = PsgdErr.DEACT_FAIL;
            }
			Log.Write(LogLevels.Debug, LogTypes.Exit, (int)errnoResultSDR);
			return errnoResultSDR;
		}

		/// <summary>
		/// Hashes the UTF-8 bytes with SHA-256 and writes each of the 32 bytes as two lowercase hex
		/// digits, giving 64 characters; the byte 0x0A becomes "0a". Encoding.GetBytes throws on
		/// null, so callers pass an empty string instead.
		/// </summary>
		public static string GeneratePasswordHash(string password)
		{
			using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
			{
				byte[] hashedBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
				System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
				for (int i = 0; i < hashedBytes.Length; i++)
				{
					stringBuilder.Append(hashedBytes[i].ToString("x2"));
				}
				return stringBuilder.ToString();
			}
		}

		/// <summary>
		/// Uppercases the assembly's product attribute and tests keyword sets in order, so a name
		/// matching the first set never reaches the second. When there is no attribute or no match,
		/// all three results stay null.
		/// </summary>
		public static (string, string, string) GetProductInfo()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			string familyName = null;
			string shortName = null;
			string toolName = null;
			try
			{
				var productMeta = Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute)) as AssemblyProductAttribute;
				if ((productMeta != null) && (productMeta.Product != null))
				{
					string productName = productMeta.Product.ToUpper();
					if ((productName.IndexOf("PASSAGE") >= 0) && (productName.IndexOf("DRIVE") >= 0))
					{
						familyName = "Flex Work Place";
                        shortName = "Passage Drive";
						toolName = (familyName + " " + shortName + " Activation Tool");
					}
                    else if ((productName.IndexOf("ZERO") >= 0) && (productName.IndexOf("DATA") >= 0) && (productName.IndexOf("DRIVE") >= 0))
                    {
                        familyName = "";
                        shortName = "Zero Data Drive";
                        toolName = (shortName + " Activation Tool");
                    }
                }
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				// An exception clears only toolName. familyName and shortName keep any values
				// already assigned.
				toolName = null;
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0, "familyName=" + (familyName ?? "") + ", shortName=" + (shortName ?? "") + ", toolName=" + (toolName ?? ""));
			return (familyName, shortName, toolName);
		}

		/// <summary>
		/// Starts a hidden cmd running a forced, immediate reboot. It is called only from the
		/// success dialogs after the user confirms.
		/// </summary>
		private void RestartPC()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			try
			{
				ProcessStartInfo processStartInfo = new ProcessStartInfo()
				{
					FileName = "cmd",
					WindowStyle = ProcessWindowStyle.Hidden,
					Arguments = "/C shutdown -f -r -t 0"
				};
				Process.Start(processStartInfo);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Copies nothing and checks for subscribers before raising. The event fires on the
		/// caller's thread, which is the worker thread when Activation or Deactivation changes
		/// Button_Activate_Enabled.
		/// </summary>
		protected virtual void NotifyPropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Only the first dropped path is used, with no extension check. The ActivateFile setter
		/// then enables the button when the path is non-empty.
		/// </summary>
		private void ActiveFile_Drop(object sender, DragEventArgs e)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			try
			{
				if (e.Data.GetDataPresent(DataFormats.FileDrop))
				{
					string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
					this.ActivateFile = paths[0];
                }
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0);
		}

		private void ActiveFile_PreviewDragOver(object sender, DragEventArgs e)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			try
			{
				// Every drag-over is marked handled without checking its effect or format, so it
				// stops here before the target control's own drag handling.
				e.Handled = true;
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0);
		}

		/// <summary>
		/// The setter stores the flag and then queues onto the UI thread a call to
		/// CommandManager.InvalidateRequerySuggested, so bound commands re-query CanExecute. The
		/// queued work then blocks that thread for 50 ms.
		/// </summary>
		private bool Processing
		{
			get
			{
				return this._Processing;
			}
			set
			{
				this._Processing = value;
				this.Dispatcher.BeginInvoke(new Action(delegate
				{
					CommandManager.InvalidateRequerySuggested();
					Task.Delay(50).Wait();
				}), new object[0]);
			}
		}

		private bool CanProcessing()
		{
			return !this.Processing;
		}

		/// <summary>
		/// async void command target. Processing is set before the work is queued, and the awaited
		/// dispatcher operation handles EXIT, LOAD or ACTIVE, matched case-insensitively. Any
		/// exception is swallowed, so Processing is reset to false in every case.
		/// </summary>
		public async void ButtonClick(string _param)
		{
			this.Processing = true;
			await this.Dispatcher.BeginInvoke(new Action(delegate
			{
				try
				{
					if (string.Compare(_param, "EXIT", true) == 0)
					{
						this.Close();
					}
					else if (string.Compare(_param, "LOAD", true) == 0)
					{
						this.LoadActiveFile();
					}
					else if (string.Compare(_param, "ACTIVE", true) == 0)
					{
						// A new worker starts only when none is running, so repeated ACTIVE clicks
						// during a run do nothing.
						if (this.activationWorkder == null)
						{
							this.activationWorkder = new BackgroundWorker();
							this.activationWorkder.DoWork += new DoWorkEventHandler(this.ExecuteActivation);
							this.activationWorkder.WorkerReportsProgress = true;
							this.activationWorkder.WorkerSupportsCancellation = true;
							this.activationWorkder.RunWorkerAsync();
							// Disabled right after the start. Activation and Deactivation
							// re-enable it on failure.
							Button_Activate_Enabled = false;
						}
					}
				}
				catch (Exception)
				{
				}
				this.Processing = false;
			}), new object[0]);
		}

		/// <summary>
		/// Called from inside the worker's own DoWork. CancelAsync only raises the worker's
		/// cancellation request, and nulling the field is what lets ButtonClick create a new worker
		/// later.
		/// </summary>
		private void StopActivationWorkder()
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
			try
			{
				if (this.activationWorkder != null)
				{
					this.activationWorkder.CancelAsync();
					this.activationWorkder = null;
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}
			Log.Write(LogLevels.Debug, LogTypes.Exit, 0);
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Lets the user move the window by dragging any area that routes a left-button press
			// here.
			this.DragMove();
		}

		/// <summary>
		/// Maps the UI culture's LCID as the code lists it: 1041 gives Japanese, 2052 gives
		/// Chinese, and any other LCID gives English.
		/// </summary>
		private Language GetCurrentLanguage()
		{
			var language = Language.English;
			var currentTwoLetterISOLanguageName = System.Globalization.CultureInfo.CurrentUICulture;
            if (currentTwoLetterISOLanguageName.LCID == 1041)
			{
				language = Language.Japanese;
			}
			else if (currentTwoLetterISOLanguageName.LCID == 2052)
			{
				language = Language.Chinese;
			}
			return language;
        }
    }
}
