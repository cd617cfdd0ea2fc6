/*
 * Shows a draggable prompt that counts down to a machine restart after setup, then restarts when
 * the user presses the bound button or when the countdown reaches zero. The constructor localizes
 * the texts, binds the window to itself and starts a once-a-second System.Timers.Timer. Each tick
 * recomputes the remaining time from the wall clock, pushes the updated message to the UI thread,
 * and calls ExecuteReboot once no time is left. ExecuteReboot stops the timer and launches
 * Shutdown.exe, so both the button and the timeout end in the same call.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Resources;

#pragma warning disable 1591

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public partial class RebootPromptWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Assigns the value and raises PropertyChanged on every set, even when the value is
        /// unchanged, so bindings refresh on each assignment; CallerMemberName supplies the name of
        /// the property that called it.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The command parameter string passed from the view decides the action in ButtonClick.
        /// </summary>
        public ICommand ButtonCommand { get; set; }

        private Brush _MessageDlgColor = new SolidColorBrush(Colors.Lime);
        public Brush MessageDlgColor { get { return _MessageDlgColor; } set { SetProperty(ref _MessageDlgColor, value); } }

        /// <summary>
        /// Localized template holding a %Time% placeholder; the constructor builds it once and
        /// CountdownHandler only reads it.
        /// </summary>
        string _countdownMessage = "";

        private string _displayMessage = "";
        /// <summary>
        /// Stays empty until the first timer tick, so the countdown text appears about one second
        /// after the timer starts.
        /// </summary>
        public string DisplayMessage { get { return _displayMessage; } set { SetProperty(ref _displayMessage, value); } }

        private string _ButtonReboot = "再起動";
        public string ButtonReboot { get { return _ButtonReboot; } set { SetProperty(ref _ButtonReboot, value); } }

        private Visibility _ButtonRebootVisibility;
        public Visibility ButtonRebootVisibility { get { return _ButtonRebootVisibility; } set { SetProperty(ref _ButtonRebootVisibility, value); } }

        private bool _ButtonRebootEnable = true;
        public bool ButtonRebootEnable { get { return _ButtonRebootEnable; } set { SetProperty(ref _ButtonRebootEnable, value); } }

        public RebootPromptWindow()
        {
            Log.Write(LogLevels.InnerStartAndFinish, LogTypes.Start);

            this.InitializeComponent();

            // DataBind to myself
            this.DataContext = this;

            ButtonReboot = StrLang("再起動", "Reboot", "重启");

            _countdownMessage = StrLang(
                /* JAPANESE */
                 Env.ProductShortName + "の初期セットアップが完了しました。\r\n" +
                 "コンピューターを再起動します。\r\n" +
                 "再起動までの時間： %Time% 秒",
                /* ENGLISH */
                "The initial setup of " + Env.ProductShortName + " is complete.\r\n" +
                "Restart your computer.\r\n" +
                "Time to restart: %Time% s",
                /* CHINESE */
                Env.ProductShortName + " 的初始设置已完成。\r\n" +
                "重启你的电脑。\r\n" +
                "重启时间 %Time% 秒"
                );

            ButtonCommand = new DelegateCommand<string>(ButtonClick);

            // The countdown starts during construction, before the window is shown, so the
            // deadline is measured from object creation.
            StartCountdown();

            Log.Write(LogLevels.InnerStartAndFinish, LogTypes.Finish);
            return;
        }

        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any exception from restoring the window or from DragMove is discarded, so a failed
            // drag leaves the window where it is.
            try
            {
                // move window to mouse position ---------------------------------------------
                // set window state to "normal" if window state is "maximized"
                if (this.WindowState == WindowState.Maximized)
                {
                    // A maximized window gets a top-left position and an explicit size before it
                    // switches to Normal, so the restored window has defined bounds that DragMove
                    // can move. The size is MaxWidth/MaxHeight, or the work area when these are
                    // unbounded.
                    this.Left = 0.0;
                    this.Top = 0.0;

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

                    this.WindowState = WindowState.Normal;
                }

                // move window to mouse cursol
                DragMove();
            }
            catch
            {
            }
        }

        public void ButtonClick(string _param)
        {
            try
            {
                // Case-insensitive match; any other parameter, including null, does nothing.
                if (string.Compare(_param, "ExecuteReboot", true) == 0)
                {
                    Log.Write(LogLevels.Information, LogTypes.MethodArguments, "User requested a reboot.");
                    ExecuteReboot();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }

            return;
        }

        void ExecuteReboot()
        {
            Log.Write(LogLevels.InnerStartAndFinish, LogTypes.Start);

            try
            {
                // Stops further ticks before restarting, so CountdownHandler does not call
                // ExecuteReboot again while the shutdown is under way.
                if (procTimer != null)
                {
                    procTimer.Enabled = false;
                }

                // Reboot
                string pathShutdwon = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\Shutdown.exe");
                // Shutdown.exe switches: -r restarts, -t 0 gives no delay, -d p:… records a
                // planned shutdown reason, and -f forces running applications to close.
                string argsShutdown = "-r -t 0 -d p:4:2 -f";

                System.Diagnostics.ProcessStartInfo psiShutdown = new System.Diagnostics.ProcessStartInfo();
                psiShutdown.FileName = pathShutdwon;
                psiShutdown.Arguments = argsShutdown;
                psiShutdown.CreateNoWindow = true;
                // Runs the tool directly with no console window; the process is started and not
                // waited on.
                psiShutdown.UseShellExecute = false;
                psiShutdown.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                Log.Write(LogLevels.Information, LogTypes.MethodArguments, "Execute Shutdown.");
                System.Diagnostics.Process.Start(psiShutdown);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }

            Log.Write(LogLevels.InnerStartAndFinish, LogTypes.Finish);
            return;
        }

        /// <summary>
        /// StartCountdown creates this timer once and reuses it on later calls; ExecuteReboot
        /// disables it.
        /// </summary>
        System.Timers.Timer procTimer;

        DateTime startTimer;
        int timeLeft;

        public void StartCountdown()
        {
            Log.Write(LogLevels.InnerStartAndFinish, LogTypes.Start);

            try
            {
                // An existing timer is reused but disabled while its settings are applied.
                if (procTimer == null)
                {
                    procTimer = new System.Timers.Timer();
                }
                else
                {
                    procTimer.Enabled = false;
                }

                this.timeLeft = Settings.SystemFirstSignInRebootTime;
                // A negative configured time falls back to 60 seconds; zero is kept and leads to a
                // reboot on the first tick.
                if (this.timeLeft < 0)
                {
                    this.timeLeft = 60;
                }

                Log.Write(LogLevels.InnerStartAndFinish, LogTypes.MethodArguments, String.Format("Countdown Start, Now:{0} Countdown:{1}", DateTime.Now, timeLeft));

                // The remaining time is derived from this start stamp rather than by counting
                // ticks, so late Elapsed events do not make the countdown drift.
                this.startTimer = DateTime.Now;

                procTimer.Elapsed += this.CountdownHandler;
                // Fires every 1000 ms, repeatedly, until Enabled is set to false.
                procTimer.Interval = 1000;
                procTimer.AutoReset = true;
                procTimer.Enabled = true;
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
            }

            Log.Write(LogLevels.InnerStartAndFinish, LogTypes.Finish);
        }

        public void CountdownHandler(object sender, System.Timers.ElapsedEventArgs e)
        {
            Log.Write(LogLevels.InnerStartAndFinish, LogTypes.Start);

            try
            {
                int remainingSeconds = 0;

                TimeSpan elapsedTime = DateTime.Now - this.startTimer;
                // Example: with timeLeft 60 and a tick 3.4 s after the start, (int)3.4 is 3, so 57
                // seconds remain.
                remainingSeconds = this.timeLeft - (int)elapsedTime.TotalSeconds;

                Log.Write(LogLevels.InnerStartAndFinish, LogTypes.MethodArguments, String.Format("Now:{0} Remain:{1}", DateTime.Now, remainingSeconds));

                // Elapsed runs on a thread-pool thread, so the bound property is set through the
                // window's Dispatcher; BeginInvoke queues the update without waiting for it.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Negative values, possible once the deadline has passed, are shown as 0.
                    this.DisplayMessage =
                        this._countdownMessage.Replace("%Time%", ((remainingSeconds >= 0) ? remainingSeconds.ToString() : "0"));
                }));

                // The reboot starts at zero or below and runs on the timer thread, not the UI
                // thread.
                if (remainingSeconds <= 0)
                {
                    Log.Write(LogLevels.Information, LogTypes.MethodArguments, "Shutdown started because it timed out.");
                    ExecuteReboot();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }

            Log.Write(LogLevels.InnerStartAndFinish, LogTypes.Finish);
        }

        private static string StrLang(string japanese, string english, string chinese)
        {
            // Japanese is the result for any language value other than the three checked.
            string str = japanese;

            if (Env.Language == ZENTAVIK.SELNELIX.PassageDrive.Language.Japanese)
            {
                str = japanese;
            }
            else if (Env.Language == ZENTAVIK.SELNELIX.PassageDrive.Language.English)
            {
                str = english;
            }
            else if (Env.Language == ZENTAVIK.SELNELIX.PassageDrive.Language.Chinese)
            {
                str = chinese;
            }

            return str;
        }
    }
}
