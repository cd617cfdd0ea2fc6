/*
 * Runs the plate's system-tray icon and links the main window, the option panel and the channel to
 * the PsgdSvc service. The constructor builds the main window, opens the service channel, may
 * start a repeating license timer, and subscribes to tray clicks and to the module and setting
 * update status events. If the main window reports a failed constructor, none of that wiring
 * happens and CtorStatus stays false. Tray menu items and option panel buttons start module
 * updates, settings updates and support exports, and their results come back through the two
 * lock-protected display methods, which share updateResultMessage and the two button flags.
 * License results from the panel, the timer and module update errors all pass through
 * LicenseMessageHandle.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Threading;
using System.Timers;
using System.ServiceModel;


namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Derives from Component so it can hold a designer container of WinForms parts, here the
    /// NotifyIcon, inside a WPF application. Dispose releases that container and the tray icon with
    /// it.
    /// </summary>
    public class WpfNotifyIcon : System.ComponentModel.Component
    {
        /// <summary>
        /// The option panel. At most one loaded instance exists at a time, because ShowOptionPanel
        /// returns early while one is loaded. It stays null until the panel is first opened, which
        /// is why most handlers check it for null.
        /// </summary>
        private LicenseAuthenticaWindow licenseAuthenticaWindow;
        /// <summary>
        /// Channel to the PsgdSvc service. It sends license status notices, starts module and
        /// settings updates, exports support data, and raises the update status events handled
        /// here. It stays null when the main window constructor fails.
        /// </summary>
        private PsgplateCommunication psgplateCommunication = null;
        /// <summary>
        /// Main window created by the constructor. License checks, desktop icon actions and the
        /// support export dialogs all go through it.
        /// </summary>
        private PsgdPlate mainWindow = null;

        /// <summary>
        /// Owns notifyIcon, so disposing this container in Dispose also disposes the tray icon.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.NotifyIcon notifyIcon;

        /// <summary>
        /// Set true only when the main window constructor succeeded. The designer constructor
        /// leaves it at its default false, so callers can read it to decide whether to keep
        /// running.
        /// </summary>
        public bool CtorStatus { get; private set; }


        /// <summary>
        /// Static so the main window side can set the text before raising its ShowBalloonTip event.
        /// MainWindow_ShowBalloonTip reads it at that moment.
        /// </summary>
        public static string BalloonTipMessage { get; set; }
        /// <summary>
        /// Last result text of a module or settings update. Both update flows overwrite it, so the
        /// panel shows whichever wrote last. The panel's update callbacks copy it into the panel
        /// before starting a new run.
        /// </summary>
        private string updateResultMessage { get; set; }

        /// <summary>
        /// Stored request for the module update button. The getter below returns it only in some
        /// states, so setting it to true does not guarantee an enabled button.
        /// </summary>
        private bool _moduleUpdateButtonStatus = true;
        /// <summary>
        /// Getter rules: with module update mode Disable, the stored flag wins. Otherwise, when the
        /// license is Authorized or NoLicense, a required modules update forces false, a ready
        /// installer forces true, and only then does the stored flag apply. Any other license
        /// status yields false. Example: mode Protect, status Expired and stored true gives false.
        /// </summary>
        private bool EnableModuleUpdateButton
        {
            set
            {
                _moduleUpdateButtonStatus = value;
            }
            get
            {
                if (Settings.ModuleUpdateMode == ModuleUpdateMode.Disable)
                {
                    return _moduleUpdateButtonStatus;
                }
                else if (
                    (Env.LicenseStatus == LicenseStatus.Authorized)
                    ||
                    (Env.LicenseStatus == LicenseStatus.NoLicense)
                )
                {
                    if (Env.ModulesUpRequired)
                    {
                        return false;
                    }
                    else if (Env.InstallerIsReady)
                    {
                        return true;
                    }
                    else
                    {
                        return _moduleUpdateButtonStatus;
                    }
                }

                return false;
            }
        }
        private bool _settingsUpdateButtonStatus = true;
        /// <summary>
        /// Returns false whenever the Windows file server setting is enabled, whatever was stored;
        /// otherwise it returns the stored flag.
        /// </summary>
        private bool EnableSettingUpdateButton
        {
            set
            {
                _settingsUpdateButtonStatus = value;
            }
            get
            {
                if (Settings.WindowsFileServer.IsEnable)
                {
                    return false;
                }
                return _settingsUpdateButtonStatus;
            }
        }

        /// <summary>
        /// Picks the text for Env.Language. Any language other than ENGLISH or CHINESE falls back
        /// to the Japanese text.
        /// </summary>
        private static string StrLang(string japanese, string english, string chinese)
        {
            string retStr = japanese;
            if (Env.Language == Language.ENGLISH)
            {
                retStr = english;
            }
            else if (Env.Language == Language.CHINESE)
            {
                retStr = chinese;
            }

            return retStr;
        }

        //LicenseAuthTimer
        private System.Timers.Timer LicenseAuthTimer { get; set; }


        /// <summary>
        /// Main constructor. The order matters: the main window must exist before its CtorStatus
        /// can be checked, and the service channel must be open before the license status notice
        /// and the event subscriptions that use it.
        /// </summary>
        public WpfNotifyIcon()
        {
            InitializeComponent();

            mainWindow = new PsgdPlate();
            //Check the status of the constructor, if failed, it will terminate the plate.
            if (mainWindow.CtorStatus == true)
            {
                CtorStatus = true;
                //Create a connection with psgdsvc
                psgplateCommunication = new PsgplateCommunication();
                // Opens the service channel right after creating it. Later calls such as
                // LicenseSatusChange go through this connection.
                psgplateCommunication?.ConnectPsgdsvcChanel();


                // In admin control mode this skips the main window visibility, the license notice,
                // the installer-ready message and the license timer. Only the event wiring below
                // still runs.
                if (App.IsAdminControl == false)
                {
                    // When having invoked the plate in the onetime mode, Main window is a non-display.
                    if (App.IsOnetimeMode == false)
                    {
                        // Settings.PlateShow decides whether the main window starts shown or
                        // hidden.
                        if (Settings.PlateShow)
                        {
                            mainWindow.Show();
                        }
                        else
                        {
                            mainWindow.Hide();
                        }
                    }

                    //updateStatus check for module checker.
                    if (Settings.ModuleUpdateMode != ModuleUpdateMode.Disable)
                    {
                        //Notice of license status
                        psgplateCommunication.LicenseSatusChange(Convert.ToInt32(Env.LicenseStatus));

                        //Updating module is ready, update Button is enabled if it required.
                        if ((Settings.ModuleUpdateMode == ModuleUpdateMode.Protect) && Env.InstallerIsReady)
                        {
                            // In Protect mode with an installer already waiting, this reuses the
                            // status handler to set the ready message, enable the module update
                            // button and show a balloon at startup.
                            DisplayModuleUpdateStatus(PsgdSoftwareUpdateStatus.InstallerReady, PsgdErr.NotErr);
                        }
                    }

                    // License check
                    if (mainWindow?.RemoteStorageAccount != null && mainWindow.RemoteStorageAccount.IsRequireLicense == true)
                    {
                        // Repeat period in seconds: any configured value below 1800 is replaced by
                        // 14400. Example: 600 gives 14400 s, so the timer gets 14,400,000 ms; 3600
                        // stays 3600 s, which is 3,600,000 ms.
                        double interval = Env.PlateLicenseAuthInterval < 1800 ? 14400 : Env.PlateLicenseAuthInterval;
                        Log.Write(LogLevels.LOG_INFO, LogTypes.BASIC, 0, $"License auth interval={interval}[s]");
                        // Timer takes milliseconds, hence the factor 1000. AutoReset true repeats
                        // the check every interval until the timer is stopped.
                        LicenseAuthTimer = new System.Timers.Timer(interval * 1000)
                        {
                            AutoReset = true
                        };

                        // No SynchronizingObject is set, so Elapsed is raised on a thread-pool
                        // thread, not on the UI thread.
                        LicenseAuthTimer.Elapsed += LicenseAuthTimer_Elapsed;
                        LicenseAuthTimer.Start();
                    }
                }

                // Event wiring happens only in the success branch. After a failed main window
                // constructor the tray icon ignores clicks and no update status events reach this
                // class.
                notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(NotifyIcon_MouseClick);
                mainWindow.ShowBalloonTip += new EventHandler(MainWindow_ShowBalloonTip);
                // These two events deliver the service's update progress and results to the
                // lock-protected display methods.
                psgplateCommunication.DisplayModuleUpdateStatusEvent += DisplayModuleUpdateStatus;
                psgplateCommunication.DisplaySettingUpdateStatusEvent += DisplaySettingUpdateStatus;
                notifyIcon.BalloonTipClicked += new EventHandler(NotifyIcon_BalloonTipClicked);
            }
            else
            {
                // Failure path: the channel is never opened and the timer never started. Callers
                // learn of the failure through CtorStatus.
                CtorStatus = false;
            }
        }

        /// <summary>
        /// Clicking any balloon, whether an update result or a main window notice, opens the option
        /// panel.
        /// </summary>
        private void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            ShowOptionPanel();
        }

        /// <summary>
        /// A left click toggles the main window between Hidden and Visible, but only outside admin
        /// control and onetime mode. Any other button rebuilds the context menu so its items match
        /// the current state.
        /// </summary>
        private void NotifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            Log.Write(LogLevels.LOG_DETAIL, LogTypes.IN);

            if (e.Button == MouseButtons.Left)
            {
                //When it is admin mode, want to improved setting.
                if (mainWindow != null && App.IsAdminControl == false && App.IsOnetimeMode == false)
                {
                    // Only Hidden counts as hidden here. Any other non-visible state is switched
                    // to Hidden by this toggle.
                    if (mainWindow.Visibility == Visibility.Hidden)
                    {
                        mainWindow.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        mainWindow.Visibility = Visibility.Hidden;
                    }
                }
            }
            else
            {
                RefreshTrayContextMenu();
            }

            Log.Write(LogLevels.LOG_DETAIL, LogTypes.OUT);
        }

        /// <summary>
        /// Reuses the existing ContextMenu or creates one, clears it, and adds items in a fixed
        /// order: Option always, then the admin switch and the icon position items when their
        /// conditions hold. Assigning the menu back to notifyIcon at the end is what attaches a
        /// newly created menu.
        /// </summary>
        private void RefreshTrayContextMenu()
        {
            Log.Write(LogLevels.LOG_DETAIL, LogTypes.IN);

            System.Windows.Forms.ContextMenu contextMenu = notifyIcon.ContextMenu;
            if (contextMenu == null)
            {
                contextMenu = new System.Windows.Forms.ContextMenu();
            }

            contextMenu.MenuItems.Clear();

            // The Option item opens the same option panel as a balloon click.
            string strOption = StrLang("オプション", "Option", "Option");
            System.Windows.Forms.MenuItem mi_Option = new System.Windows.Forms.MenuItem(strOption, LicenseActivationItem_Click);
            contextMenu.MenuItems.Add(mi_Option);

            //In the admin mode, It does not display the admin mode switching item.
            //When the admin passwd is not set, the management switching item is not displayed.
            if (App.IsAdminControl == false)
            {
                // The admin mode switch appears only outside admin control, when an activate mode
                // is set and a disable-control password hash exists.
                if ((Env.ActivateMode != ActivateMode.None) && string.IsNullOrEmpty(Env.DisableControlPasswordHash) == false)
                {
                    string strDisableControl = StrLang("管理モードに切り替える", "Switch to admin mode", "禁用开关工作区");
                    System.Windows.Forms.MenuItem itemDisableControl = new System.Windows.Forms.MenuItem(strDisableControl, DisableControlItem_Click);
                    contextMenu.MenuItems.Add(itemDisableControl);
                }
            }

            //Display processing of desktop icon position.
            if (App.IsAdminControl == false)
            {
                // The icon position items appear only for the YRLDASKTOP and NCDESKTOP save modes;
                // any other mode shows neither item.
                DesktopIcon.DesktopIconSaveMode eSaveMode = mainWindow.CurrentDesktopIconSaveMode;

                if ((eSaveMode == DesktopIcon.DesktopIconSaveMode.YRLDASKTOP) || (eSaveMode == DesktopIcon.DesktopIconSaveMode.NCDESKTOP))
                {
                    string strSaveIconPos = StrLang("アイコンの位置を保存する", "Save icon position", "保存图标位置");
                    System.Windows.Forms.MenuItem itemSaveIconPos = new System.Windows.Forms.MenuItem(strSaveIconPos, BackupDesktopIcon_Click);
                    contextMenu.MenuItems.Add(itemSaveIconPos);

                    string strRestoreIconPos = StrLang("アイコンの位置を復元する", "Restore icon position", "恢复图标位置");
                    System.Windows.Forms.MenuItem itemRestoreIconPos = new System.Windows.Forms.MenuItem(strRestoreIconPos, RestoreDesktopIcon_Click);
                    // Restore is disabled under YRLDASKTOP and enabled under NCDESKTOP, the only
                    // two modes that reach this line.
                    itemRestoreIconPos.Enabled = mainWindow.CurrentDesktopIconSaveMode == DesktopIcon.DesktopIconSaveMode.YRLDASKTOP ? false: true;
                    contextMenu.MenuItems.Add(itemRestoreIconPos);
                }
            }
 
            notifyIcon.ContextMenu = contextMenu;

            Log.Write(LogLevels.LOG_DETAIL, LogTypes.OUT);
        }

        /// <summary>
        /// Opens the option panel unless one is already loaded; in that case it returns without
        /// bringing the panel forward. It seeds the panel's message and button states, then hands
        /// the panel callbacks so its buttons run the handlers in this class. Exceptions are logged
        /// and swallowed, so a failure before Show leaves no panel shown.
        /// </summary>
        private void ShowOptionPanel()
        {
            Log.Write(LogLevels.LOG_INFO, LogTypes.IN);

            try
            {
                if (licenseAuthenticaWindow != null && licenseAuthenticaWindow.IsLoaded == true)
                {
                    return;
                }

                licenseAuthenticaWindow = new LicenseAuthenticaWindow();

                licenseAuthenticaWindow.LA_UpdateMessage = updateResultMessage;
                // In admin control both the license and module update buttons are off. Otherwise
                // the license button follows whether the remote storage account requires a
                // license, and the module button follows EnableModuleUpdateButton's rules.
                if (App.IsAdminControl)
                {
                    licenseAuthenticaWindow.LA_ButtonCertificationEnable = false;
                    licenseAuthenticaWindow.LA_ButtonUpdateMoudleEnable = false;
                }
                else
                {
                    licenseAuthenticaWindow.LA_ButtonCertificationEnable = mainWindow.RemoteStorageAccount.IsRequireLicense;
                    licenseAuthenticaWindow.LA_ButtonUpdateMoudleEnable = EnableModuleUpdateButton;
                }
                // Gives the same result as EnableSettingUpdateButton's own check: the file server
                // setting turns the settings button off.
                if (Settings.WindowsFileServer.IsEnable)
                {
                    licenseAuthenticaWindow.LA_ButtonUpdateSettingEnable = false;
                }
                else
                {
                    licenseAuthenticaWindow.LA_ButtonUpdateSettingEnable = EnableSettingUpdateButton;
                }

                // Reports the last stored license result without running a new check. Passing
                // CannotConfirm has no effect when the result is non-null, because
                // LicenseMessageHandle uses the status only to build a message for null.
                licenseAuthenticaWindow.CheckLicenseAuth = () =>
                {
                	string checkLicenseResult = mainWindow.ResultLicenseAuth;
                    LicenseMessageHandle(checkLicenseResult, LicenseStatus.CannotConfirm);
                };
                // Runs a fresh license check through the main window, then routes its result the
                // same way.
                licenseAuthenticaWindow.ReLicenseAuth = () =>
                {
                    string reLicenseResult = mainWindow.LicenseAuth();
                	LicenseMessageHandle(reLicenseResult, LicenseStatus.CannotConfirm);
                };
                // Each update callback first shows the previous result text, then starts the run.
                // The run's own status messages replace that text through the display methods.
                licenseAuthenticaWindow.UpdateModule = () =>
                {
                    licenseAuthenticaWindow.LA_UpdateMessage = updateResultMessage;
                    UpdateModuleButton_Click();
                };

                licenseAuthenticaWindow.UpdateSetting = () =>
                {
                    licenseAuthenticaWindow.LA_UpdateMessage = updateResultMessage;
                    UpdateSettingButton_Click();
                };

                licenseAuthenticaWindow.SupportInfoAction = () =>
                {
                    SupportInfoButton_Click();
                };

                // Show is modeless, so this method returns while the panel stays open, and the
                // callbacks run later.
                licenseAuthenticaWindow.Show();
            }
            catch (System.Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }

            Log.Write(LogLevels.LOG_INFO, LogTypes.OUT);
        }

        /// <summary>
        /// Tray menu entry point for the same panel.
        /// </summary>
        private void LicenseActivationItem_Click(object sender, EventArgs e)
        {
            ShowOptionPanel();
        }

        /// <summary>
        /// Shows the message the main window left in BalloonTipMessage, titled with the product
        /// name. 30 is the timeout argument to ShowBalloonTip.
        /// </summary>
        private void MainWindow_ShowBalloonTip(object sender, EventArgs e)
        {
            string balloonTipMessage = BalloonTipMessage;

            notifyIcon.ShowBalloonTip(30, Env.ProductFullName, balloonTipMessage, ToolTipIcon.Info);
        }

        /// <summary>
        /// Designer constructor: it registers with the given container and builds the tray icon
        /// only. It creates no main window, opens no service channel and subscribes to nothing, so
        /// CtorStatus stays false.
        /// </summary>
        public WpfNotifyIcon(System.ComponentModel.IContainer container)
        {
            ///
            /// Required for Windows.Forms Class Composition Designer support
            ///
            container.Add(this);

            InitializeComponent();
        }

        /// <summary>
        /// Opens the password window and gives it DisableControl to run when it calls its Disable
        /// callback. The window is modeless, so this method returns at once.
        /// </summary>
        private void DisableControlItem_Click(object sender, EventArgs e)
        {
            new DisableControlPasswordInputWindow()
            {
                Disable = () =>
                {
                    DisableControl();
                }
            }.Show();
        }

        /// <summary>
        /// Writes the DWORD value DisableControl = 0 under a per-user registry key, creating the
        /// key when it is missing. Any failure shows a Japanese message box instead of throwing.
        /// </summary>
        private void DisableControl()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey("Software\\ZENTAVIK\\Flex Work Place\\PassageDrive", true))
                {
                    if (key != null)
                    {
                        key.SetValue("DisableControl", 0, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("管理モード処理で問題が発生されるので失敗しました。");
            }
        }

        /// <summary>
        /// Turns a settings update status and error into updateResultMessage, the settings button
        /// flag and an optional balloon, then pushes them to the panel if it exists. It is called
        /// by the service event and by UpdateSettingButton_Click, which also reports its own early
        /// failures here with status Updating.
        /// </summary>
        private void DisplaySettingUpdateStatus(PsgdSettingUpdateStatus settingUpdateStatus, PsgdErr psgdErr)
        {
            // Uses the same lock as the module display method, so the two never write
            // updateResultMessage or the button flags at the same time.
            lock (lockObject)
            {
                Log.Write(LogLevels.LOG_INFO, LogTypes.IN, 0, $"Setting Update Status = {settingUpdateStatus}, PsgdErr = {psgdErr}");

                try
                {
                    bool needDisplayBalloon = false;

                    ResourcesControl resourcesControl = new ResourcesControl();
                    if (settingUpdateStatus == PsgdSettingUpdateStatus.Updating)
                    {
                        if (psgdErr != PsgdErr.NotErr)
                        {
                            // Errors from MUI_isNotExist through NotExistPsgdsvcService, by the
                            // enum's order, also raise a balloon. Errors outside that range show
                            // only in the panel. Both cases keep the settings button enabled.
                            if ((PsgdErr.MUI_isNotExist <= psgdErr) && (psgdErr <= PsgdErr.NotExistPsgdsvcService))
                            {
                                updateResultMessage = resourcesControl.GetErrorMessage((int)psgdErr);
                                EnableSettingUpdateButton = true;
                                needDisplayBalloon = true;
                            }
                            else
                            {
                                //An error message is shown when Admin executes the setting update in Settings Update Folder.
                                updateResultMessage = resourcesControl.GetErrorMessage((int)psgdErr);
                                EnableSettingUpdateButton = true;
                            }
                        }
                        else
                        {
                            // With no error while updating, it shows the updating text and leaves
                            // the button enabled.
                            updateResultMessage = resourcesControl.GetResourcesText("SettingsUpdating");
                            EnableSettingUpdateButton = true;
                        }
                    }
                    else       //Succeeded
                    {
                        // Set the update result message.
                        // Set the Update Setting button based on the update result.
                        switch (settingUpdateStatus)
                        {
                            // Reboot and re-sign-in results also raise a balloon; plain Success
                            // shows only in the panel.
                            case PsgdSettingUpdateStatus.RequiredReboot:
                                updateResultMessage = resourcesControl.GetResourcesText("SettingsUpdateSuccessReboot");
                                needDisplayBalloon = true;                                  // Display the balloon on end.
                                break;
                            case PsgdSettingUpdateStatus.RequiredResignin:
                                updateResultMessage = resourcesControl.GetResourcesText("SettingsUpdateSuccessResignin");
                                needDisplayBalloon = true;                                  // Display the balloon on end.
                                break;
                            case PsgdSettingUpdateStatus.Success:
                                updateResultMessage = resourcesControl.GetResourcesText("SettingsUpdateSuccess");
                                break;
                            // Fail prefers the service's error text and falls back to a generic
                            // settings update exception text when the error is NotErr. A status
                            // with no case here keeps the previous message, though the button is
                            // still enabled below.
                            case PsgdSettingUpdateStatus.Fail:
                                // No error message, displays the Exception message.
                                if (psgdErr != PsgdErr.NotErr)
                                {
                                    updateResultMessage = resourcesControl.GetErrorMessage((int)psgdErr);
                                }
                                else
                                {
                                    updateResultMessage = resourcesControl.GetResourcesText("Exception_SettingUpdate");
                                }
                                break;
                        }

                        EnableSettingUpdateButton = true;
                    }

                    // Display
                    if (licenseAuthenticaWindow != null)
                    {
                        // The button state is set before the message. When a balloon is needed, it
                        // uses the same text the panel gets.
                        licenseAuthenticaWindow.LA_ButtonUpdateSettingEnable = EnableSettingUpdateButton;
                    }
                    if (needDisplayBalloon)
                    {
                        notifyIcon.ShowBalloonTip(30, Env.ProductFullName, updateResultMessage, ToolTipIcon.Info);
                    }
                    if (licenseAuthenticaWindow != null)
                    {
                        licenseAuthenticaWindow.LA_UpdateMessage = updateResultMessage;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex);
                }

                Log.Write(LogLevels.LOG_INFO, LogTypes.OUT);
            }
        }

        /// <summary>
        /// Maps a module update status and error to updateResultMessage, the module button flag and
        /// an optional balloon. With no error the status picks the text. With an error, five
        /// license errors go to LicenseMessageHandle with a matching license status and clear the
        /// update text, while other errors show the service's error text. Callers are the service
        /// event, the constructor's installer-ready case and UpdateModuleButton_Click.
        /// </summary>
        private void DisplayModuleUpdateStatus(PsgdSoftwareUpdateStatus softwareUpdateStatus, PsgdErr psgdErr)
        {
            lock (lockObject)
            {
                Log.Write(LogLevels.LOG_INFO, LogTypes.IN, 0,  $"PsgdSoftwareUpdateStatus = {softwareUpdateStatus}, PsgdErr = {psgdErr}");

                try
                {
                    bool needDisplayBalloon = false;

                    ResourcesControl resourcesControl = new ResourcesControl();
                    // Statuses with no case here leave the message and the button flag unchanged,
                    // but both are still pushed to the panel.
                    if (psgdErr == PsgdErr.NotErr)
                    {
                        switch (softwareUpdateStatus)
                        {
                            case PsgdSoftwareUpdateStatus.Success:
                                updateResultMessage = resourcesControl.GetResourcesText("ModuleUpdateSuccess");
                                EnableModuleUpdateButton = false;
                                needDisplayBalloon = true;
                                break;
                            case PsgdSoftwareUpdateStatus.InstallerReady:
                                updateResultMessage = resourcesControl.GetResourcesText("ModuleUpdateInstallerReady");
                                EnableModuleUpdateButton = true;
                                needDisplayBalloon = true;
                                break;
                            case PsgdSoftwareUpdateStatus.CheckingUpdate:
                                updateResultMessage = resourcesControl.GetResourcesText("ModuleConfirming");
                                EnableModuleUpdateButton = false;
                                break;
                            case PsgdSoftwareUpdateStatus.Updating:
                                updateResultMessage = resourcesControl.GetResourcesText("ModuleUpdating");
                                EnableModuleUpdateButton = false;
                                break;
                        }
                    }
                    else
                    {
                        switch (psgdErr)
                        {
                            // Mapping: NotLicense to NotActivated, CannotConfirm to CannotConfirm,
                            // NoDataReference to Unauthorized, DataUsed to CanceledUsed,
                            // LicenseExpired to Expired. LicenseMessageHandle may set the button
                            // flag itself, but the false assigned after it is what remains.
                            case PsgdErr.NotLicense:
                                LicenseMessageHandle(null, LicenseStatus.NotActivated);
                                updateResultMessage = "";
                                EnableModuleUpdateButton = false;
                                break;
                            case PsgdErr.CannotConfirm:
                                LicenseMessageHandle(null, LicenseStatus.CannotConfirm);
                                updateResultMessage = "";
                                EnableModuleUpdateButton = false;
                                break;
                            case PsgdErr.NoDataReference:
                                LicenseMessageHandle(null, LicenseStatus.Unauthorized);
                                updateResultMessage = "";
                                EnableModuleUpdateButton = false;
                                break;
                            case PsgdErr.DataUsed:
                                LicenseMessageHandle(null, LicenseStatus.CanceledUsed);
                                updateResultMessage = "";
                                EnableModuleUpdateButton = false;
                                break;
                            case PsgdErr.LicenseExpired:
                                LicenseMessageHandle(null, LicenseStatus.Expired);
                                updateResultMessage = "";
                                EnableModuleUpdateButton = false;
                                break;
                            // These four errors also raise a balloon. All other errors, including
                            // the two listed below, show only in the panel. Every non-license
                            // error re-enables the module button so the user can try again.
                            case PsgdErr.No_Echo:
                            case PsgdErr.URL_is_Not_Exist:
                            case PsgdErr.Create_Mutex:
                            case PsgdErr.Access_File:
                                updateResultMessage = resourcesControl.GetErrorMessage((int)psgdErr);
                                EnableModuleUpdateButton = true;
                                needDisplayBalloon = true;
                                break;
                            case PsgdErr.Dir_is_Not_Exist:
                            case PsgdErr.File_is_Not_Exist:
                            default:
                                updateResultMessage = resourcesControl.GetErrorMessage((int)psgdErr);
                                EnableModuleUpdateButton = true;
                                break;
                        }
                    }

                    // In admin control the panel's module button stays as ShowOptionPanel set it
                    // (off), even though the flag changes here.
                    if (App.IsAdminControl == false && licenseAuthenticaWindow != null)
                    {
                        licenseAuthenticaWindow.LA_ButtonUpdateMoudleEnable = EnableModuleUpdateButton;
                    }

                    if (needDisplayBalloon)
                    {
                        notifyIcon.ShowBalloonTip(30, Env.ProductFullName, updateResultMessage, ToolTipIcon.Info);
                    }

                    if (licenseAuthenticaWindow != null)
                    {
                        licenseAuthenticaWindow.LA_UpdateMessage = updateResultMessage;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex);
                }

                Log.Write(LogLevels.LOG_INFO, LogTypes.OUT);
            }
        }

        /// <summary>
        /// Lock shared by both display methods. The panel's button handlers and the service events
        /// both call those methods.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Starts a module update: it turns the button flag off, checks that the PsgdSvc service is
        /// running, shows the checking message and asks the service to run the update. If the
        /// service is not running or the check throws, the failure goes through
        /// DisplayModuleUpdateStatus as an error, which re-enables the button.
        /// </summary>
        private void UpdateModuleButton_Click()
        {
            PsgdErr psgdErr = PsgdErr.NotErr;

            Log.Write(LogLevels.LOG_INFO, LogTypes.IN);

            EnableModuleUpdateButton = false;

            try
            {
                // Reading Status on a service that does not exist throws, which lands in the catch
                // below.
                System.ServiceProcess.ServiceController _ctrl = new System.ServiceProcess.ServiceController("PsgdSvc");
                if (_ctrl.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    DisplayModuleUpdateStatus(PsgdSoftwareUpdateStatus.CheckingUpdate, PsgdErr.NotErr);
                    psgplateCommunication.ExecuteModuleUpdateProcessing();
                }
                else
                {
                    psgdErr = PsgdErr.No_Echo;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                psgdErr = PsgdErr.Non_Echo;
            }

            if (psgdErr != PsgdErr.NotErr)
            {
                DisplayModuleUpdateStatus(PsgdSoftwareUpdateStatus.CheckingUpdate, psgdErr);
            }

            Log.Write(LogLevels.LOG_INFO, LogTypes.OUT, (int)psgdErr);
        }
        /// <summary>
        /// Lets the user pick a settings file and validates it. For an encrypted .dat file it also
        /// decrypts the file to a temporary file and asks for confirmation, then hands the path to
        /// the service. Every failure ends in perr: UserCancel only re-enables the settings button,
        /// and other errors are shown through DisplaySettingUpdateStatus. The panel must exist,
        /// because its Dispatcher and button are used directly.
        /// </summary>
        private void UpdateSettingButton_Click()
        {

            string newSettingsFilePath;
            string tempPath = null;
            string pwdHash;
            SupportSafetyFile encSet;

            PsgdErr perr = PsgdErr.NotErr;

            Log.Write(LogLevels.LOG_INFO, LogTypes.IN);

            try
            {
                string fileSelectTitle = new ResourcesControl().GetResourcesText("BrowseSettingFileTitle");
                string fileSelectFilter = "All settings file|settings.ini;*.dat|settings file|settings.ini|encrypted settings file|*.dat";
                // Admins may pick settings.ini or .dat files; other users see only encrypted .dat
                // files.
                if (App.IsAdminControl == true)
                {
                    fileSelectFilter = "All settings file|settings.ini;*.dat|settings file|settings.ini|encrypted settings file|*.dat";
                }
                else
                {
                    //If it is ordinary user, settings.ini isn't Setting file.
                    fileSelectFilter = "encrypted settings file|*.dat";
                }

                Microsoft.Win32.OpenFileDialog settingFileRef = new Microsoft.Win32.OpenFileDialog()
                {
                    Title = fileSelectTitle,
                    CheckFileExists = true,
                    CheckPathExists = true,
                    FilterIndex = 1,
                    RestoreDirectory = true,
                    ReadOnlyChecked = true,
                    ShowReadOnly = true,
                    Filter = fileSelectFilter,
                };

                // The panel is the dialog owner, so the dialog stays modal to it.
                if (settingFileRef.ShowDialog(licenseAuthenticaWindow) == true)
                {
                    newSettingsFilePath = settingFileRef.FileName;

                    //==============
                    // Head check
                    //==============
                    string fileName = System.IO.Path.GetFileName(settingFileRef.FileName);
                    // Only the extension decides the format: anything not ending in .ini
                    // (case-insensitive) is treated as an encrypted .dat file.
                    bool isIniFormat = fileName.EndsWith(".ini", System.StringComparison.CurrentCultureIgnoreCase);
                    // A plain .ini is accepted only under admin control and only when its name
                    // matches Env.InstalledSettingsFileName in a case-sensitive compare. Otherwise
                    // AE_Package_Setup stops the run.
                    if (isIniFormat == true)
                    {
                        // settings.ini
                        if (App.IsAdminControl == false || string.Compare(fileName, Env.InstalledSettingsFileName) != 0)
                        {
                            //Please double-click the AE package, execute the upgrade of the setting.
                            perr = PsgdErr.AE_Package_Setup;
                        }
                    }

                    if (perr == PsgdErr.NotErr)
                    {
                        SettingUpdate settingUpdate = new SettingUpdate();
                        string updateTargetPath = newSettingsFilePath;
                        // GetTempFileName creates an empty file with a unique name. The .dat
                        // branch decrypts into it, while an .ini update sends its original path
                        // instead.
                        tempPath = System.IO.Path.GetTempFileName();

                        //==============
                        // get the path of the target file.
                        //==============
                        if (isIniFormat == true)
                        {
                            // settings.ini
                            perr = settingUpdate.CheckUpdateTarget(newSettingsFilePath
                                , CheckTargetFlag.CheckVersion | CheckTargetFlag.CheckRecordTime);
                        }
                        else
                        {
                            // *.dat
                            pwdHash = null;
                            encSet = new SupportSafetyFile();

                            // Invoke runs the password dialog on the panel's thread and waits for
                            // it, so the perr and pwdHash values set inside are visible right
                            // after.
                            licenseAuthenticaWindow.Dispatcher.Invoke(() => 
                            {
                                var passwordForm = new PasswordInputWindow();
                                passwordForm.Description = Env.StrLang(
                                        "エクスポート用のパスワードを入力してください。",
                                        "Please enter the password for the export.",
                                        "请输入导出密码。"
                                        );
                                if (passwordForm.ShowDialog() == true)
                                {
                                    pwdHash = passwordForm.GetPasswordHash();

                                    // A blank hash counts as a wrong password before any
                                    // decryption is tried. Closing the dialog without confirming
                                    // gives UserCancel.
                                    if (string.IsNullOrWhiteSpace(pwdHash))
                                    {
                                        perr = PsgdErr.PasswordWrong;
                                    }
                                    else
                                    {
                                        // Decrypt writes the plain settings into tempPath, and its
                                        // result becomes perr.
                                        perr = encSet.Decrypt(newSettingsFilePath, tempPath, pwdHash);
                                    }
                                }
                                else
                                {
                                    perr = PsgdErr.UserCancel;
                                }
                            });

                            if (perr == PsgdErr.NotErr)
                            {
                                // Runs the same version and record time check on the decrypted
                                // copy that an .ini gets on its original path.
                                perr = settingUpdate.CheckUpdateTarget(tempPath
                                    , CheckTargetFlag.CheckVersion | CheckTargetFlag.CheckRecordTime);

                                if (perr != PsgdErr.NotErr)
                                {
                                    Log.Write(LogLevels.LOG_WARNING, LogTypes.ERROR, perr, "Settings is out of update");
                                }
                                else
                                {
                                    // Parsing the copy supplies the module and settings versions
                                    // shown in the confirmation. A parse failure becomes perr.
                                    SettingsIniFile settingsIniFile = new SettingsIniFile(tempPath);
                                    perr = settingsIniFile.InitStatus;

                                    if (perr == PsgdErr.NotErr)
                                    {
                                        // The confirmation lists the module version, the settings
                                        // version, the record time from the encrypted file and its
                                        // comment. StrLang below picks the current language's
                                        // text.
                                        string confirmMessageJP = "以下の設定ファイルを更新しますか？\n" +
                                                $"モジュール: {settingsIniFile.VersionModules}\n" +
                                                $"設定バージョン: {settingsIniFile.VersionSettings}\n" +
                                                $"保存日時" + (encSet?.RecordTime.ToString() ?? "不明") + "\n" +
                                                encSet.Comment;
                                        string confirmMessageEN = "Would you like to update the configuration files below?\n" +
                                            $"module: {settingsIniFile.VersionModules}\n" +
                                            $"settings: {settingsIniFile.VersionSettings}\n" +
                                            $"save date" + (encSet?.RecordTime.ToString() ?? "Unknown") + "\n" +
                                            encSet.Comment;
                                        string confirmMessageCN = "您想更新下面的配置文件吗？\n" +
                                                $"模块版本:{settingsIniFile.VersionModules}\n" +
                                                $"设置版本:{settingsIniFile.VersionSettings}\n" +
                                                $"保存日期" + (encSet?.RecordTime.ToString() ?? "不清楚") + "\n" +
                                                encSet.Comment;
                                        string confirmMessage = StrLang(confirmMessageJP, confirmMessageEN, confirmMessageCN);

                                        MessageWindow win = new MessageWindow(Env.ProductFullName, confirmMessage,
                                            System.Windows.MessageBoxButton.YesNo,
                                            false, false,
                                            System.Windows.Media.Colors.Blue);
                                        win.ShowDialog();

                                        // Only a Yes answer switches the target to the decrypted
                                        // copy; No counts as a user cancel.
                                        if (win.Result == false)
                                        {
                                            perr = PsgdErr.UserCancel;
                                        }
                                        else
                                        {
                                            updateTargetPath = tempPath;
                                        }
                                    }
                                }
                            }
                        }

                        // Check the service and push the update.
                        if (perr == PsgdErr.NotErr)
                        {
                            // The service must be running to receive the update. Otherwise perr
                            // becomes NotExistPsgdsvcService and the error is reported below.
                            System.ServiceProcess.ServiceController _ctrl = new System.ServiceProcess.ServiceController("PsgdSvc");
                            if (_ctrl.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                            {
                                // Shows the updating text first. The final result arrives later
                                // through DisplaySettingUpdateStatusEvent.
                                DisplaySettingUpdateStatus(PsgdSettingUpdateStatus.Updating, perr);
                                psgplateCommunication.ExecuteSettingsUpdateProcessing(updateTargetPath);
                            }
                            else
                            {
                                perr = PsgdErr.NotExistPsgdsvcService;
                            }
                        }
                    }
                }
                else
                {
                    // Cancelling the file dialog re-enables the settings button without any
                    // message.
                    licenseAuthenticaWindow.LA_ButtonUpdateSettingEnable = true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                // Any exception is reported as Non_Message_View through the display method below.
                perr = PsgdErr.Non_Message_View;
            }

            // UserCancel re-enables the button quietly. Every other error passes through
            // DisplaySettingUpdateStatus as status Updating, which sets an error text and may show
            // a balloon.
            if(perr == PsgdErr.UserCancel)
            {
                licenseAuthenticaWindow.LA_ButtonUpdateSettingEnable = true;
            }
            else if (perr != PsgdErr.NotErr)
            {
                DisplaySettingUpdateStatus(PsgdSettingUpdateStatus.Updating, perr);
                licenseAuthenticaWindow.LA_ButtonUpdateSettingEnable = true;
            }

            Log.Write(LogLevels.LOG_INFO, LogTypes.OUT, (int)perr);
        }
        /// <summary>
        /// Exports support information to a zip file the user chooses. The support button is off
        /// for the whole run and is turned back on at the end on every path. Dialogs and result
        /// windows run on the main window's thread through Dispatcher.Invoke, while the export
        /// itself runs on the calling thread.
        /// </summary>
        private void SupportInfoButton_Click()
        {
            PsgdErr perr = PsgdErr.NotErr;
            Log.Write(LogLevels.LOG_INFO, LogTypes.IN);

            if (licenseAuthenticaWindow != null)
            {
                licenseAuthenticaWindow.LA_ButtonSupportInfoEnable = false;
            }

            string fileName = "";

            try
            {
                string title = StrLang("サポート情報のエクスポート", "Export support information", "导出支持信息");
                bool? bSaveExecute = false;

                mainWindow.Dispatcher.Invoke(() =>
                {
                    // The default file name is psgd_log_ plus today's date as yyyyMMdd, ending in
                    // .zip. OverwritePrompt asks before replacing an existing file.
                    var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = title,
                        CheckFileExists = false,
                        CheckPathExists = false,
                        FilterIndex = 1,
                        RestoreDirectory = true,
                        FileName = "psgd_log_" + DateTime.Now.ToString("yyyyMMdd") + ".zip",
                        Filter = "Suport info arhcive (*.zip)|*.zip",
                        AddExtension = true,
                        DefaultExt = "zip",
                        OverwritePrompt = true
                    };

                    // Passing null gives the dialog no owner window.
                    bSaveExecute = saveFileDialog.ShowDialog(null);
                    if (bSaveExecute == true)
                    {
                        fileName = saveFileDialog.FileName;

                        if (licenseAuthenticaWindow != null)
                        {
                            licenseAuthenticaWindow.LA_UpdateMessage = StrLang("サポート情報をエクスポートしています", "Exporting support information.", "导出支持信息");
                        }
                    }
                });

                // Nothing more happens after a cancelled dialog, and perr stays NotErr.
                if (bSaveExecute == true)
                {
                    System.ServiceProcess.ServiceController _ctrl = new System.ServiceProcess.ServiceController("PsgdSvc");
                    if (_ctrl.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        perr = PsgdErr.NotExistPsgdsvcService;
                    }
                    else
                    {
                        string message;

                        // The export result decides the message. A failure appends the error name
                        // in brackets and passes orange and the warning flag to the result window;
                        // success shows the file path with blue.
                        perr = psgplateCommunication.m_SupportUtility.ExportSupportInfo(fileName);
                        System.Windows.Media.Color messageColor = System.Windows.Media.Colors.Blue;
                        bool isWarning = false;

                        if (perr != PsgdErr.NotErr)
                        {
                            Log.Write(LogLevels.LOG_WARNING, LogTypes.ERROR, perr, "ExportSupportInfo faild.");
                            message = StrLang("サポート情報のエクスポートできませんでした", "Failed to export support information.", "导出支持信息失败") + $"[{perr}]";
                            isWarning = true;
                            messageColor = System.Windows.Media.Colors.Orange;
                        }
                        else
                        {
                            message = StrLang("サポート情報をエクスポートしました", "Exported support information.", "支持信息导出完成") + "\n" + fileName;
                        }

                        // Clears the progress text and shows the result window on the main
                        // window's thread. Exceptions there are logged inside the lambda.
                        mainWindow.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                if (licenseAuthenticaWindow != null)
                                {
                                    licenseAuthenticaWindow.LA_UpdateMessage = "";
                                }

                                MessageWindow win = new MessageWindow(Env.ProductFullName, message, true, false, isWarning, messageColor);
                                win.Show();
                            }
                            catch (Exception e)
                            {
                                Log.WriteException(e.HResult, e);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                // Any exception clears the progress text, and no result window is shown in that
                // case.
                perr = PsgdErr.Non_Message_View;
                if (licenseAuthenticaWindow != null)
                {
                    licenseAuthenticaWindow.LA_UpdateMessage = "";
                }
            }

            if (licenseAuthenticaWindow != null)
            {
                licenseAuthenticaWindow.LA_ButtonSupportInfoEnable = true;
            }
            Log.Write(LogLevels.LOG_INFO, LogTypes.OUT, (int)perr);
        }

        /// <summary>
        /// Central license result handler. A null message means the caller supplies only a status:
        /// the handler builds the message from that status, tells the main window and stores the
        /// status in Env.LicenseStatus. A non-null message is used as it is and the status argument
        /// is ignored. In both cases the message goes to the main window and the service, and into
        /// the panel when it is open.
        /// </summary>
        private void LicenseMessageHandle(string licenseMessage, LicenseStatus licenseStatus)
        {
            Log.Write(LogLevels.LOG_INFO, LogTypes.IN);

            try
            {
                // Authorized and NoLicense give an empty message, Unauthorized and CanceledUsed
                // give the invalid-license text, and every other status gives the cannot-confirm
                // text.
                if (licenseMessage == null)
                {
                    ResourcesControl resourcesControl = new ResourcesControl();
                    if ((licenseStatus == LicenseStatus.Authorized) || (licenseStatus == LicenseStatus.NoLicense))
                    {
                        licenseMessage = "";
                    }
                    else if (licenseStatus == LicenseStatus.Unauthorized || licenseStatus == LicenseStatus.CanceledUsed)
                    {
                        licenseMessage = resourcesControl.GetResourcesText("LicenseInvalid");
                    }
                    else
                    {
                        licenseMessage = resourcesControl.GetResourcesText("CanNotConfirmLicense");
                    }

                    mainWindow.CheckLicenseToChangeStatus(licenseStatus, licenseMessage, false);
                    Env.LicenseStatus = licenseStatus;
                }

                mainWindow.ResultLicenseAuth = licenseMessage;

                // The service is told the current Env.LicenseStatus, not the argument. With a
                // non-null message it therefore receives whatever status was stored before.
                if (Settings.ModuleUpdateMode != ModuleUpdateMode.Disable)
                {
                    // Notify the license status to check the Container update.
                    psgplateCommunication.LicenseSatusChange(Convert.ToInt32(Env.LicenseStatus));
                }

                // set message to license authentication Panel.
                if (licenseAuthenticaWindow != null)
                {
                    licenseAuthenticaWindow.LA_Message = licenseMessage;
                    // A non-empty message is shown with the numeric license status appended as
                    // three digits; for example, status 5 becomes "[005]". An empty message
                    // collapses the message area.
                    if (string.IsNullOrEmpty(licenseAuthenticaWindow.LA_Message) == false)
                    {
                        licenseAuthenticaWindow.LA_MessageVisibility = Visibility.Visible;
                        licenseAuthenticaWindow.LA_Message = licenseAuthenticaWindow.LA_Message + "[" + Convert.ToInt32(Env.LicenseStatus).ToString("000") + "]";
                    }
                    else
                    {
                        licenseAuthenticaWindow.LA_MessageVisibility = System.Windows.Visibility.Collapsed;
                    }

                    // The Update module button is controlled in response to ModuleUpdateMode rewrite.
                    if (Settings.ModuleUpdateMode != ModuleUpdateMode.Disable)
                    {
                        // The module button flag is true only when there was no license message.
                        // The getter still applies its own rules when the flag is read.
                        EnableModuleUpdateButton = string.IsNullOrEmpty(licenseAuthenticaWindow.LA_Message) ? true : false;
                        licenseAuthenticaWindow.LA_ButtonUpdateMoudleEnable = EnableModuleUpdateButton;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }

            Log.Write(LogLevels.LOG_INFO, LogTypes.OUT);
        }

        /// <summary>
        /// Runs on a thread-pool thread each interval. It calls the main window's license check,
        /// routes the result through LicenseMessageHandle and logs any exception.
        /// </summary>
        private void LicenseAuthTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                string checkLicenseResult = mainWindow.LicenseAuth();
                LicenseMessageHandle(checkLicenseResult, LicenseStatus.CannotConfirm);

            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }

        }

        /// <summary>
        /// Holding either Shift key turns the save item into a clear of the saved icon positions. A
        /// return value of 0 from either call rebuilds the menu, so the Restore item's state
        /// follows the new mode.
        /// </summary>
        private void BackupDesktopIcon_Click(object sender, EventArgs e)
        {
            if ((Keyboard.IsKeyDown(Key.LeftShift) == true) || (Keyboard.IsKeyDown(Key.RightShift) == true))
            {
                // Clear processing backup icon position
                // Whether it is possible to register is done inside the method.
                if(mainWindow.ClearDesktopIconSettings(true) == 0)
                {
                    // Update the menu.
                    RefreshTrayContextMenu();
                }
            }
            else
            {
                // Save processing of desktop icon position
                // Whether it is possible to register is done inside the method.
                if (mainWindow.BackupDesktopIcon(true) == 0)
                {
                    // Update the menu.
                    RefreshTrayContextMenu();
                }
            }
        }

        /// <summary>
        /// Rebuilds the menu only when the restore call returns 0.
        /// </summary>
        private void RestoreDesktopIcon_Click(object sender, EventArgs e)
        {
            //Restore processing of desktop icon position
            if (mainWindow.RestoreDesktopIcon(true) == 0)
            {
                // Update the menu.
                RefreshTrayContextMenu();
            }
        }

        /// <summary>
        /// Disposing the designer container also disposes the tray icon it owns.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the tray icon inside components and loads its icon from the class resources under
        /// notifyIcon.Icon. It uses the product name for the tooltip and balloon text and makes the
        /// icon visible at once. Both constructors call this first, so notifyIcon exists before any
        /// handler is attached.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WpfNotifyIcon));
            notifyIcon = new System.Windows.Forms.NotifyIcon(components);
            notifyIcon.BalloonTipText = Env.ProductFullName;
            notifyIcon.Icon = (System.Drawing.Icon)resources.GetObject("notifyIcon.Icon");
            notifyIcon.Text = Env.ProductFullName;
            notifyIcon.Visible = true;
        }
    }
}
