/*
 * Acts as the data context of a modal MessageWindow: it supplies the title, message text, button
 * captions and colours, and records which button was pressed. MessageWindowShow blocks until the
 * dialog closes. After that, the caller reads Button_MESSAGE_OK or Button_MESSAGE_CANCEL.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class MsgWin
    {


        MessageWindow MsgWnd;

        public string WindowTitle { get; set; } = App.fullName + " のインストール";

        public string MessageDlgText { get; set; } = "";

        public string ButtonTitle_OK { get; set; } = "O K";
        public string ButtonTitle_Cancel { get; set; } = "キャンセル";


        public Brush MessageDlgBorderColor { get; set; } = new SolidColorBrush(Colors.Tomato);


        public Color MessageDlgBGColor { get; set; } = Color.FromRgb(255, 245, 238);// Seashell
        public Brush MessageDlgBGBrush { get; set; } = new SolidColorBrush(Color.FromRgb(255, 245, 238));


        public MsgWin()
        {
            CultureInfo ci = Thread.CurrentThread.CurrentUICulture;

            // Any UI culture other than ja-JP, compared case-insensitively, switches the title and
            // captions to English and clears the message text, so custom text must be set after
            // construction.
            if (string.Compare(ci.Name, "ja-JP", true) != 0)
            {
                WindowTitle = "Installing " + App.fullName;
                MessageDlgText = "";

                ButtonTitle_OK = "OK";
                ButtonTitle_Cancel = "Cancel";
            }
            // The command passes its string parameter on to ButtonClick.
            ButtonCommandMsg = new DelegateCommand<string>(ButtonClick);



        }

        /// <summary>
        /// Left at its default, Visibility.Visible, unless a caller sets it.
        /// </summary>
        public Visibility ButtonOKVisibility { get; set; }

        public ICommand ButtonCommandMsg { get; set; }

        public bool Button_MESSAGE_OK { get; set; }
        public bool Button_MESSAGE_CANCEL { get; set; }

        public void ButtonClick(string _param)
        {
            try
            {
                // Parameters match case-insensitively; any other value leaves the flags and the
                // window alone. The flags are never reset, so a reused instance keeps an earlier
                // true.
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
            catch (Exception error)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());
            }
        }

        public void MessageWindowShow()
        {
            // A new window is built for each call and bound to this object, so the captions and
            // flags are read from the same instance.
            MsgWnd = new MessageWindow();

            MsgWnd.DataContext = this;

            MsgWnd.ShowDialog();

            MsgWnd = null;

        }
    }
}
