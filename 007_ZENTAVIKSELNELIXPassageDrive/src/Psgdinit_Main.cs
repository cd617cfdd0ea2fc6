using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Markup;
using System.Reflection;
using PropETCD = ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources;
using System.Windows.Controls.Primitives;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    #region - Class PsgdinitMainWindow -

    public partial class PsgdinitMainWindow : Window, System.Windows.Markup.IComponentConnector
    {

        #region - Instance Field -
        private PsgdinitMain init;
        private bool StatusError = false;

        private const string LOGOFF_WOW64_ENV_FILE_PATH = "%SystemRoot%\\sysnative\\logoff.exe";
        private const string LOGOFF_ENV_FILE_PATH = "%SystemRoot%\\System32\\logoff.exe";
        #endregion


        #region - Initialize -
        public PsgdinitMainWindow()
        {
            int iErrNo = 0;
            Log.Write(LogLevels.Debug, LogTypes.Start, 0, null, nameof(PsgdinitMainWindow));
            try
            {
                #region - Initialize -
                this.InitializeComponent();
                Utility.InitLooper(true);
                init = new PsgdinitMain(this);
                this.DataContext = init;
                Title = Env.ProductFullName;
                GetCommandOptions();
                if (init.NextPage() != PsgdErr.None) StatusError = true;
                #endregion
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, nameof(PsgdinitMainWindow));
                iErrNo = (int)PsgdErr.ErrGui;
            }
            Log.Write(LogLevels.Debug, LogTypes.End, iErrNo, null, nameof(PsgdinitMainWindow));
        }

        private async void PsgdinitMainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await this.Dispatcher.BeginInvoke(new Action(() =>
            {
                int iErrNo = 0;
                Log.Write(LogLevels.Debug, LogTypes.Start);
                try
                {
                    if (Settings.SystemRemoteDesktopConnection == RemoteDesktopConnection.Defer
                        || (Env.User.IsConsoleSession && Settings.SystemRemoteDesktopConnection == RemoteDesktopConnection.AllowPossible))
                    {
                        if (!App.CheckAdminUser() 
                            && App.UserSession != null
                            && App.UserSession.HasOtherControlUserSignin
                            )
                        {
                            if (App.UserSession.IsSameUser)
                            {
                                Log.Write(LogLevels.Debug, LogTypes.Retry, (int)PsgdErr.IgnoreOtherSession,msg: $"IgnoreOtherSession");
                            }
                            else
                            {
                                InitResult.InitResultErr = PsgdErr.ErrProcessTerminated;
                                ExecuteLogoff();
                                Log.Write(LogLevels.Debug, LogTypes.Retry,(int)InitResult.InitResultErr,msg: $"End Application[Other RemoteDesktopSession]");
                            }
                            Application.Current.Shutdown();
                        }
                        else
                        {
                            init.PageControl();
                        }
                    }
                    else
                    {
                        InitResult.InitResultErr = PsgdErr.ErrProcessTerminated;
                        Log.Write(LogLevels.Debug, LogTypes.Retry, (int)InitResult.InitResultErr,msg: $"End Application[Not Console Session] Session[{Env.User.IsConsoleSession}]");
                        ExecuteLogoff();
                        Application.Current.Shutdown();
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex);
                    iErrNo = (int)PsgdErr.ErrGui;
                }
                Log.Write(LogLevels.Debug, LogTypes.End, iErrNo);
            }));
        }
        #endregion

        #region - Method -
        void GetCommandOptions()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (String.Compare(args[i], "/DEBUG", true) == 0) init.DebugMode = true;
                        else if (String.Compare(args[i], "/DEVELOP", true) == 0) init.DebugMode = init.DevelopMode = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
            }
        }
        #endregion


        #region - EventHandler -

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (!init.DebugMode) return;
            try
            {
                ModifierKeys modifierKeyFlags = Keyboard.Modifiers;
                if ((modifierKeyFlags & ModifierKeys.Control) != 0 &&
                    (modifierKeyFlags & ModifierKeys.Alt) != 0 &&
                    (modifierKeyFlags & ModifierKeys.Shift) != 0 &&
                    e.Key == Key.B)
                {
                    Panel_BGFull.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
        }

        private void Frame_Base_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            try
            {
                if (e.NavigationMode == NavigationMode.Forward || e.NavigationMode == NavigationMode.Back)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
        }

        private void Storyboard_StartTitle_Completed(object sender, EventArgs e)
        {
            int iErrNo = 0;
            Log.Write(LogLevels.Debug, LogTypes.Start);
            try
            {
                init.Storyboard_StartTitle_Complete = true;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                iErrNo = (int)PsgdErr.ErrGui;
            }
            Log.Write(LogLevels.Debug, LogTypes.End, iErrNo);
        }

        private async void Storyboard_PageExit_Completed(object sender, EventArgs e)
        {
            await this.Dispatcher.BeginInvoke(new Action(() =>
            {
                int iErrNo = 0;
                Log.Write(LogLevels.Debug, LogTypes.Start);
                try
                {
                    if (StatusError || init.StatusPage0 > PsgdErr.None || init.StatusPage1 > PsgdErr.None || init.StatusPage2 > PsgdErr.None || init.StatusPage3 > PsgdErr.None || init.StatusPage4 > PsgdErr.None)
                    {
                        init.SetPage((int)PsgdInitPageNo.ChangeOnetimeEnv);
                        if (StatusError) Log.Write(LogLevels.Information, LogTypes.Error, iErrNo, $"Set Onetime Workspace - Reason[Status Error(1)]");
                        else if (init.StatusPage0 > PsgdErr.None) Log.Write(LogLevels.Information, LogTypes.Error, iErrNo, $"Set Onetime Workspace - Reason[Page(0)]");
                        else if (init.StatusPage1 > PsgdErr.None) Log.Write(LogLevels.Information, LogTypes.Error, iErrNo, $"Set Onetime Workspace - Reason[Page(1)]");
                        else if (init.StatusPage2 > PsgdErr.None) Log.Write(LogLevels.Information, LogTypes.Error, iErrNo, $"Set Onetime Workspace - Reason[Page(2)]");
                        else if (init.StatusPage3 > PsgdErr.None) Log.Write(LogLevels.Information, LogTypes.Error, iErrNo, $"Set Onetime Workspace - Reason[Page(3)]");
                        else if (init.StatusPage4 > PsgdErr.None) Log.Write(LogLevels.Information, LogTypes.Error, iErrNo, $"Set Onetime Workspace - Reason[Page(4)]");
                    }
                    else if (init.PageIndex == (int)PsgdInitPageNo.Title && init.Migrated)
                    {
                        //ＡＤ移行時に移行元でオフラインのファイルは暗号化待機分割ファイルから回復処理したまま次ページに進められるので再度確認する
                        if (init.SetPage((int)PsgdInitPageNo.SelectWS) != PsgdErr.None)
                        {
                            StatusError = true;
                            init.SetPage((int)PsgdInitPageNo.ChangeOnetimeEnv);
                            Log.Write(LogLevels.Information, LogTypes.Error, iErrNo, $"Set Onetime Workspace - Reason[Status Error(2)]");
                        }
                    }
                    else if (init.NextPage() != PsgdErr.None)
                    {
                        StatusError = true;
                        init.SetPage((int)PsgdInitPageNo.ChangeOnetimeEnv);
                        Log.Write(LogLevels.Information, LogTypes.Error, iErrNo, $"Set Onetime Workspace - Reason[Status Error(3)]");
                    }
                    Storyboard PageEnter = FindResource("Storyboard_PageEnter") as Storyboard;
                    this.BeginStoryboard(PageEnter);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex);
                    iErrNo = (int)PsgdErr.ErrGui;
                }
                Log.Write(LogLevels.Debug, LogTypes.End, iErrNo);
            }));
        }

        private async void Storyboard_PageEnter_Completed(object sender, EventArgs e)
        {
            await this.Dispatcher.BeginInvoke(new Action(() =>
            {
                int iErrNo = 0;
                Log.Write(LogLevels.Debug, LogTypes.Start);
                try
                {
                    init.PageControl();
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex);
                    iErrNo = (int)PsgdErr.ErrGui;
                }
                Log.Write(LogLevels.Debug, LogTypes.End, iErrNo);
            }));
        }

        private void Storyboard_EndApp_Completed(object sender, EventArgs e)
        {
            int iErrNo = 0;
            Log.Write(LogLevels.Debug, LogTypes.Start);
            try
            {
                #region - Init Result Value -

                InitResult.IsAdminUser = init.AdminUser;
                InitResult.ResultCode = init.LastStatus;
                if(init.ControlUserMode == ControlUserMode.Cancel)InitResult.InitResultErr = PsgdErr.ErrCancel;
                if (init.LastStatus == 0)
                {
                    InitResult.SelectedRemoteStorageId = init.SelectedRemoteStorageAccount?.Id;
                    InitResult.SelectedWorkspaceId = init.SelectedWorkspaceInfo?.Id;
                }
                else if (init.LstEnv_OneTime && init.Status_OneTime == PsgdErr.None)
                {
                    InitResult.SelectedRemoteStorageId = init.SelectedRemoteStorageAccount?.Id;
                    InitResult.SelectedWorkspaceId =  "ONETIME";
                }
                else
                {
                    InitResult.SelectedRemoteStorageId = init.SelectedRemoteStorageAccount?.Id;
                    InitResult.SelectedWorkspaceId =  null;
                }

                if (init.AdminUser || InitResult.InitResultErr == PsgdErr.ErrCancel)
                {
                    var result = App.DeleteOneDriveProcSetting();
                    if (result != PsgdErr.None)
                    {
                        Log.Write(LogLevels.Information, LogTypes.Error, (int)result, "DeleteOneDriveProcSetting fail.");
                    };
                    App.SetEnvironmentVariableAndExecuteLogonScript(SwitchStatus.End);
                }
                #endregion
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                iErrNo = (int)PsgdErr.ErrGui;
            }
            Log.Write(LogLevels.Information, LogTypes.Retry, iErrNo, "End Application");
            Log.Write(LogLevels.Debug, LogTypes.End, iErrNo);
            this.Close();
        }

        private void ExecuteLogoff()
        {
            Log.Write(LogLevels.Debug, LogTypes.Start);
            string LOGOFF_FILE_PATH = Environment.ExpandEnvironmentVariables(Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                ? LOGOFF_WOW64_ENV_FILE_PATH
                : LOGOFF_ENV_FILE_PATH
            );

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = LOGOFF_FILE_PATH;
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;

            Log.Write(LogLevels.Debug, LogTypes.End);
            Process.Start(info);
        }
        #endregion
    }
    #endregion
}
namespace ZENTAVIK.SELNELIX.PassageDrive.Properties
{
    #region - Resources setting -

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [DebuggerNonUserCode()]
    internal class Psgdinit_Resources
    {

        private static ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal Psgdinit_Resources()
        {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    resourceMan = new ResourceManager("ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
    }
    #endregion
    #region - Settings setting -

    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.5.0.0")]
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }


    }
    #endregion
}
