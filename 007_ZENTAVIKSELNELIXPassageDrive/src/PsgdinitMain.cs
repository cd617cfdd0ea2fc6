/*
 * Runs a step-by-step setup wizard that prepares a user's remote-storage workspace at sign-in. The
 * owning window calls SetPage or NextPage to show a page, then PageControl, which runs
 * _PageControl for that page on a thread-pool thread. Each page has a PageN worker that does the
 * real work: checking the service and accounts, creating a workspace and migrating the user's
 * shell folders into it, choosing or switching a workspace, or setting up a one-time environment.
 * Each worker returns a PsgdErr into a StatusPageN field that starts at the sentinel
 * (PsgdErr)(-1). Button presses only raise Button_* flags, which the worker thread polls every 100
 * ms, and all dialogs and storyboards are driven through the window's Dispatcher. RemoteStorage
 * and PDUsers are created by Page0 and read by the later pages, so the title page has to run
 * first.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using System.Threading.Tasks;
using Microsoft.Win32;
using SELNELIXFramework.Interface;

using SELNELIXFramework.InterProcess;



namespace ZENTAVIK.SELNELIX.PassageDrive {
    /// <summary>
    /// A single instance is shared by the window, every page and dialog, and the worker thread that
    /// _PageControl runs on. It implements INotifyPropertyChanged so the pages can bind to its
    /// properties. It also implements IServiceRequest, and Page0 registers it as Env.ServiceRequest
    /// so that registry requests are forwarded to the service through it.
    /// </summary>
    public class PsgdinitMain : INotifyPropertyChanged, IServiceRequest {
        public bool DebugMode = false;
        /// <summary>
        /// When true, several steps are skipped so the wizard can run without the service. These
        /// are the liveness and readiness checks, the service protect, unprotect and reload calls,
        /// and the Commit step of the data migration.
        /// </summary>
        public bool DevelopMode = false;
        /// <summary>
        /// The owning window. Its Dispatcher runs every UI action started from the worker thread,
        /// and its Frame_Base hosts the pages, so it must be set before any other member is used.
        /// </summary>
        PsgdinitMainWindow parent;
        /// <summary>
        /// Holds the result of CheckServiceAlive in Page0. It stays false in DevelopMode because
        /// the check is not made.
        /// </summary>
        private bool ServiceAlive = false;
        /// <summary>
        /// The number of attempts made by SaveRemoteStorageAccountInfo, SaveWorkspaceInfo and
        /// SaveUserInfo, with a 100 ms wait after each failed attempt.
        /// </summary>
        private const int RetryNum = 3;
        /// <summary>
        /// Set outside this class when the title animation ends. The title branch of _PageControl
        /// checks it every 100 ms and does not read StatusPage0 until it becomes true.
        /// </summary>
        public bool Storyboard_StartTitle_Complete = false;
        /// <summary>
        /// The account collection built in Page0 for the configured workspace type. It is null
        /// until Page0 runs; the later pages, SetWarkspace and the list helpers all look accounts
        /// up in it by id.
        /// </summary>
        IRemoteStorage RemoteStorage = null;
        /// <summary>
        /// The stored user list loaded in Page0. Me is the signed-in user whose environment,
        /// workspace and shell folders the pages change.
        /// </summary>
        Users PDUsers = null;
        /// <summary>
        /// Created in Page0 only when the stored list has no entry for the current user. Adding it
        /// makes Page0 save the list instead of resetting the user's shell folders.
        /// </summary>
        IUserInfo SigninUser = null;
        /// <summary>
        /// Copied from the user's Migrated flag in Page0, or forced to true when
        /// InitUserdataNotMigrated is 0. In multi-workspace mode it decides whether accounts are
        /// checked against the creation limit or for usable workspaces.
        /// </summary>
        public bool Migrated = false;
        /// <summary>
        /// Becomes true only after Page2 migrates data in this run. Page4 uses it to decide whether
        /// to copy the migrated workspace folder and which mode the cached-file scan runs in.
        /// </summary>
        bool MigratedThistime = false;
        /// <summary>
        /// The message dialog opened by ShowMessage and closed by CloseMessage, both on the
        /// dispatcher.
        /// </summary>
        MessageWindow msg = null;
        /// <summary>
        /// The workspace edit dialog opened by ShowWSEditDialog and closed by CloseWSEditDialog on
        /// the dispatcher.
        /// </summary>
        WSEditWindow editwnd = null;
        /// <summary>
        /// The account picked on the input page for the new workspace. Page2 creates the workspace
        /// in it, and Page4 compares its tenant with the switched account's tenant.
        /// </summary>
        IRemoteStorageAccount NewWSODA = null;
        /// <summary>
        /// Built from the input fields once CheckWorkspaceDir passes. Page2 adds it to the
        /// account's workspace list only after the migration succeeds.
        /// </summary>
        WorkspaceInfo NewWS = null;
        /// <summary>
        /// The list window opened from the input page. A non-null value means it is open, which
        /// stops the WSLIST button from opening a second one.
        /// </summary>
        WSListWindow wslist = null;
        /// <summary>
        /// The account chosen on the selection page, or RemoteStorage[0] when no choice is needed.
        /// Page4 builds its cached-file log from this account.
        /// </summary>
        public IRemoteStorageAccount SelectedRemoteStorageAccount = null;
        /// <summary>
        /// The workspace resolved by GetSelectedWorkspaceInfo or picked by AutomaticModeSetting
        /// before SelectEnv is called.
        /// </summary>
        public WorkspaceInfo SelectedWorkspaceInfo = null;
        /// <summary>
        /// A display label for the workspace type, set in the constructor. It is used only in
        /// Page0's first-logon log text.
        /// </summary>
        string workspacetypename;
        /// <summary>
        /// Set by CheckAdminUser in Page0. After the title page, an admin run ends the app instead
        /// of moving on to the workspace pages.
        /// </summary>
        public bool AdminUser = false;
        /// <summary>
        /// The packed page, control and status code from CreateLastStatusNum. It is set whenever a
        /// page ends with an error.
        /// </summary>
        public int LastStatus = 0;
        /// <summary>
        /// Set by the one-time branch of _PageControl. The flag marks that the one-time page ran,
        /// and Status_OneTime holds the control-loop error if there is one, otherwise the page
        /// result.
        /// </summary>
        public bool LstEnv_OneTime = false;
        public PsgdErr Status_OneTime = PsgdErr.EPSGD_SUCCESS;

        /// <summary>
        /// Bound by the pages' buttons. Each press passes its string parameter to ButtonClick.
        /// </summary>
        public ICommand ButtonCommand { get; set; }
        /// <summary>
        /// These flags are raised by ButtonClick on the dispatcher and are polled and cleared by
        /// _PageControl on the worker thread. They are the only path from a button press to the
        /// page logic.
        /// </summary>
        bool Button_OK { get; set; } = false;
        bool Button_WSList { get; set; } = false;
        bool Button_WSEdit { get; set; } = false;
        bool Button_WSEdit_OK { get; set; } = false;
        bool Button_WSEdit_Cancel { get; set; } = false;
        bool Button_MessageOK { get; set; } = false;
        /// <summary>
        /// True in single-workspace mode when more than one account exists. It keeps the selection
        /// page from being skipped so the user can pick an account.
        /// </summary>
        public bool IsMultiAccount { get; set; } = false;

        /// <summary>
        /// Holds -1 until SetPage runs. The account and workspace selection setters act only while
        /// it equals SelectWS.
        /// </summary>
        public int PageIndex { get; set; } = -1;
        /// <summary>
        /// The default page font. The constructor replaces it with Settings.InitFont when that
        /// setting is not empty.
        /// </summary>
        public string InitFont { get; set; } = "Yu Gothic UI";
        /// <summary>
        /// The value (PsgdErr)(-1) means the page worker has not produced a result yet, and
        /// _PageControl waits while a field holds it. On an error, the control-loop error is added
        /// shifted left by 8 bits, so the stored value may not match any defined PsgdErr.
        /// </summary>
        public PsgdErr StatusPage0 = (PsgdErr)(-1);
        public PsgdErr StatusPage1 = (PsgdErr)(-1);
        public PsgdErr StatusPage2 = (PsgdErr)(-1);
        public PsgdErr StatusPage3 = (PsgdErr)(-1);
        public PsgdErr StatusPage4 = (PsgdErr)(-1);
        public PsgdErr StatusPage100 = (PsgdErr)(-1);

        /// <summary>
        /// Rows are indexed by use. Row 1 holds the five input-page validation texts, row 2 the
        /// create failure, row 4 the switch failure, row 5 the one-time failure and row 6 the
        /// generic "cannot continue" text; rows 0 and 3 are blank. InitializeMultiLanguage swaps in
        /// another table with the same layout for English or Chinese.
        /// </summary>
        string[,] Messages = new string[,]{
            { "", "", "", "", "" },
            { "ワークスペース名及びフォルダー名は必須です。",
              "フォルダー名に使用できない文字が含まれています。",
              "同名のワークスペース名が存在します。",
              "同名のフォルダーが存在します。",
              "ワークスペースフォルダーが作成できません。" },
            { "ワークスペースの作成に失敗しました。\nワークスペースの作成が完了するまで " + Env.ProductShortName + " は利用できません。",
              "",
              "",
              "",
              "" },
            { "", "", "", "", "" },
            { "ワークスペースの切り替えに失敗しました。",
              "",
              "",
              "",
              "" },
            { "ワンタイムワークワークスペースは利用できません。",
              "",
              "",
              "",
              "" },
            { Env.ProductShortName + "は処理を継続できません。",
              "",
              "",
              "",
              "" }
        };

        /// <summary>
        /// The brush for the message dialog. ShowMessage sets it to red for errors and to dark
        /// orange for missing input.
        /// </summary>
        private Brush _MessageDlgColor = new SolidColorBrush(System.Windows.Media.Colors.Lime);
        public Brush MessageDlgColor {
            get { return _MessageDlgColor; }
            set { _MessageDlgColor = value; NotifyPropertyChanged("MessageDlgColor"); }
        }

        string _MessageDlgTextm = null;
        public string MessageDlgText {
            get { return _MessageDlgTextm; }
            set { _MessageDlgTextm = value; NotifyPropertyChanged("MessageDlgText"); }
        }

        /// <summary>
        /// The accounts offered in the pages' account pickers. CheckSystemRequirements refills it
        /// with accounts that pass the basic account check, and Page3 refills it with accounts that
        /// also have usable workspaces.
        /// </summary>
        ObservableCollection<RemoteStorageItem> _OnedriveItems;
        public ObservableCollection<RemoteStorageItem> OnedriveItems {
            get { return _OnedriveItems; }
            set { _OnedriveItems = value; NotifyPropertyChanged("OnedriveItems"); }
        }
        /// <summary>
        /// The workspaces of one account, refilled by SetWarkspaceList. The selection setter and
        /// Page3 read its first entry to preselect a workspace.
        /// </summary>
        ObservableCollection<WorkspaceItem> _WorkspaceItems;
        public ObservableCollection<WorkspaceItem> WorkspaceItems {
            get { return _WorkspaceItems; }
            set { _WorkspaceItems = value; NotifyPropertyChanged("WorkspaceItems"); }
        }


        /// <summary>
        /// The account id picked on the input page. Page1 preselects the first listed account.
        /// </summary>
        string _InputOnedrive_SelectedItem = null;
        public string InputOnedrive_SelectedItem {
            get { return _InputOnedrive_SelectedItem; }
            set { _InputOnedrive_SelectedItem = value; NotifyPropertyChanged("InputOnedrive_SelectedItem"); }
        }
        string _InputWorkspaceName = null;
        public string InputWorkspaceName {
            get { return _InputWorkspaceName; }
            set { _InputWorkspaceName = value; NotifyPropertyChanged("InputWorkspaceName");
                // Every change regenerates the folder name as the workspace name, a hyphen and the
                // computer name, passed through RemoveInvalidFileNameChars. For the name "Sales"
                // on computer "PC01" the input is "Sales-PC01". A manual edit of
                // InputWorkspaceDirName lasts only until the name changes again.
                InputWorkspaceDirName = Utility.RemoveInvalidFileNameChars(_InputWorkspaceName + "-" + Env.Computer.Name);
            }
        }
        string _InputWorkspaceDescription = null;
        public string InputWorkspaceDescription {
            get { return _InputWorkspaceDescription; }
            set { _InputWorkspaceDescription = value; NotifyPropertyChanged("InputWorkspaceDescription"); }
        }
        string _InputWorkspaceDirName = null;
        public string InputWorkspaceDirName {
            get { return _InputWorkspaceDirName; }
            set { _InputWorkspaceDirName = value; NotifyPropertyChanged("InputWorkspaceDirName"); }
        }

        string _WSList_OnedriveSelectedItem = null;
        public string WSList_OnedriveSelectedItem {
            get { return _WSList_OnedriveSelectedItem; }
            // Setting this reloads WorkspaceItems for that account with ignoremax true. The list
            // window therefore shows every workspace, not just the number allowed by the display
            // limit.
            set { _WSList_OnedriveSelectedItem = value; NotifyPropertyChanged("WSList_OnedriveSelectedItem"); SetWarkspaceList(WSList_OnedriveSelectedItem, true); }
        }

        string _EditWorkspaceName = null;
        public string EditWorkspaceName {
            get { return _EditWorkspaceName; }
            set { _EditWorkspaceName = value; NotifyPropertyChanged("EditWorkspaceName"); }
        }
        string _EditWorkspaceDescription = null;
        public string EditWorkspaceDescription {
            get { return _EditWorkspaceDescription; }
            set { _EditWorkspaceDescription = value; NotifyPropertyChanged("EditWorkspaceDescription"); }
        }

        string _Onedrive_SelectedItem = null;
        public string Onedrive_SelectedItem {
            get { return _Onedrive_SelectedItem; }
            set {
                _Onedrive_SelectedItem = value; NotifyPropertyChanged("Onedrive_SelectedItem");
                // On the selection page in multi-workspace mode, changing the account reloads its
                // workspaces and selects the first one. A caller that wants another workspace must
                // set Workspace_SelectedItem after this, as Page3 does.
                if (PageIndex == (int)PsgdInitPageNo.SelectWS && Env.WorkspaceModeType == WorkspaceModeType.Multi) {
                    SetWarkspaceList(_Onedrive_SelectedItem, false);
                    if (WorkspaceItems.Count > 0) {
                        Workspace_SelectedItem = WorkspaceItems[0].Id;
                    }
                }
            }
        }
        string _Workspace_SelectedItem = null;
        public string Workspace_SelectedItem {
            get { return _Workspace_SelectedItem; }
            set {
                _Workspace_SelectedItem = value; NotifyPropertyChanged("Workspace_SelectedItem");
                // On the selection page, each change copies the matching description into
                // WorkspaceDescription through SetWarkspaceDesc.
                if (PageIndex == (int)PsgdInitPageNo.SelectWS) {
                    SetWarkspaceDesc(_Workspace_SelectedItem);
                }
            }
        }

        string _WorkspaceDescription = null;
        public string WorkspaceDescription {
            get { return _WorkspaceDescription; }
            set { _WorkspaceDescription = value; NotifyPropertyChanged("WorkspaceDescription"); }
        }
        /// <summary>
        /// Two visibility toggles on the switch page. _PageControl hides the first and shows the
        /// second once Page4 has returned.
        /// </summary>
        Visibility _ChangeWS_Info1 = System.Windows.Visibility.Visible;
        public Visibility ChangeWS_Info1 {
            get { return _ChangeWS_Info1; }
            set { _ChangeWS_Info1 = value; NotifyPropertyChanged("ChangeWS_Info1"); }
        }
        Visibility _ChangeWS_Info2 = System.Windows.Visibility.Hidden;
        public Visibility ChangeWS_Info2 {
            get { return _ChangeWS_Info2; }
            set { _ChangeWS_Info2 = value; NotifyPropertyChanged("ChangeWS_Info2"); }
        }

        /// <summary>
        /// Page3 clears these three flags in single-workspace mode, where only the account is
        /// chosen and AutomaticModeSetting picks the workspace.
        /// </summary>
        bool _WorkspaceItems_Enable = true;
        public bool WorkspaceItems_Enable {
            get { return _WorkspaceItems_Enable; }
            set { _WorkspaceItems_Enable = value; NotifyPropertyChanged("WorkspaceItems_Enable"); }
        }
        bool _WSEDITButton_Enable = true;
        public bool WSEDITButton_Enable {
            get { return _WSEDITButton_Enable; }
            set { _WSEDITButton_Enable = value; NotifyPropertyChanged("WSEDITButton_Enable"); }
        }
        bool _WorkspaceDescription_Enable = true;
        public bool WorkspaceDescription_Enable {
            get { return _WorkspaceDescription_Enable; }
            set { _WorkspaceDescription_Enable = value; NotifyPropertyChanged("WorkspaceDescription_Enable"); }
        }
        /// <summary>
        /// Read once per run by GetAndDeleteControlUserMode in Page0. DISABLE makes Page0 report
        /// CFWP_3 and makes the title page end the app.
        /// </summary>
        public ControlUserMode ControlUserMode = ControlUserMode.ENABLE;

        /// <summary>
        /// A Win32 call that redirects a known folder. SetShellFolder passes flags 0 and a zero
        /// token, which targets the current user, and compares the returned HRESULT with S_OK.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHSetKnownFolderPath")]
        public static extern int SHSetKnownFolderPath(
            ref Guid folderId,
            uint flags,
            IntPtr token,
            [In][MarshalAs(UnmanagedType.LPWStr)]
            string path);

        /// <summary>
        /// A shell change notification, sent by RefreshExplorerPolicy after folder and policy
        /// changes.
        /// </summary>
        [DllImport("Shell32.dll")]
        public static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// KNOWNFOLDERID values by name for SHSetKnownFolderPath. SetShellFolder reads Downloads,
        /// SavedGames, Contacts, Desktop, Favorites, Music, Pictures, Videos and Documents, plus
        /// ThisPCDesktopFolder and the Local* entries as second ids.
        /// </summary>
        public static class KnownFolder
        {
            public static Guid AddNewPrograms = new Guid("de61d971-5ebc-4f02-a3a9-6c82895e5c04");
            public static Guid AdminTools = new Guid("724EF170-A42D-4FEF-9F26-B60E846FBA4F");
            public static Guid AppUpdates = new Guid("a305ce99-f527-492b-8b1a-7e76fa98d6e4");
            public static Guid CDBurning = new Guid("9E52AB10-F80D-49DF-ACB8-4330F5687855");
            public static Guid ChangeRemovePrograms = new Guid("df7266ac-9274-4867-8d55-3bd661de872d");
            public static Guid CommonAdminTools = new Guid("D0384E7D-BAC3-4797-8F14-CBA229B392B5");
            public static Guid CommonOEMLinks = new Guid("C1BAE2D0-10DF-4334-BEDD-7AA20B227A9D");
            public static Guid CommonPrograms = new Guid("0139D44E-6AFE-49F2-8690-3DAFCAE6FFB8");
            public static Guid CommonStartMenu = new Guid("A4115719-D62E-491D-AA7C-E74B8BE3B067");
            public static Guid CommonStartup = new Guid("82A5EA35-D9CD-47C5-9629-E15D2F714E6E");
            public static Guid CommonTemplates = new Guid("B94237E7-57AC-4347-9151-B08C6C32D1F7");
            public static Guid ComputerFolder = new Guid("0AC0837C-BBF8-452A-850D-79D08E667CA7");
            public static Guid ConflictFolder = new Guid("4bfefb45-347d-4006-a5be-ac0cb0567192");
            public static Guid ConnectionsFolder = new Guid("6F0CD92B-2E97-45D1-88FF-B0D186B8DEDD");
            public static Guid Contacts = new Guid("56784854-C6CB-462b-8169-88E350ACB882");
            public static Guid ControlPanelFolder = new Guid("82A74AEB-AEB4-465C-A014-D097EE346D63");
            public static Guid Cookies = new Guid("2B0F765D-C0E9-4171-908E-08A611B84FF6");
            public static Guid Desktop = new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
            public static Guid Documents = new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
            public static Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            public static Guid Favorites = new Guid("1777F761-68AD-4D8A-87BD-30B759FA33DD");
            public static Guid Fonts = new Guid("FD228CB7-AE11-4AE3-864C-16F3910AB8FE");
            public static Guid Games = new Guid("CAC52C1A-B53D-4edc-92D7-6B2E8AC19434");
            public static Guid GameTasks = new Guid("054FAE61-4DD8-4787-80B6-090220C4B700");
            public static Guid History = new Guid("D9DC8A3B-B784-432E-A781-5A1130A75963");
            public static Guid InternetCache = new Guid("352481E8-33BE-4251-BA85-6007CAEDCF9D");
            public static Guid InternetFolder = new Guid("4D9F7874-4E0C-4904-967B-40B0D20C3E4B");
            public static Guid Libraries = new Guid("1B3EA5DC-B587-4786-B4EF-BD1DC332AEAE");
            public static Guid Links = new Guid("bfb9d5e0-c6a9-404c-b2b2-ae6db6af4968");
            public static Guid LocalAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
            public static Guid LocalAppDataLow = new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16");
            public static Guid LocalizedResourcesDir = new Guid("2A00375E-224C-49DE-B8D1-440DF7EF3DDC");
            public static Guid Music = new Guid("4BD8D571-6D19-48D3-BE97-422220080E43");
            public static Guid NetHood = new Guid("C5ABBF53-E17F-4121-8900-86626FC2C973");
            public static Guid NetworkFolder = new Guid("D20BEEC4-5CA8-4905-AE3B-BF251EA09B53");
            public static Guid OriginalImages = new Guid("2C36C0AA-5812-4b87-BFD0-4CD0DFB19B39");
            public static Guid PhotoAlbums = new Guid("69D2CF90-FC33-4FB7-9A0C-EBB0F0FCB43C");
            public static Guid Pictures = new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB");
            public static Guid Playlists = new Guid("DE92C1C7-837F-4F69-A3BB-86E631204A23");
            public static Guid PrintersFolder = new Guid("76FC4E2D-D6AD-4519-A663-37BD56068185");
            public static Guid PrintHood = new Guid("9274BD8D-CFD1-41C3-B35E-B13F55A758F4");
            public static Guid Profile = new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173");
            public static Guid ProgramData = new Guid("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97");
            public static Guid ProgramFiles = new Guid("905e63b6-c1bf-494e-b29c-65b732d3d21a");
            public static Guid ProgramFilesX64 = new Guid("6D809377-6AF0-444b-8957-A3773F02200E");
            public static Guid ProgramFilesX86 = new Guid("7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E");
            public static Guid ProgramFilesCommon = new Guid("F7F1ED05-9F6D-47A2-AAAE-29D317C6F066");
            public static Guid ProgramFilesCommonX64 = new Guid("6365D5A7-0F0D-45E5-87F6-0DA56B6A4F7D");
            public static Guid ProgramFilesCommonX86 = new Guid("DE974D24-D9C6-4D3E-BF91-F4455120B917");
            public static Guid Programs = new Guid("A77F5D77-2E2B-44C3-A6A2-ABA601054A51");
            public static Guid Public = new Guid("DFDF76A2-C82A-4D63-906A-5644AC457385");
            public static Guid PublicDesktop = new Guid("C4AA340D-F20F-4863-AFEF-F87EF2E6BA25");
            public static Guid PublicDocuments = new Guid("ED4824AF-DCE4-45A8-81E2-FC7965083634");
            public static Guid PublicDownloads = new Guid("3D644C9B-1FB8-4f30-9B45-F670235F79C0");
            public static Guid PublicGameTasks = new Guid("DEBF2536-E1A8-4c59-B6A2-414586476AEA");
            public static Guid PublicMusic = new Guid("3214FAB5-9757-4298-BB61-92A9DEAA44FF");
            public static Guid PublicPictures = new Guid("B6EBFB86-6907-413C-9AF7-4FC2ABF07CC5");
            public static Guid PublicVideos = new Guid("2400183A-6185-49FB-A2D8-4A392A602BA3");
            public static Guid QuickLaunch = new Guid("52a4f021-7b75-48a9-9f6b-4b87a210bc8f");
            public static Guid Recent = new Guid("AE50C081-EBD2-438A-8655-8A092E34987A");
            public static Guid RecycleBinFolder = new Guid("B7534046-3ECB-4C18-BE4E-64CD4CB7D6AC");
            public static Guid ResourceDir = new Guid("8AD10C31-2ADB-4296-A8F7-E4701232C972");
            public static Guid RoamingAppData = new Guid("3EB685DB-65F9-4CF6-A03A-E3EF65729F3D");
            public static Guid SampleMusic = new Guid("B250C668-F57D-4EE1-A63C-290EE7D1AA1F");
            public static Guid SamplePictures = new Guid("C4900540-2379-4C75-844B-64E6FAF8716B");
            public static Guid SamplePlaylists = new Guid("15CA69B3-30EE-49C1-ACE1-6B5EC372AFB5");
            public static Guid SampleVideos = new Guid("859EAD94-2E85-48AD-A71A-0969CB56A6CD");
            public static Guid SavedGames = new Guid("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4");
            public static Guid SavedSearches = new Guid("7d1d3a04-debb-4115-95cf-2f29da2920da");
            public static Guid SEARCH_CSC = new Guid("ee32e446-31ca-4aba-814f-a5ebd2fd6d5e");
            public static Guid SEARCH_MAPI = new Guid("98ec0e18-2098-4d44-8644-66979315a281");
            public static Guid SearchHome = new Guid("190337d1-b8ca-4121-a639-6d472d16972a");
            public static Guid SendTo = new Guid("8983036C-27C0-404B-8F08-102D10DCFD74");
            public static Guid SidebarDefaultParts = new Guid("7B396E54-9EC5-4300-BE0A-2482EBAE1A26");
            public static Guid SidebarParts = new Guid("A75D362E-50FC-4fb7-AC2C-A8BEAA314493");
            public static Guid SkyDriveDocuments = new Guid("24D89E24-2F19-4534-9DDE-6A6671FBB8FE");
            public static Guid SkyDrivePictures = new Guid("339719B5-8C47-4894-94C2-D8F77ADD44A6");
            public static Guid StartMenu = new Guid("625B53C3-AB48-4EC1-BA1F-A1EF4146FC19");
            public static Guid Startup = new Guid("B97D20BB-F46A-4C97-BA10-5E3608430854");
            public static Guid SyncManagerFolder = new Guid("43668BF8-C14E-49B2-97C9-747784D784B7");
            public static Guid SyncResultsFolder = new Guid("289a9a43-be44-4057-a41b-587a76d7e7f9");
            public static Guid SyncSetupFolder = new Guid("0F214138-B1D3-4a90-BBA9-27CBC0C5389A");
            public static Guid System = new Guid("1AC14E77-02E7-4E5D-B744-2EB1AE5198B7");
            public static Guid SystemX86 = new Guid("D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27");
            public static Guid Templates = new Guid("A63293E8-664E-48DB-A079-DF759E0509F7");
            public static Guid TreeProperties = new Guid("5b3749ad-b49f-49c1-83eb-15370fbd4882");
            public static Guid UserProfiles = new Guid("0762D272-C50A-4BB0-A382-697DCD729B80");
            public static Guid UsersFiles = new Guid("f3ce0f7c-4901-4acc-8648-d5d44b04ef8f");
            public static Guid Videos = new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC");
            public static Guid Windows = new Guid("F38BF404-1D43-42F2-9305-67DE0B28FC23");
            public static Guid TDObjects = new Guid("31C0DD25-9439-4F12-BF41-7FF4EDA38722");
            public static Guid ThisPCDesktopFolder = new Guid("754AC886-DF64-4CBA-86B5-F7FBF4FBCEF5");
            public static Guid LocalDocuments = new Guid("f42ee2d3-909f-4907-8871-4c22fc0bf756");
            public static Guid LocalDownloads = new Guid("7d83ee9b-2244-4e70-b1f5-5393042af1e4");
            public static Guid LocalMusic = new Guid("a0c69a99-21c8-4671-8703-7934162fcf1d");
            public static Guid LocalPictures = new Guid("0ddd015d-b06c-45d5-8c4c-f59713854639");
            public static Guid LocalVideos = new Guid("35286a68-3c57-41a1-bbb1-0eae73d76c95");
        }
            public const int S_OK = 0;
        /// <summary>
        /// The longest time GetFormatState waits for the drive format to finish: 5 × 60 × 1000 =
        /// 300,000 ms.
        /// </summary>
        private static int FormatWaitTime = 5 * 60 * 1000;
        /// <summary>
        /// These two fields are shared between GetFormatState and FormatCompletedEventHandler. The
        /// handler writes the status before it signals the event, so the waiter reads the new
        /// status when it wakes.
        /// </summary>
        private ManualResetEvent _formatEvent;
        private FormatResult _formatStatus;


        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void NotifyPropertyChanged(string name) {
            if (PropertyChanged!=null) {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        /// A busy flag. Each assignment posts CommandManager.InvalidateRequerySuggested to the
        /// dispatcher so command buttons re-query their state, then blocks the assigning thread for
        /// 250 ms.
        /// </summary>
        bool Processing {
            get {
                return _Processing;
            }
            set {
                _Processing = value;
                parent.Dispatcher.BeginInvoke(new Action(() =>
                    CommandManager.InvalidateRequerySuggested()
                ));
                Task.Delay(250).Wait();
            }
        }
        bool _Processing = false;
        bool CanProcessing() {
            return !Processing;
        }

        /// <summary>
        /// Maps a command parameter, compared case-insensitively, to one Button_* flag. The worker
        /// thread sees the flag on its next 100 ms poll and clears it. WSLIST_OK is handled here
        /// directly by closing the list window, and an unknown parameter changes nothing. The work
        /// is posted to the dispatcher and awaited, and Processing is reset inside that posted
        /// action.
        /// </summary>
        public async void ButtonClick(string _param) {
            // This is set before posting, so the setter's 250 ms block runs on the thread that
            // called ButtonClick.
            Processing = true;
            await parent.Dispatcher.BeginInvoke(new Action(() => {
                PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
                Log.Write(LogLevels.Level2, LogTypes.Start, 0, "Parameter[" + _param + "]", "ButtonClick");
                try {
                    if (String.Compare(_param, "OK", true) == 0) {
                        Button_OK = true;
                    } else if (String.Compare(_param, "WSLIST", true) == 0) {
                        Button_WSList = true;
                    } else if (String.Compare(_param, "WSEDIT", true) == 0) {
                        Button_WSEdit = true;
                    } else if (String.Compare(_param, "WSEDIT_OK", true) == 0) {
                        Button_WSEdit_OK = true;
                    } else if (String.Compare(_param, "WSEDIT_CANCEL", true) == 0) {
                        Button_WSEdit_Cancel = true;
                    } else if (String.Compare(_param, "WSLIST_OK", true) == 0) {
                        // Clearing wslist after closing it lets the input page open a new list
                        // window on the next WSLIST press.
                        wslist.Close();
                        wslist = null;
                    } else if (String.Compare(_param, "MESSAGE_OK", true) == 0) {
                        Button_MessageOK = true;
                    }
                } catch (Exception e) {
                    Log.WriteException(e.HResult, e, "ButtonClick");
                    perr = PsgdErr.EPSGD_INTERNAL_8C;
                }
                Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "ButtonClick");
                Processing = false;
            }));
        }
        /// <summary>
        /// Only prepares bindings, the font and the message texts; Page0 builds the accounts and
        /// users later. Errors are logged and swallowed because a constructor cannot return a
        /// status.
        /// </summary>
        public PsgdinitMain(PsgdinitMainWindow _parent) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "PsgdinitMain");
            try {
                parent = _parent;
                ButtonCommand = new DelegateCommand<string>(ButtonClick);
                if (string.IsNullOrEmpty(Settings.InitFont) == false) {
                    InitFont = Settings.InitFont;
                }
                // This runs before any page is shown, so Messages already holds the chosen
                // language's texts when the first dialog appears.
                InitializeMultiLanguage();

                switch (Env.WorkspaceType) {
                    // The default label shares the first case, so any other workspace type,
                    // including AlwaysOnetime, is labelled "OneDrive".
                    default:
                    case WorkspaceType.OneDrive:
                        workspacetypename = "OneDrive";
                        break;
                    case WorkspaceType.WorkFolders:
                        workspacetypename = "Work Folders";
                        break;
                    case WorkspaceType.BoxDrive:
                        workspacetypename = "Box Drive";
                        break;
                }
                // The collections are created here because the selection setters and Page1 index
                // into them before Page0 or Page3 refill them.
                OnedriveItems = new ObservableCollection<RemoteStorageItem>();
                WorkspaceItems = new ObservableCollection<WorkspaceItem>();
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "PsgdinitMain");
                perr = PsgdErr.EPSGD_INTERNAL_98;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "PsgdinitMain");
        }
        /// <summary>
        /// Accepts pages from Title through ChangeWS, plus ChangeOnetimeEnv. Any other number
        /// returns success without moving. The page's setup worker (Page1 or Page3) runs
        /// synchronously inside _SetPage, so its StatusPage field is set before PageControl starts
        /// the page loop.
        /// </summary>
        public PsgdErr SetPage(int _page) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, _page, null, "SetPage");
            try {
                if ((_page >= (int)PsgdInitPageNo.Title && _page <= (int)PsgdInitPageNo.ChangeWS)
                   || _page == (int)PsgdInitPageNo.ChangeOnetimeEnv) {
                    PageIndex = _page;
                    perr = _SetPage();
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SetPage");
                perr = PsgdErr.EPSGD_INTERNAL_99;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "SetPage");
            return perr;
        }
        /// <summary>
        /// Builds the page object for PageIndex, runs that page's synchronous setup on the calling
        /// thread, and navigates the window's frame to the page.
        /// </summary>
        private PsgdErr _SetPage() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, string.Format("Page[{0}]", PageIndex), "_SetPage");
            try {
                Page page = null;
                switch (PageIndex) {
                    case (int)PsgdInitPageNo.Title:
                        page = new Page_Title(this);
                        break;
                    case (int)PsgdInitPageNo.InputWS:
                        // Clears presses left over from an earlier page, so the input loop does
                        // not act on them as soon as it starts.
                        Button_OK = Button_WSList = false;
                        page = new Page_InputWS(this);
                        StatusPage1 = Page1();
                        break;
                    case (int)PsgdInitPageNo.CreateWS:
                        page = new Page_CreateWS(this);
                        break;
                    case (int)PsgdInitPageNo.SelectWS:
                        // In single-workspace mode with one account there is nothing to choose.
                        // The method returns without navigating, and the SelectWS branch of
                        // _PageControl picks the account by itself.
                        if (Env.WorkspaceModeType == WorkspaceModeType.Single && IsMultiAccount == false) {
                            return perr;
                        }
                        // Clears any earlier OK press before the selection loop starts polling.
                        Button_OK = false;
                        page = new Page_SelectWS(this);
                        // Page3 fills the pickers and, through the selection setters, the first
                        // selection. PageIndex is already SelectWS, so those setters take effect.
                        StatusPage3 = Page3();
                        break;
                    case (int)PsgdInitPageNo.ChangeWS:
                        page = new Page_ChangeWS(this);
                        break;
                    case (int)PsgdInitPageNo.ChangeOnetimeEnv:
                        page = new Page_ChangeOnetimeEnv(this);
                        break;
                }
                page.ShowsNavigationUI = true;
                parent.Frame_Base.Navigate(page);
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "_SetPage");
                perr = PsgdErr.EPSGD_INTERNAL_99;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "_SetPage");
            return perr;
        }
        /// <summary>
        /// Moves to PageIndex + 1 under the same range rule as SetPage. Stepping past ChangeWS
        /// works only if the next number is ChangeOnetimeEnv; otherwise the method returns success
        /// and the page stays where it is.
        /// </summary>
        public PsgdErr NextPage() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            int pageindex = PageIndex + 1;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "NextPage");
            try {
                if ((pageindex >= (int)PsgdInitPageNo.Title && pageindex <= (int)PsgdInitPageNo.ChangeWS)
                   || pageindex == (int)PsgdInitPageNo.ChangeOnetimeEnv) {
                    PageIndex++;
                    perr = _SetPage();
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "NextPage");
                perr = PsgdErr.EPSGD_INTERNAL_8F;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "NextPage");
            return perr;
        }
        public void PageControl() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "PageControl");
            try {
                // Starts the current page's logic on a thread-pool thread and returns at once.
                // PageIndex is read here, so a later SetPage does not change which branch runs.
                // This catch only covers the scheduling, because _PageControl logs its own
                // failures.
                Task.Run(() => _PageControl(PageIndex));
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "PageControl");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "PageControl");
        }
        /// <summary>
        /// Runs one page's worker and user loop on a background thread. It waits for results and
        /// button flags by polling, shows messages through the dispatcher, and records the outcome
        /// in the volatile InitResult key. Success clears the key and failure writes it, and the
        /// method ends by starting the window's page-exit or end-app storyboard. Errors from the
        /// page worker go into StatusPageN; errors found by the loop itself go into the local perr.
        /// </summary>
        public void _PageControl(int _page) {
            // Returns true when the configuration supplies its own account message for one of
            // these four errors, so the generic "cannot continue" dialog is skipped. With
            // SystemSpecifyErrorMessages off or a blank account message it returns false.
            bool IsCheckSpecifyError(PsgdErr check) {
                if (Settings.SystemSpecifyErrorMessages
                    && (check == PsgdErr.EPSGD_CFWP_22
                    || check == PsgdErr.EPSGD_CFWP_23
                    || check == PsgdErr.EPSGD_CFWP_69
                    || check == PsgdErr.EPSGD_CFWP_1F)
                    && string.IsNullOrWhiteSpace(Settings.SystemOneDriveAccountMessage) == false) {
                    return true;
                }
                return false;
            }
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, string.Format("Page[{0}]", PageIndex), "_PageControl");
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            try {
                switch (_page) {
                    case (int)PsgdInitPageNo.Title:
                        // Page0 runs on this thread. The loop below then waits for the title
                        // animation to finish, plus a further 2 seconds, so the title stays
                        // visible at least that long.
                        StatusPage0 = Page0();
                        while (Storyboard_StartTitle_Complete == false) {
                            System.Threading.Thread.Sleep(100);
                        }
                        Wait(2000);

                        // StatusPage0 was assigned synchronously above, so this loop ends at once
                        // unless Page0 itself returned the sentinel.
                        while (StatusPage0 == (PsgdErr)(-1)) {
                            Wait(100);
                        }

                        // Because && binds tighter than ||, the dialog shows when StatusPage0 is a
                        // failure valued at or above EPSGD_INTERNAL_0A other than CFWP_AE and
                        // CFWP_B1, or when perr failed. Codes valued below EPSGD_INTERNAL_0A pass
                        // with no dialog.
                        if (StatusPage0 != PsgdErr.EPSGD_SUCCESS
                            && StatusPage0 >= PsgdErr.EPSGD_INTERNAL_0A
                            && StatusPage0 != PsgdErr.EPSGD_CFWP_AE
                            && StatusPage0 != PsgdErr.EPSGD_CFWP_B1
                            || perr != PsgdErr.EPSGD_SUCCESS) {
                            if (IsCheckSpecifyError(StatusPage0)) {
                                Log.Write(LogLevels.Level2, LogTypes.Info, 0, string.Format("Skip message, StatusPage0:{0}, PsgdErr:{1}", StatusPage0, perr), "_PageControl");
                            } else if (ShowMessage(Messages[6, 0], System.Windows.Media.Colors.Red, this) == PsgdErr.EPSGD_SUCCESS) {
                                // Blocks the worker until the dialog's OK button sets
                                // Button_MessageOK, then closes the dialog. ShowMessage cleared
                                // the flag before opening, so an earlier press cannot end this
                                // wait.
                                while (true) {
                                    if (Button_MessageOK) {
                                        CloseMessage();
                                        break;
                                    }
                                    Wait(100);
                                }
                            }
                        }
                        // On success, any result left in the volatile InitResult key by an earlier
                        // run is removed. On failure, the status is stored together with the page
                        // number.
                        if (StatusPage0 == PsgdErr.EPSGD_SUCCESS) {
                            CheckInitResult();
                            // Several accounts in single-workspace mode turn on IsMultiAccount,
                            // which keeps _SetPage from skipping the selection page.
                            if (Env.WorkspaceModeType == WorkspaceModeType.Single && RemoteStorage.Count > 1) {
                                IsMultiAccount = true;
                            } else {
                                IsMultiAccount = false;
                            }
                        } else if (StatusPage0 == PsgdErr.EPSGD_CFWP_4) {
                            SelectedRemoteStorageAccount = RemoteStorage[0];
                        } else {
                            SetInitResult(StatusPage0, (int)PsgdInitPageNo.Title);
                        }
                        // Packs the result into LastStatus, then adds perr into bits 8 and up of
                        // StatusPage0. When perr is success this adds 0 and the status is
                        // unchanged.
                        if (StatusPage0 != PsgdErr.EPSGD_SUCCESS
                            && StatusPage0 >= PsgdErr.EPSGD_INTERNAL_0A
                            || perr != PsgdErr.EPSGD_SUCCESS
                            || StatusPage0 == PsgdErr.EPSGD_CFWP_4) {
                            LastStatus = CreateLastStatusNum((int)PsgdInitPageNo.Title, perr, StatusPage0);
                            StatusPage0 = StatusPage0 + ((int)perr << 8);
                        }
                        // An admin or control-disabled user skips the workspace pages: the end-app
                        // storyboard starts instead of the page-exit one.
                        if (AdminUser || ControlUserMode == ControlUserMode.DISABLE) {
                            parent.Dispatcher.BeginInvoke(new Action(() => {
                                Storyboard storyboard = parent.FindResource("Storyboard_EndApp") as Storyboard;
                                parent.BeginStoryboard(storyboard);
                            }));
                        } else {
                            parent.Dispatcher.BeginInvoke(new Action(() => {
                                Storyboard storyboard = parent.FindResource("Storyboard_PageExit") as Storyboard;
                                parent.BeginStoryboard(storyboard);
                            }));
                        }
                        break;
                    case (int)PsgdInitPageNo.InputWS:
                        // The loop runs until OK is pressed with valid input. A failed account
                        // lookup also ends the loop, with perr set. Each invalid attempt shows a
                        // dialog, waits for its OK and clears Button_OK, so the user can correct
                        // the input and press OK again.
                        while (true) {
                            if (Button_OK) {
                                // The name and the generated or edited folder name must both be
                                // non-empty; otherwise the orange "required" text in Messages[1,0]
                                // is shown.
                                if ((InputWorkspaceName != null
                                    && InputWorkspaceName.Length > 0)
                                    && (InputWorkspaceDirName != null
                                    && InputWorkspaceDirName.Length > 0)) {
                                    string wsdirname = InputWorkspaceDirName;
                                    // The id is looked up twice, once for the folder check and
                                    // once for NewWSODA. A miss on the first gives CFWP_23 and a
                                    // miss on the second gives CFWP_22, and either one ends the
                                    // loop.
                                    IRemoteStorageAccount IRSA = RemoteStorage.Find(a => string.Compare(a.Id, InputOnedrive_SelectedItem, true) == 0);
                                    if (IRSA == null) {
                                        perr = PsgdErr.EPSGD_CFWP_23;
                                        break;
                                    }
                                    // CheckWorkspaceDir tests the folder name by creating and
                                    // deleting it under the account's workspace root.
                                    PsgdErr v_perr = CheckWorkspaceDir(IRSA, wsdirname);
                                    NewWSODA = RemoteStorage.Find(a => string.Compare(a.Id, InputOnedrive_SelectedItem, true) == 0);
                                    if (NewWSODA == null) {
                                        perr = PsgdErr.EPSGD_CFWP_22;
                                        break;
                                    }
                                    if (v_perr == PsgdErr.EPSGD_SUCCESS) {
                                        NewWS = new WorkspaceInfo(InputWorkspaceName, wsdirname, InputWorkspaceDescription);
                                        break;
                                    }
                                    string msg = "";
                                    // Maps the check codes to their texts: A0 for invalid
                                    // characters, A2 for a duplicate workspace, A1 for an existing
                                    // folder and A3 for a folder that cannot be created. Any other
                                    // code gets the generic text.
                                    switch (v_perr) {
                                        case PsgdErr.EPSGD_CFWP_A0:
                                            msg = Messages[1, 1];
                                            break;
                                        case PsgdErr.EPSGD_CFWP_A2:
                                            msg = Messages[1, 2];
                                            break;
                                        case PsgdErr.EPSGD_CFWP_A1:
                                            msg = Messages[1, 3];
                                            break;
                                        case PsgdErr.EPSGD_CFWP_A3:
                                            msg = Messages[1, 4];
                                            break;
                                        default:
                                            msg = Messages[6, 0];
                                            break;
                                    }
                                    if (ShowMessage(msg, System.Windows.Media.Colors.Red, this) == PsgdErr.EPSGD_SUCCESS) {
                                        while (true) {
                                            if (Button_MessageOK) {
                                                CloseMessage();
                                                break;
                                            }
                                            Wait(100);
                                        }
                                    }
                                    Button_OK = false;
                                } else {
                                    if (ShowMessage(Messages[1, 0], System.Windows.Media.Colors.DarkOrange, this) == PsgdErr.EPSGD_SUCCESS) {
                                        while (true) {
                                            if (Button_MessageOK) {
                                                CloseMessage();
                                                break;
                                            }
                                            Wait(100);
                                        }
                                    }
                                    Button_OK = false;
                                }
                            } else if (Button_WSList) {
                                Button_WSList = false;
                                if ((InputOnedrive_SelectedItem != null
                                    && InputOnedrive_SelectedItem.Length > 0) && wslist == null) {
                                    parent.Dispatcher.BeginInvoke(new Action(() => {
                                        wslist = new WSListWindow(this);
                                        WSList_OnedriveSelectedItem = InputOnedrive_SelectedItem;
                                        wslist.Show();
                                    }));
                                }
                            }
                            Wait(100);
                        }
                        // The list window must not stay open after the page ends, so it is closed
                        // on the dispatcher once the input is accepted.
                        if (wslist != null) {
                            parent.Dispatcher.BeginInvoke(new Action(() => {
                                wslist.Close();
                                wslist = null;
                            }));
                        }
                        // Page1 set StatusPage1 inside _SetPage before this thread started, so
                        // this wait ends at once unless Page1 returned the sentinel.
                        while (StatusPage1 == (PsgdErr)(-1)) {
                            Wait(100);
                        }

                        // A Page1 error or a lookup failure in the loop shows the generic text
                        // before the result is recorded.
                        if (StatusPage1 != PsgdErr.EPSGD_SUCCESS || perr != PsgdErr.EPSGD_SUCCESS) {
                            if (ShowMessage(Messages[6, 0], System.Windows.Media.Colors.Red, this) == PsgdErr.EPSGD_SUCCESS) {
                                while (true) {
                                    if (Button_MessageOK) {
                                        CloseMessage();
                                        break;
                                    }
                                    Wait(100);
                                }
                            }
                        }
                        if (StatusPage1 == PsgdErr.EPSGD_SUCCESS) {
                            CheckInitResult();
                        } else {
                            SetInitResult(StatusPage1, (int)PsgdInitPageNo.InputWS);
                        }
                        if (StatusPage1 != PsgdErr.EPSGD_SUCCESS || perr != PsgdErr.EPSGD_SUCCESS) {
                            LastStatus = CreateLastStatusNum((int)PsgdInitPageNo.InputWS, perr, StatusPage1);
                            StatusPage1 = StatusPage1 + ((int)perr << 8);
                        }
                        parent.Dispatcher.BeginInvoke(new Action(() => {
                            Storyboard storyboard = parent.FindResource("Storyboard_PageExit") as Storyboard;
                            parent.BeginStoryboard(storyboard);
                        }));
                        break;
                    case (int)PsgdInitPageNo.CreateWS:
                        // Page2 does the creation and the data migration here on the worker
                        // thread. A failure shows the create-failure text, which tells the user
                        // the product cannot be used until creation completes.
                        StatusPage2 = Page2();
                        while (StatusPage2 == (PsgdErr)(-1)) {
                            Wait(100);
                        }
                        if (StatusPage2 != PsgdErr.EPSGD_SUCCESS || perr != PsgdErr.EPSGD_SUCCESS) {
                            if (ShowMessage(Messages[2, 0], System.Windows.Media.Colors.Red, this) == PsgdErr.EPSGD_SUCCESS) {
                                while (true) {
                                    if (Button_MessageOK) {
                                        CloseMessage();
                                        break;
                                    }
                                    Wait(100);
                                }
                            }
                        }
                        if (StatusPage2 == PsgdErr.EPSGD_SUCCESS) {
                            CheckInitResult();
                        } else {
                            SetInitResult(StatusPage2, (int)PsgdInitPageNo.CreateWS);
                        }
                        if (StatusPage2 != PsgdErr.EPSGD_SUCCESS || perr != PsgdErr.EPSGD_SUCCESS) {
                            LastStatus = CreateLastStatusNum((int)PsgdInitPageNo.CreateWS, perr, StatusPage2);
                            StatusPage2 = StatusPage2 + ((int)perr << 8);
                        }
                        parent.Dispatcher.BeginInvoke(new Action(() => {
                            Storyboard storyboard = parent.FindResource("Storyboard_PageExit") as Storyboard;
                            parent.BeginStoryboard(storyboard);
                        }));
                        break;
                    case (int)PsgdInitPageNo.SelectWS:
                        // The loop ends when a selection is applied, when single mode picks the
                        // account by itself, or when Page3 has already stored an error in
                        // StatusPage3.
                        while (true) {
                            // With one account in single mode, that account is taken and
                            // AutomaticModeSetting selects its first workspace without user input.
                            if (Env.WorkspaceModeType == WorkspaceModeType.Single && IsMultiAccount == false) {
                                SelectedRemoteStorageAccount = RemoteStorage[0];
                                if (SelectedRemoteStorageAccount == null) {
                                    StatusPage3 = PsgdErr.EPSGD_CFWP_23;
                                    break;
                                } else {
                                    StatusPage3 = PsgdErr.EPSGD_SUCCESS;
                                    AutomaticModeSetting();
                                    break;
                                }
                            } else if (Button_OK) {
                                // Multi mode needs both ids. GetSelectedWorkspaceInfo returns 0
                                // only when both are found, and SelectEnv's result then becomes
                                // perr. A miss keeps the loop running with Button_OK cleared.
                                if (Env.WorkspaceModeType == WorkspaceModeType.Multi) {
                                    if ((Onedrive_SelectedItem != null
                                        && Onedrive_SelectedItem.Length > 0) &&
                                        (Workspace_SelectedItem != null
                                        && Workspace_SelectedItem.Length > 0)) {
                                        if (GetSelectedWorkspaceInfo() == 0) {
                                            perr = PDUsers.Me.SelectEnv(SelectedRemoteStorageAccount, SelectedWorkspaceInfo);
                                            break;
                                        }
                                    }
                                } else {
                                    // Single mode with several accounts chooses only the account.
                                    // If the picked id no longer exists,
                                    // SelectedRemoteStorageAccount keeps its earlier value, and
                                    // when that is null the page fails with CFWP_23.
                                    if (IsMultiAccount) {
                                        if (Onedrive_SelectedItem != null
                                            && Onedrive_SelectedItem.Length > 0) {

                                            IRemoteStorageAccount find = RemoteStorage.Find(a => String.Compare(a.Id, Onedrive_SelectedItem, true) == 0);
                                            if (find != null) {
                                                SelectedRemoteStorageAccount = find;
                                            }
                                        }
                                        if (SelectedRemoteStorageAccount == null) {
                                            StatusPage3 = PsgdErr.EPSGD_CFWP_23;
                                        } else {
                                            AutomaticModeSetting();
                                        }
                                        break;
                                    }
                                }
                                Button_OK = false;
                            } else if (Button_WSEdit) {
                                // The edit dialog is modal on the dispatcher. This thread waits
                                // for its OK or Cancel flag, and CloseWSEditDialog saves the
                                // changes only on OK.
                                if (ShowWSEditDialog(Onedrive_SelectedItem, Workspace_SelectedItem) == PsgdErr.EPSGD_SUCCESS) {
                                    while (true) {
                                        if (Button_WSEdit_OK || Button_WSEdit_Cancel) {
                                            CloseWSEditDialog(Onedrive_SelectedItem, Workspace_SelectedItem);
                                            break;
                                        }
                                        Wait(100);
                                    }
                                }
                                Button_WSEdit = false;
                            } else if (StatusPage3 != (PsgdErr)(-1) && StatusPage3 != PsgdErr.EPSGD_SUCCESS) {
                                break;
                            }
                            Wait(100);
                        }
                        // Single mode can leave the loop above without setting StatusPage3, so
                        // this wait relies on Page3 having set it in _SetPage.
                        while (StatusPage3 == (PsgdErr)(-1)) {
                            Wait(100);
                        }
                        if (StatusPage3 != PsgdErr.EPSGD_SUCCESS || perr != PsgdErr.EPSGD_SUCCESS) {
                            // Either status can carry one of the account errors that has its own
                            // configured message, in which case the generic dialog is skipped.
                            if (IsCheckSpecifyError(StatusPage3) || IsCheckSpecifyError(perr)) {
                                Log.Write(LogLevels.Level2, LogTypes.Info, 0, string.Format("Skip message, StatusPage0:{0}, PsgdErr:{1}", StatusPage3, perr), "_PageControl");
                            } else if (ShowMessage(Messages[6, 0], System.Windows.Media.Colors.Red, this) == PsgdErr.EPSGD_SUCCESS) {
                                while (true) {
                                    if (Button_MessageOK) {
                                        CloseMessage();
                                        break;
                                    }
                                    Wait(100);
                                }
                            }
                        }
                        if (StatusPage3 == PsgdErr.EPSGD_SUCCESS) {
                            CheckInitResult();
                        } else {
                            SetInitResult(StatusPage3, (int)PsgdInitPageNo.SelectWS);
                        }
                        if (StatusPage3 != PsgdErr.EPSGD_SUCCESS || perr != PsgdErr.EPSGD_SUCCESS) {
                            LastStatus = CreateLastStatusNum((int)PsgdInitPageNo.SelectWS, perr, StatusPage3);
                            StatusPage3 = StatusPage3 + ((int)perr << 8);
                        }
                        parent.Dispatcher.BeginInvoke(new Action(() => {
                            Storyboard storyboard = parent.FindResource("Storyboard_PageExit") as Storyboard;
                            parent.BeginStoryboard(storyboard);
                        }));
                        break;
                    case (int)PsgdInitPageNo.ChangeWS:
                        // Page4 performs the whole switch here on the worker thread before the
                        // page's info text is swapped.
                        StatusPage4 = Page4();
                        while (StatusPage4 == (PsgdErr)(-1)) {
                            Wait(100);
                        }
                        ChangeWS_Info1 = System.Windows.Visibility.Hidden;
                        ChangeWS_Info2 = System.Windows.Visibility.Visible;
                        // PageLast saves the user list after a 1 s pause, whatever Page4 returned.
                        PageLast();
                        if (StatusPage4 != PsgdErr.EPSGD_SUCCESS || perr != PsgdErr.EPSGD_SUCCESS) {
                            if (ShowMessage(Messages[4, 0], System.Windows.Media.Colors.Red, this) == PsgdErr.EPSGD_SUCCESS) {
                                while (true) {
                                    if (Button_MessageOK) {
                                        CloseMessage();
                                        break;
                                    }
                                    Wait(100);
                                }
                            }
                        }
                        if (StatusPage4 == PsgdErr.EPSGD_SUCCESS) {
                            CheckInitResult();
                        } else {
                            SetInitResult(StatusPage4, (int)PsgdInitPageNo.ChangeWS);
                        }
                        if (StatusPage4 != PsgdErr.EPSGD_SUCCESS || perr != PsgdErr.EPSGD_SUCCESS) {
                            LastStatus = CreateLastStatusNum((int)PsgdInitPageNo.ChangeWS, perr, StatusPage4);
                            StatusPage4 = StatusPage4 + ((int)perr << 8);
                        }
                        // A fully successful switch ends the app. Any failure plays the page-exit
                        // storyboard instead.
                        if (StatusPage4 == PsgdErr.EPSGD_SUCCESS && perr == PsgdErr.EPSGD_SUCCESS) {
                            parent.Dispatcher.BeginInvoke(new Action(() => {
                                Storyboard storyboard = parent.FindResource("Storyboard_EndApp") as Storyboard;
                                parent.BeginStoryboard(storyboard);
                            }));
                        } else {
                            parent.Dispatcher.BeginInvoke(new Action(() => {
                                Storyboard storyboard = parent.FindResource("Storyboard_PageExit") as Storyboard;
                                parent.BeginStoryboard(storyboard);
                            }));
                        }
                        break;
                    case (int)PsgdInitPageNo.ChangeOnetimeEnv:
                        // In the one-time branch the outcome goes to LstEnv_OneTime and
                        // Status_OneTime instead of LastStatus, and the app ends afterwards. The
                        // volatile key is written on failure but is not cleared on success.
                        StatusPage100 = Page100();
                        while (StatusPage100 == (PsgdErr)(-1)) {
                            Wait(100);
                        }
                        if (StatusPage100 != PsgdErr.EPSGD_SUCCESS) {
                            SetInitResult(StatusPage100, (int)PsgdInitPageNo.ChangeOnetimeEnv);
                        }
                        LstEnv_OneTime = true;
                        if (StatusPage100 != PsgdErr.EPSGD_SUCCESS || perr != PsgdErr.EPSGD_SUCCESS) {
                            // A control-loop error takes precedence over the page result.
                            Status_OneTime = (perr != PsgdErr.EPSGD_SUCCESS) ? perr : StatusPage100;
                            StatusPage100 = StatusPage100 + ((int)perr << 8);
                        } else {
                            Status_OneTime = PsgdErr.EPSGD_SUCCESS;
                        }
                        parent.Dispatcher.BeginInvoke(new Action(() => {
                            Storyboard storyboard = parent.FindResource("Storyboard_EndApp") as Storyboard;
                            parent.BeginStoryboard(storyboard);
                        }));
                        break;
                }
            } catch (Exception e) {
                // An exception skips the rest of the branch, including its storyboard call, and is
                // only logged.
                Log.WriteException(e.HResult, e, "_PageControl");
                perr = PsgdErr.EPSGD_INTERNAL_90;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "_PageControl");
        }
        /// <summary>
        /// Checks and setup for the title page, run once at start. It gathers admin and
        /// control-mode state, waits for the service, builds the account collection, restores
        /// storage paths, checks requirements, saves account and user data, checks for a first
        /// sign-in and the ephemeral drive format, and validates each account. perr keeps the first
        /// error found. Most later checks run only while perr is success, but the policy-registry
        /// switch, unprotect, logon initialisation and one-time cleanup run in every case that does
        /// not throw.
        /// </summary>
        PsgdErr Page0() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            PsgdErr v_perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "Page0");

            try {
                // Creates the per-user data folder, if it is missing, before anything is loaded or
                // saved.
                if (Env.CurrentUserDataDir.Exists == false) {
                    Env.CurrentUserDataDir.Create();
                }
                // EPSGD_WARN is not success, so for an admin the success-gated steps below are
                // skipped: settings reload, requirements, account save, format check and account
                // validation. At the end the process setting is deleted.
                AdminUser = CheckAdminUser();
                if (AdminUser) {
                    perr = PsgdErr.EPSGD_WARN;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "AdminUser", "Page0");
                }
                // Reads and deletes the one-shot DisableControl value, so the next run is enabled
                // again unless the value is written anew.
                ControlUserMode = GetAndDeleteControlUserMode();
                if (ControlUserMode == ControlUserMode.DISABLE) {
                    perr = PsgdErr.EPSGD_CFWP_3;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "DisableControlUser", "Page0");
                }
                // A pending reboot replaces any earlier code.
                if (Env.RebootRequired) {
                    perr = PsgdErr.EPSGD_CFWP_B4;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reboot is required", "Page0");
                }

                // Env.ServiceRequest now points at this instance, whose RegistrySetValue and
                // RegistryDeleteValue forward to SvcIpcClient.
                Env.ServiceRequest = this;

                PDUsers = new Users();
                bool AddCurrentUser = false;
                // A user missing from the stored list is created and added, and AddCurrentUser
                // makes the list be saved further down.
                if (PDUsers.Me == null) {
                    SigninUser = new UserInfo(true);
                    PDUsers.Add(SigninUser);
                    AddCurrentUser = true;
                }
                if (PDUsers.Me != null) {
                    PDUsers.Me.IsAdminUser = AdminUser;
                }

                // CheckServiceAlive can wait up to 40 × 500 ms = 20 s. The readiness probe after
                // it waits at most 20 × 250 ms = 5 s, and a probe that never succeeds is not
                // turned into an error.
                if (DevelopMode == false) {
                    ServiceAlive = CheckServiceAlive();
                    if (ServiceAlive == false) {
                        perr = PsgdErr.EPSGD_CFWP_0B;
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, string.Format("Error code : {0} / Passage Drive service is not running.Please restart windows.", perr), "Page0");
                    }
                    if (perr == PsgdErr.EPSGD_SUCCESS) {
                        for (int readycheckcount = 0; readycheckcount < 20; readycheckcount++) {
                            if (SvcIpcClient.AreYouReady()) {
                                break;
                            }
                            Wait(250);
                        }
                    }
                }
                // Each workspace type gets its own account collection. The default case shares the
                // first branch, so an unknown type uses the OneDrives collection.
                switch (Env.WorkspaceType) {
                    default:
                    case WorkspaceType.OneDrive:
                        RemoteStorage = new OneDrives(false, PDUsers?.Me);
                        break;
                    case WorkspaceType.WorkFolders:
                        RemoteStorage = new Workfolder(false, PDUsers?.Me);
                        break;
                    case WorkspaceType.BoxDrive:
                        RemoteStorage = new BoxDrive(false, PDUsers?.Me);
                        break;
                    case WorkspaceType.AlwaysOnetime:
                        RemoteStorage = new AlwaysOnetime(false, PDUsers?.Me);
                        break;
                }
                // RemoteStorage.LastError replaces perr only when nothing failed earlier.
                if (RemoteStorage == null) {
                    perr = PsgdErr.EPSGD_CFWP_21;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Storage account initialize failed]", "Page0");
                } else if (perr == PsgdErr.EPSGD_SUCCESS) {
                    perr = RemoteStorage.LastError;
                }
                // This call and SetUnprotect run whatever the status, so the storage-path restores
                // below run with protections removed.
                SvcIpcClient.ChangeToWritableUserPolicyRegistry(Env.User.Sid);

                SetUnprotect();
                // Paths are restored when all checks passed and either no ephemeral drive is used
                // or it is volatile. They are also restored, whatever the status, when control is
                // disabled.
                if ((perr == PsgdErr.EPSGD_SUCCESS && ((Env.IsUsingEphemeralDrive && Env.IsVolatile) || Env.IsUsingEphemeralDrive == false)) || ControlUserMode == ControlUserMode.DISABLE) {
                    foreach (IRemoteStorageAccount rsa in RemoteStorage) {
                        rsa.RestoreRemoteStoragePath();
                    }
                }
                // Settings are reloaded only if their first load did not succeed. v_perr is still
                // success at this point, so the inner test does not change perr.
                if (perr == PsgdErr.EPSGD_SUCCESS && Settings.InitStatus != PsgdErr.EPSGD_SUCCESS) {
                    perr = Settings.Reload();
                    if (perr == PsgdErr.EPSGD_SUCCESS && v_perr != PsgdErr.EPSGD_SUCCESS) {
                        perr = v_perr;
                    }
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    perr = CheckSystemRequirements();
                }
                // Saves the account information with up to RetryNum attempts.
                if (perr == PsgdErr.EPSGD_SUCCESS && RemoteStorage != null) {
                    perr = SaveRemoteStorageAccountInfo(RemoteStorage);
                }
                // A newly added user has the list saved. An existing user instead has the known
                // folders pointed back at the original From locations, with failures ignored.
                if (AddCurrentUser) {
                    v_perr = SaveUserInfo(PDUsers);
                    if (perr == PsgdErr.EPSGD_SUCCESS && v_perr != PsgdErr.EPSGD_SUCCESS) {
                        perr = v_perr;
                    }
                } else {
                    SetShellFolder(true, PDUsers.Me, true, false);
                }
                // PDUsers.Me is set by now, because the user was either found or just added.
                Migrated = PDUsers.Me.Migrated;
                // An error recorded in InitResult overrides everything found so far.
                if (InitResult.InitResultErr != PsgdErr.EPSGD_SUCCESS) {
                    perr = InitResult.InitResultErr;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, string.Format("InitResult={0}", InitResult.InitResultErr), "Page0");
                }

                // A running FirstLogonAnim process marks Windows' first sign-in. CFWP_AE then
                // replaces the status, unless the status is CFWP_B1 or the admin warning.
                if (perr != PsgdErr.EPSGD_CFWP_B1 && perr != PsgdErr.EPSGD_WARN && CheckFirstLogonAnim()) {
                    perr = PsgdErr.EPSGD_CFWP_AE;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "This is the first sign in for Windows. Set " + workspacetypename + " and sign in again. ", "Page0");
                }

                // GetFormatState waits up to 5 minutes. Started and Success pass, while
                // NotStarted, Failed and Timeout fail with CFWP_7B.
                if (perr == PsgdErr.EPSGD_SUCCESS && Env.IsUsingEphemeralDrive) {
                    switch (GetFormatState()) {
                        case FormatResult.NotStarted:
                        case FormatResult.Failed:
                        case FormatResult.Timeout:
                            perr = PsgdErr.EPSGD_CFWP_7B;
                            Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "The format process failed.", "Page0");
                            break;
                        default:
                            break;
                    }
                }

                // Logon initialisation runs even after a failure, but its error is kept only if
                // nothing failed before.
                v_perr = RemoteStorage.InitializeUserLogon();
                if (perr == PsgdErr.EPSGD_SUCCESS && v_perr != PsgdErr.EPSGD_SUCCESS) {
                    perr = v_perr;
                }
                // For an unmigrated user, InitUserdataNotMigrated 0 treats the user as migrated
                // and 1 is an error. Any other value leaves Migrated false for the account checks
                // below.
                if (perr == PsgdErr.EPSGD_SUCCESS && PDUsers.Me.Migrated == false) {
                    if (Settings.InitUserdataNotMigrated == 0) {
                        Migrated = true;
                    } else if (Settings.InitUserdataNotMigrated == 1) {
                        perr = PsgdErr.EPSGD_CFWP_F;
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[InitUserdataNotMigrated is Invalid Value]", "Page0");
                    }
                }
                // Removes any one-time environment left from an earlier run, whatever the status.
                PDUsers.Me.DeleteOnetimeEnv();

                // Counts the accounts that pass CheckRemoteStorageAccValid. In multi-workspace
                // mode an unmigrated user is checked against the creation limit and a migrated one
                // for a usable workspace; single mode checks only the account itself. One valid
                // account clears the per-account errors: with three accounts where only the second
                // is valid, perr ends as success, and with none valid it keeps the first failing
                // account's error.
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    int valcnt = 0;
                    v_perr = PsgdErr.EPSGD_SUCCESS;
                    for (int i = 0; i < RemoteStorage.Count; i++) {
                        bool checkws = false;
                        bool checkmax = false;
                        if (Env.WorkspaceModeType == WorkspaceModeType.Multi) {
                            if (!Migrated) {
                                checkws = false;
                                checkmax = true;
                            } else {
                                checkws = true;
                                checkmax = false;
                            }
                        }
                        if (CheckRemoteStorageAccValid(RemoteStorage[i], checkws, checkmax, out v_perr)) {
                            valcnt++;
                        } else {
                            Log.Write(LogLevels.Level1, LogTypes.Message, (int)v_perr, null, "Page0");
                        }
                        if (perr == PsgdErr.EPSGD_SUCCESS && v_perr != PsgdErr.EPSGD_SUCCESS) {
                            perr = v_perr;
                        }
                    }
                    if (valcnt > 0) {
                        perr = PsgdErr.EPSGD_SUCCESS;
                    } else if (perr == PsgdErr.EPSGD_SUCCESS) {
                        perr = PsgdErr.EPSGD_CFWP_22;
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[RemoteStorage Accounts not available]", "Page0");
                    }
                }
                // Admin and control-disabled runs delete the process setting here. A failure is
                // only logged.
                if (perr == PsgdErr.EPSGD_WARN || perr == PsgdErr.EPSGD_CFWP_3) {
                    v_perr = App.DeleteOneDriveProcSetting();
                    if (v_perr != PsgdErr.EPSGD_SUCCESS) {
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)v_perr, "DeleteOneDriveProcSetting fail.", "Page0");
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "Page0");
                perr = PsgdErr.EPSGD_INTERNAL_91;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can't load Title page.", "Page0");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "Page0");
            return perr;
        }
        /// <summary>
        /// Polls the service up to 40 times, 500 ms apart, so it gives up after about 20 s. It
        /// returns true on the first positive answer.
        /// </summary>
        public bool CheckServiceAlive() {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "CheckServiceAlive");
            bool rtn = false;
            int retrycount = 40, sleep = 500;
            for (int retry = 0; retry < retrycount; retry++) {
                rtn = SvcIpcClient.AreYouAlive();
                if (rtn) {
                    break;
                }
                System.Threading.Thread.Sleep(sleep);
            }
            Log.Write(LogLevels.Level2, LogTypes.End, 0, rtn.ToString(), "CheckServiceAlive");
            return rtn;
        }

        PsgdErr Page1() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "Page1");

            try {
                // OnedriveItems must not be empty here. If it is, the index throws and the page
                // returns EPSGD_INTERNAL_92.
                InputOnedrive_SelectedItem = OnedriveItems[0].Id;

                // Setting the name also writes a folder name made of "-" and the computer name,
                // which is why the folder name is cleared after the name, not before it.
                InputWorkspaceName = "";
                InputWorkspaceDescription = "";
                InputWorkspaceDirName = "";
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "Page1");
                perr = PsgdErr.EPSGD_INTERNAL_92;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "Page1");
            return perr;
        }
        /// <summary>
        /// Creates the workspace chosen on the input page. It selects the new environment for the
        /// user, saves the lists, migrates the user's folders into the workspace root, then records
        /// the workspace and the migrated state. Each step runs only if the earlier ones succeeded,
        /// and a failure leaves the new workspace out of the account's list.
        /// </summary>
        PsgdErr Page2() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            PsgdErr v_perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "Page2");

            try {
                Wait(1000);
                // The list is read before SelectEnv, so its first Save writes the account's list
                // without NewWS.
                Workspaces wss = new Workspaces(NewWSODA);
                perr = PDUsers.Me.SelectEnv(NewWSODA, NewWS);
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    perr = wss.Save();
                    v_perr = PDUsers.Save();
                    if (v_perr != PsgdErr.EPSGD_SUCCESS && perr == PsgdErr.EPSGD_SUCCESS) {
                        perr = v_perr;
                    }
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    // ExpandPath is joined without a separator, then the workspace root name, a
                    // backslash and the folder name follow. For the folder "Sales-PC01" the path
                    // ends in the root folder name, a backslash and "Sales-PC01".
                    string wsroot = NewWSODA.UserFolder.ExpandPath + Env.WORKSPACE_ROOT_FOLDERNAME + "\\" + NewWS.FolderName;
                    perr = MigrateUserData(PDUsers.Me, wsroot);
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    // The workspace joins the list only after a successful migration, and the user
                    // is marked migrated at the same point.
                    wss.Add(NewWS);
                    PDUsers.Me.Migrated = true;
                    MigratedThistime = true;
                    perr = SaveWorkspaceInfo(wss);
                    v_perr = SaveUserInfo(PDUsers);
                    if (v_perr != PsgdErr.EPSGD_SUCCESS && perr == PsgdErr.EPSGD_SUCCESS) {
                        perr = v_perr;
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "Page2");
                perr = PsgdErr.EPSGD_INTERNAL_93;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can’t create workspace page processing", "Page2");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "Page2");
            return perr;
        }
        /// <summary>
        /// Fills the selection page. It lists accounts that have a usable workspace, then restores
        /// the last-used choice when it still exists, or else takes the first entries.
        /// </summary>
        PsgdErr Page3() {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "Page3");
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            try {
                OnedriveItems.Clear();
                for (int i = 0; i < RemoteStorage.Count; i++) {
                    // The out argument overwrites perr on every pass. Any listed account clears it
                    // after the loop; otherwise it holds the result for the last account checked.
                    if (CheckRemoteStorageAccValid(RemoteStorage[i], true, false, out perr)) {
                        RemoteStorageItem ODI = new RemoteStorageItem(RemoteStorage[i].Id, RemoteStorage[i].DisplayName);
                        OnedriveItems.Add(ODI);
                    } else {
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, null, "Page3");
                    }
                }
                if (OnedriveItems.Count > 0) {
                    perr = PsgdErr.EPSGD_SUCCESS;
                }
                if (OnedriveItems.Count <= 0 && perr == PsgdErr.EPSGD_SUCCESS) {
                    perr = PsgdErr.EPSGD_CFWP_22;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[RemoteStorage Accounts not available]", "Page3");
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    // In multi mode the last-used account and workspace are reused only when both
                    // ids are stored and both are still listed.
                    if (Env.WorkspaceModeType == WorkspaceModeType.Multi) {
                        bool lastuse = true;
                        if (PDUsers.Me.LastUseOneDriveId != null && PDUsers.Me.LastUseWorkspaceId != null) {
                            bool existOD = (OnedriveItems.Where(a => String.Compare(a.Id, PDUsers.Me.LastUseOneDriveId, true) == 0)?.FirstOrDefault() != null ? true : false);
                            bool existWS = false;
                            if (existOD) {
                                existWS = (new Workspaces(RemoteStorage.Find(a => String.Compare(a.Id, PDUsers.Me.LastUseOneDriveId, true) == 0)).Where(a => String.Compare(a.Id, PDUsers.Me.LastUseWorkspaceId, true) == 0)?.FirstOrDefault() != null ? true : false);
                            }
                            if (existOD == false || existWS == false) {
                                lastuse = false;
                            }
                        } else {
                            lastuse = false;
                        }
                        if (lastuse == true) {
                            // The account is set before the workspace. Its setter reloads the list
                            // and selects the first workspace, which the next assignment then
                            // replaces.
                            perr = SetWarkspaceList(PDUsers.Me.LastUseOneDriveId, false);
                            if (perr == PsgdErr.EPSGD_SUCCESS) {
                                Onedrive_SelectedItem = PDUsers.Me.LastUseOneDriveId;
                                Workspace_SelectedItem = PDUsers.Me.LastUseWorkspaceId;
                            }
                        } else {
                            // With no usable last choice, the first account and its first listed
                            // workspace are taken. If that account lists no workspace, the index
                            // throws and the page returns EPSGD_INTERNAL_94.
                            perr = SetWarkspaceList(OnedriveItems[0].Id, false);
                            if (perr == PsgdErr.EPSGD_SUCCESS) {
                                Onedrive_SelectedItem = OnedriveItems[0].Id;
                                Workspace_SelectedItem = WorkspaceItems[0].Id;
                            }
                        }
                    } else {
                        // Single mode chooses only the account. The workspace controls are
                        // disabled below because AutomaticModeSetting takes the account's first
                        // workspace.
                        bool lastuse = true;
                        if (PDUsers.Me.LastUseOneDriveId != null) {
                            bool existOD = (OnedriveItems.Where(a => String.Compare(a.Id, PDUsers.Me.LastUseOneDriveId, true) == 0)?.FirstOrDefault() != null ? true : false);
                            if (existOD == false) {
                                lastuse = false;
                            }

                        } else {
                            lastuse = false;
                        }
                        if (lastuse == true) {
                            // A stale id is logged as CFWP_23 without failing the page, and the
                            // picker is left with no new selection.
                            if (RemoteStorage.Find(a => String.Compare(a.Id, PDUsers.Me.LastUseOneDriveId, true) == 0) != null) {
                                Onedrive_SelectedItem = PDUsers.Me.LastUseOneDriveId;
                            } else {
                                Log.Write(LogLevels.Level1, LogTypes.Message, (int)PsgdErr.EPSGD_CFWP_23, "RemoteStorageAccount setting does not exist", "Page3");
                            }
                        } else {
                            if (RemoteStorage.Find(a => String.Compare(a.Id, OnedriveItems[0].Id, true) == 0) != null) {
                                Onedrive_SelectedItem = OnedriveItems[0].Id;
                            } else {
                                Log.Write(LogLevels.Level1, LogTypes.Message, (int)PsgdErr.EPSGD_CFWP_23, "RemoteStorageAccount setting does not exist", "Page3");
                            }
                        }
                        WorkspaceItems_Enable = false;
                        WorkspaceDescription_Enable = false;
                        WSEDITButton_Enable = false;
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "Page3");
                perr = PsgdErr.EPSGD_INTERNAL_94;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can't Select Workspace", "Page3");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "Page3");
            return perr;
        }
        /// <summary>
        /// Sets up a one-time environment. It creates the environment, protects the drives for
        /// every account, then selects the environment for the user. The process setting is deleted
        /// in every case that does not throw, and the logon script is told OneTime or Fail.
        /// </summary>
        PsgdErr Page100() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "Page100");
            try {
                Wait(1000);
                perr = PDUsers.Me.CreateOnetimeEnv();
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    perr = SetWarkspace(PDUsers.Me, true);
                    if (perr == PsgdErr.EPSGD_SUCCESS) {
                        // If this selection fails, protection is removed again and the one-time
                        // failure text is shown. The code does not wait for OK and does not close
                        // the dialog. The text is not shown if the title page ended with the
                        // first-logon or B1 status.
                        perr = PDUsers.Me.SelectEnv(null, WorkspaceInfo.CreateOnetime());
                        if (perr != PsgdErr.EPSGD_SUCCESS) {
                            SetUnprotect();
                            // With InitOnetimeWorkspaceNotAvailable set to 1, the drive-view
                            // restriction is put back after the unprotect.
                            if (Settings.InitOnetimeWorkspaceNotAvailable == 1) {
                                Policy.Explorer.NoViewOnDrive = (int)Env.Drive.GetProtectDrives_NoViewOnDrive();
                            }
                            if (StatusPage0 != PsgdErr.EPSGD_CFWP_AE && StatusPage0 != PsgdErr.EPSGD_CFWP_B1) {
                                _ = ShowMessage(Messages[5, 0], System.Windows.Media.Colors.Red, this);
                            }
                        }
                    }
                }
                var v_perr = App.DeleteOneDriveProcSetting();
                if (v_perr != PsgdErr.EPSGD_SUCCESS) {
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)v_perr, "DeleteOneDriveProcSetting fail.", "Page100");
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    App.SetEnvironmentVariableAndExecuteLogonScript(SwitchStatus.OneTime, null);
                } else {
                    App.SetEnvironmentVariableAndExecuteLogonScript(SwitchStatus.Fail, null);
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "Page100");
                perr = PsgdErr.EPSGD_INTERNAL_96;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "Page100");
            return perr;
        }
        /// <summary>
        /// Switches the user into the chosen workspace. With an ephemeral drive it first decides
        /// whether the account's storage path must move to the drive, moving and resetting the
        /// account if so. It then creates the workspace, redirects folders, protects drives, copies
        /// freshly migrated data when needed, removes the original folder and scans cached files.
        /// After the checks, the process setting is deleted, and the logon script gets Changed only
        /// on success.
        /// </summary>
        PsgdErr Page4() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "Page4");
            try {
                Wait(1000);
                // An unmet switching condition returns at once, before the process setting is
                // deleted and without running the logon script.
                perr = RemoteStorage.CheckWorkspaceSwitchingCondition();
                if (perr != PsgdErr.EPSGD_SUCCESS) {
                    Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "Page4");
                    return perr;
                }
                IRemoteStorageAccount selected_rsa = PDUsers.Me?.RemoteStorageAccount;
                // These detailed path values are logged only when the configured log level is 2 or
                // higher.
                if ((int)Settings.SystemLogLevel >= 2) {
                    Log.Write(LogLevels.Level2, LogTypes.Info, 0, string.Format("IsUsingEphemeralDrive[{0}],", Env.IsUsingEphemeralDrive), "Page4");
                    Log.Write(LogLevels.Level2, LogTypes.Info, 0, string.Format("IsVolatile[{0}]", Env.IsVolatile), "Page4");
                    Log.Write(LogLevels.Level2, LogTypes.Info, 0, string.Format("UserFolder[{0}]", selected_rsa?.UserFolder), "Page4");
                    Log.Write(LogLevels.Level2, LogTypes.Info, 0, string.Format("OriginalUserFolder[{0}]", selected_rsa?.OriginalUserFolder), "Page4");
                    Log.Write(LogLevels.Level2, LogTypes.Info, 0, "DriveLetter[" + EphemeralDrive.DriveLetter + "]", "Page4");
                    Log.Write(LogLevels.Level2, LogTypes.Info, 0, string.Format("UserFolder.Exists[{0}]", selected_rsa?.UserFolder?.Exists), "Page4");
                    Log.Write(LogLevels.Level2, LogTypes.Info, 0, string.Format("OriginalUserFolder.Exists[{0}]", selected_rsa?.OriginalUserFolder?.Exists), "Page4");
                    Log.Write(LogLevels.Level2, LogTypes.Info, 0, string.Format("CachedFileClearMode[{0}]", Settings.SystemCachedFileClearMode), "Page4");
                }
                string[] folders;
                // The account's original folder, its current folder and, when one is used, the
                // ephemeral drive are passed to UpdateIgnoreShellFoldersFrom.
                if (Env.IsUsingEphemeralDrive) {
                    folders = new string[] { selected_rsa?.OriginalUserFolder, selected_rsa?.UserFolder, EphemeralDrive.DriveLetter };
                } else {
                    folders = new string[] { selected_rsa?.OriginalUserFolder, selected_rsa?.UserFolder };
                }
                PDUsers.Me.UpdateIgnoreShellFoldersFrom(folders, true);
                if (Env.IsUsingEphemeralDrive) {
                    bool changemoveproc = false;
                    bool changepath = false;
                    // The path stays where it is only on a non-volatile drive where the user
                    // folder already sits on the ephemeral drive, differs from the original folder
                    // and exists, and also matches the expected sync path while every migrated To
                    // folder exists. Any other case moves the path.
                    if (Env.IsVolatile == false
                        && selected_rsa.UserFolder.ExpandPathWithoutBackslash.StartsWith(EphemeralDrive.DriveLetter, StringComparison.CurrentCultureIgnoreCase) == true
                        && String.Compare(selected_rsa.OriginalUserFolder.ExpandPathWithoutBackslash, selected_rsa.UserFolder.ExpandPathWithoutBackslash, true) != 0
                        && selected_rsa.UserFolder.Exists) {
                        // The expected location is the user's sync drive root plus the account's
                        // sync folder name. A different current folder means the path is moved.
                        XDir syncUserFolder = new XDir(PDUsers.Me.SyncDriveUserRootPath + "\\" + selected_rsa.SyncFolderRootName);
                        if (string.Compare(selected_rsa.UserFolder.ExpandPathWithoutBackslash, syncUserFolder.ExpandPathWithoutBackslash, true) != 0) {
                            Log.Write(LogLevels.Level1, LogTypes.Message, 0, string.Format("Sync:{0}. Change user folder.", syncUserFolder), "Page4");
                            changepath = true;
                        } else {
                            changepath = false;
                            if (new Workspaces(selected_rsa) != null) {
                                // One missing To folder is enough to move the path. An exception
                                // for a single entry is logged and the check goes on.
                                foreach (KeyValuePair<UserShellFolder, MigrateUserShellFolder> kvpair in PDUsers.Me.MigrateUserShellFolders) {
                                    try {
                                        if (kvpair.Value.To.Exists == false) {
                                            Log.Write(LogLevels.Level1, LogTypes.Message, 0, string.Format("{0} is not found. Change user folder.", kvpair.Value.To), "Page4");
                                            changepath = true;
                                            break;
                                        }
                                    } catch (Exception e) {
                                        Log.WriteException(e.HResult, e, "Page4");
                                    }
                                }
                            }
                        }
                    } else {
                        changepath = true;
                    }
                    // Workspace info is backed up before a possible move and restored into the
                    // moved folder after it.
                    if (selected_rsa != null && selected_rsa.IsUseWorkspaceInfoFile) {
                        WorkspaceBackupRestore.Backup(PDUsers.Me);
                    }
                    if (changepath) {
                        perr = selected_rsa.ChangeRemoteStoragePath(PDUsers.Me);
                        changemoveproc = true;
                    }

                    // After a move, the account is reset and the user's current workspace is
                    // reselected so its paths point at the new location. Each step runs only if
                    // the one before it succeeded.
                    if (changemoveproc) {
                        if (perr == PsgdErr.EPSGD_SUCCESS) {
                            perr = selected_rsa.Reset();
                        }
                        if (selected_rsa != null && selected_rsa.IsUseWorkspaceInfoFile) {
                            WorkspaceBackupRestore.RestoreToMovedOD(PDUsers.Me, selected_rsa);
                        }
                        if (perr == PsgdErr.EPSGD_SUCCESS) {
                            perr = PDUsers.Me.SelectEnv(selected_rsa, PDUsers.Me.Workspace);
                        }
                    }
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    // CreateWorkspace runs only if the path work succeeded.
                    perr = PDUsers.Me.Workspace.CreateWorkspace(PDUsers.Me);
                }
                // SetWarkspace runs even after an earlier failure, and its error replaces perr. If
                // it fails itself, it points the folders back to From.
                PsgdErr v_perr = SetWarkspace(PDUsers.Me, false);
                if (v_perr != PsgdErr.EPSGD_SUCCESS) {
                    perr = v_perr;
                }

                bool delRSACache = false;
                // A non-positive auto-remove timespan means cached files are deleted instead of
                // scanned, so the scan failure below is not reported.
                if (Settings.SystemOneDriveCacheAutoRemoveTimespan <= 0) {
                    delRSACache = true;
                }
                if (perr == PsgdErr.EPSGD_SUCCESS && Env.IsUsingEphemeralDrive) {
                    // When this run migrated data under InitUserdataNotMigrated 2 into an account
                    // of the same tenant, the migrated workspace folder is copied from the
                    // original storage folder to the moved one. The scan result is then ignored as
                    // well.
                    if (Settings.InitUserdataNotMigrated == 2 && MigratedThistime && NewWSODA != null && NewWS != null) {
                        if (NewWSODA.ConfiguredTenantId == selected_rsa.ConfiguredTenantId) {
                            delRSACache = true;
                            if (selected_rsa != null && selected_rsa.IsUseWorkspaceInfoFile) {
                                string srcdir = selected_rsa.OriginalUserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME + "\\" + NewWS.FolderName;
                                string destdir = selected_rsa.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME + "\\" + NewWS.FolderName;
                                Log.Write(LogLevels.Level2, LogTypes.Info, (int)perr, "Move Userdata src[" + srcdir + "] dest[" + destdir + "]", "Page4");
                                WorkspaceBackupRestore.CopyMigratedUserData(srcdir, destdir);
                            }
                        }
                    }
                    // The original storage folder is removed after any copy above, and only on the
                    // success path with an ephemeral drive.
                    selected_rsa.DeleteOriginalUserFolder();
                }
                // Scanning needs uncache support and either incremental clear mode or a volatile
                // drive, and a nonzero scan result gives CFWP_67. The cache log is built from
                // SelectedRemoteStorageAccount, and the second argument is true unless data was
                // migrated in this run.
                if (perr == PsgdErr.EPSGD_SUCCESS && Env.RemoteStorageApp.IsUncacheSupport) {
                    if (Settings.SystemCachedFileClearMode == CachedFileClearMode.Incremental || Env.IsVolatile) {
                        RemoteStorageFileScan FileScan = null;
                        FileScan = new RemoteStorageFileScan(new RemoteStorageCacheLog(SelectedRemoteStorageAccount, true), (MigratedThistime == false));
                        if (delRSACache == false && FileScan != null && FileScan.Execute() != 0) {
                            perr = PsgdErr.EPSGD_CFWP_67;
                            Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can't execute Storage", "Page4");
                        }
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "Page4");
                perr = PsgdErr.EPSGD_INTERNAL_95;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can't  switch workspace", "Page4");
            }
            PsgdErr result = App.DeleteOneDriveProcSetting();
            if (result != PsgdErr.EPSGD_SUCCESS) {
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)result, "DeleteOneDriveProcSetting fail.", "Page4");
            }
            if (perr == PsgdErr.EPSGD_SUCCESS) {
                App.SetEnvironmentVariableAndExecuteLogonScript(SwitchStatus.Changed, PDUsers);
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "Page4");
            return perr;
        }
        PsgdErr PageLast() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "PageLast");
            try {
                Wait(1000);
                // The user list is saved after Page4 so the state it changed is written, with up
                // to RetryNum attempts.
                perr = SaveUserInfo(PDUsers);
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "PageLast");
                perr = PsgdErr.EPSGD_INTERNAL_97;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "PageLast");
            return perr;
        }
        /// <summary>
        /// Wraps Thread.Sleep so an interruption is logged instead of thrown. It blocks whichever
        /// thread calls it.
        /// </summary>
        void Wait(int _time_ms) {
            try {
                System.Threading.Thread.Sleep(_time_ms);
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "Wait");
            }
        }
        /// <summary>
        /// Clears Button_MessageOK, then posts the dialog to the dispatcher and returns without
        /// waiting. The caller polls the flag and calls CloseMessage. The text and colour are set
        /// through bound properties before ShowDialog runs.
        /// </summary>
        PsgdErr ShowMessage(string _message, System.Windows.Media.Color _color, PsgdinitMain _parent) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "ShowMessage");
            try {
                Button_MessageOK = false;
                parent.Dispatcher.BeginInvoke(new Action(() => {
                    msg = new MessageWindow(_parent);
                    MessageDlgText = _message;
                    MessageDlgColor = new SolidColorBrush(_color);
                    msg.ShowDialog();
                }));
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "ShowMessage");
                perr = PsgdErr.EPSGD_INTERNAL_9A;
            }

            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "ShowMessage");
            return perr;
        }
        /// <summary>
        /// Posts the close to the dispatcher, then forgets the dialog. When no dialog is open it
        /// does nothing.
        /// </summary>
        void CloseMessage() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "CloseMessage");
            try {
                parent.Dispatcher.BeginInvoke(new Action(() => {
                    if (msg != null) {
                        msg.Close();
                        msg = null;
                    }
                }));
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "CloseMessage");
                perr = PsgdErr.EPSGD_INTERNAL_8D;
            }

            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "CloseMessage");
        }
        /// <summary>
        /// Looks up the account and workspace, failing with CFWP_23 or CFWP_4F when either is
        /// missing, then opens the modal edit dialog on the dispatcher with the current name and
        /// description. Both edit flags are cleared first so the waiting loop does not see old
        /// presses.
        /// </summary>
        PsgdErr ShowWSEditDialog(string _odid, string _wsid) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "ShowWSEditDialog");
            try {
                Button_WSEdit_OK = Button_WSEdit_Cancel = false;
                IRemoteStorageAccount odainfo = RemoteStorage.Find(a => String.Compare(a.Id, _odid, true) == 0);
                Workspaces wss = null;
                WorkspaceInfo ws = null;
                if (odainfo == null) {
                    perr = PsgdErr.EPSGD_CFWP_23;
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    wss = new Workspaces(odainfo);
                    if (wss == null) {
                        perr = PsgdErr.EPSGD_CFWP_4D;
                    }
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    ws = wss.Find(a => String.Compare(a.Id, _wsid, true) == 0);
                    if (ws == null) {
                        perr = PsgdErr.EPSGD_CFWP_4F;
                    }
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    parent.Dispatcher.BeginInvoke(new Action(() => {
                        editwnd = new WSEditWindow(this);
                        EditWorkspaceName = ws.DisplayName;
                        EditWorkspaceDescription = ws.Description;
                        editwnd.ShowDialog();
                    }));
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "ShowWSEditDialog");
                perr = PsgdErr.EPSGD_INTERNAL_9B;
            }

            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "ShowWSEditDialog");
            return perr;
        }
        /// <summary>
        /// On OK, reloads the account's workspace list, applies the edited name and description,
        /// and saves with retries. Then, on the dispatcher, it refreshes the picker and reselects
        /// the edited workspace if saving worked, and closes the dialog. Cancel leaves perr at
        /// success, so the picker is refreshed then too.
        /// </summary>
        void CloseWSEditDialog(string _odid, string _wsid) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "CloseWSEditDialog");
            try {
                if (Button_WSEdit_OK) {
                    IRemoteStorageAccount odainfo = RemoteStorage.Find(a => String.Compare(a.Id, _odid, true) == 0);
                    Workspaces wss = null;
                    WorkspaceInfo ws = null;
                    if (odainfo == null) {
                        perr = PsgdErr.EPSGD_CFWP_23;
                    }
                    if (perr == PsgdErr.EPSGD_SUCCESS) {
                        wss = new Workspaces(odainfo);
                        if (wss == null) {
                            perr = PsgdErr.EPSGD_CFWP_4D;
                        }
                    }
                    if (perr == PsgdErr.EPSGD_SUCCESS) {
                        ws = wss.Find(a => String.Compare(a.Id, _wsid, true) == 0);
                        if (ws == null) {
                            perr = PsgdErr.EPSGD_CFWP_4F;
                        }
                    }
                    if (perr == PsgdErr.EPSGD_SUCCESS) {
                        ws.DisplayName = EditWorkspaceName;
                        ws.Description = EditWorkspaceDescription;
                        perr = SaveWorkspaceInfo(wss);
                    }
                }
                // The lambda captures perr, which already holds its final value when this posted
                // action runs.
                parent.Dispatcher.BeginInvoke(new Action(() => {
                    if (perr == PsgdErr.EPSGD_SUCCESS) {
                        SetWarkspaceList(_odid, false);
                        Workspace_SelectedItem = _wsid;
                    }
                    if (editwnd != null) {
                        editwnd.Close();
                        editwnd = null;
                    }
                }));
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "CloseWSEditDialog");
                perr = PsgdErr.EPSGD_INTERNAL_8E;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "CloseWSEditDialog");
        }
        /// <summary>
        /// Clears the storage policy protection and both Explorer drive policies. Outside
        /// DevelopMode it also asks the service to unprotect this session.
        /// </summary>
        PsgdErr SetUnprotect() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "SetUnprotect");
            try {
                Policy.RemoteStoragePolicy.Unprotect();
                Policy.Explorer.NoDrives = null;
                Policy.Explorer.NoViewOnDrive = null;
                if (DevelopMode == false) {
                    SvcIpcClient.Unprotect(Env.User.SessionId);
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SetUnprotect");
                perr = PsgdErr.EPSGD_INTERNAL_AD;
            }

            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "SetUnprotect");
            return perr;
        }
        /// <summary>
        /// Checks the OS version and release against the settings, then the storage policy, then
        /// that accounts exist, and rebuilds OnedriveItems with accounts that pass the basic
        /// account check. When both OS checks fail, the release code replaces the version code. The
        /// result is CFWP_22 when accounts exist but none passes.
        /// </summary>
        PsgdErr CheckSystemRequirements() {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "CheckSystemRequirements");
            try {
                Version osversion = Env.Windows.Version;
                double osrelease = Env.Windows.ReleaseId;
                if (Settings.ConditionWindowsVersion.Compare(osversion) == false) {
                    perr = PsgdErr.EPSGD_CFWP_16;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[OS Version]", "CheckSystemRequirements");
                }
                if (osrelease < Settings.ConditionWindowsRelease) {
                    perr = PsgdErr.EPSGD_CFWP_15;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[OS Release ID]", "CheckSystemRequirements");
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    perr = Policy.RemoteStoragePolicy.CheckSystemRequirements();
                    if (perr == PsgdErr.EPSGD_CFWP_69) {
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[SyncAppNotInstalled]", "CheckSystemRequirements");
                    } else if (perr != PsgdErr.EPSGD_SUCCESS) {
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[RemoteStoragePolicy]", "CheckSystemRequirements");
                    }
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    if (RemoteStorage.Count <= 0) {
                        perr = PsgdErr.EPSGD_CFWP_23;
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[RemoteStorage Accounts]", "CheckSystemRequirements");
                    }
                    if (perr == PsgdErr.EPSGD_SUCCESS) {
                        OnedriveItems.Clear();
                        PsgdErr v_perr = PsgdErr.EPSGD_SUCCESS;
                        for (int i = 0; i < RemoteStorage.Count; i++) {
                            if (CheckRemoteStorageAccValid(RemoteStorage[i], false, false, out v_perr)) {
                                RemoteStorageItem ODI = new RemoteStorageItem(RemoteStorage[i].Id, RemoteStorage[i].DisplayName);
                                OnedriveItems.Add(ODI);
                            } else {
                                Log.Write(LogLevels.Level1, LogTypes.Message, (int)v_perr, null, "CheckSystemRequirements");
                            }
                        }
                        if (perr == PsgdErr.EPSGD_SUCCESS && OnedriveItems.Count <= 0) {
                            perr = PsgdErr.EPSGD_CFWP_22;
                            Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[RemoteStorage Accounts]", "CheckSystemRequirements");
                        }
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "CheckSystemRequirements");
                perr = PsgdErr.EPSGD_CFWP_14;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Internal error.", "CheckSystemRequirements");
            }

            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "CheckSystemRequirements");
            return perr;
        }
        public bool CheckAdminUser() {
            bool rtn = false;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "CheckAdminUser");
            try {
                string userDomain = Env.User.DomainName;
                string userName = Env.User.Name;
                string auth = null;
                Log.Write(LogLevels.Level2, LogTypes.Info, 0, "Domain[" + userDomain + "] User[" + userName + "]", "CheckAdminUser");
                if (String.Compare(userDomain, Env.Computer.Name, true) == 0) {
                    auth = Settings.AdminUserList.Where(a => String.Compare(a, userDomain + "\\" + userName, true) == 0 || String.Compare(a, ".\\" + userName, true) == 0)?.FirstOrDefault();
                } else {
                    auth = Settings.AdminUserList.Where(a => String.Compare(a, userDomain + "\\" + userName, true) == 0)?.FirstOrDefault();
                }
                if (auth != null) {
                    rtn = true;
                } else {
                    rtn = false;
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "CheckAdminUser");
                rtn = false;
            }

            Log.Write(LogLevels.Level1, LogTypes.Info, 0, "AdminUser[" + rtn.ToString() + "]", "CheckAdminUser");

            Log.Write(LogLevels.Level2, LogTypes.End, 0, rtn.ToString(), "CheckAdminUser");
            return rtn;
        }
        /// <summary>
        /// Reads DisableControl from the per-user key, defaulting to ENABLE, and deletes it so it
        /// affects a single run. A missing key or a read error leaves ENABLE.
        /// </summary>
        static ControlUserMode GetAndDeleteControlUserMode() {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "GetAndDeleteControlUserMode");
            ControlUserMode rtn = ControlUserMode.ENABLE;
            RegistryKey rk_personal = null;
            try {
                using (rk_personal = Registry.CurrentUser.OpenSubKey("SOFTWARE\\ZENTAVIK\\Flex Work Place\\PassageDrive", true)) {
                    if (rk_personal != null) {
                        rtn = (ControlUserMode)rk_personal.GetValue("DisableControl", (int)ControlUserMode.ENABLE);
                        rk_personal.DeleteValue("DisableControl", false);
                        rk_personal.Close();
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "GetAndDeleteControlUserMode");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, 0, rtn.ToString(), "GetAndDeleteControlUserMode");
            return rtn;
        }
        /// <summary>
        /// Counts the subfolders of the workspace folder that are named after a UserShellFolder
        /// name. A workspace is complete when this count equals the number of names. A missing
        /// folder gives 0, and so does an exception.
        /// </summary>
        int GetShellFolderNum(IRemoteStorageAccount _oda, string _wsname) {
            int rtn = 0;
            int perr = 0;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "GetShellFolderNum");
            try {
                string wsroot = _oda.UserFolder.ExpandPath + Env.WORKSPACE_ROOT_FOLDERNAME + "\\" + _wsname;
                if (System.IO.Directory.Exists(wsroot)) {
                    foreach (string SF in Enum.GetNames(typeof(UserShellFolder))) {
                        if (System.IO.Directory.Exists(wsroot + "\\" + SF)) {
                            rtn++;
                        }
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "GetShellFolderNum");
                rtn = 0;
                perr = 10000;
            }

            Log.Write(LogLevels.Level2, LogTypes.End, perr, "", "GetShellFolderNum");
            return rtn;
        }
        /// <summary>
        /// Checks an account against the storage policy. With checkmax or checkws it also loads the
        /// account's workspaces, restoring them from backup when the list is empty. checkmax
        /// rejects an account that already holds InitWorkspaceMaxCreate or more workspaces: with a
        /// limit of 5, five existing workspaces block creation.
        /// </summary>
        bool CheckRemoteStorageAccValid(IRemoteStorageAccount account, bool checkws, bool checkmax, out PsgdErr perr) {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "CheckRemoteStorageAccValid");
            bool rtn = false;
            try {
                perr = Policy.RemoteStoragePolicy.CheckAccountValid(account);
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    rtn = true;
                    if ((checkmax || checkws)) {
                        Workspaces wss = new Workspaces(account);
                        if (wss.Count <= 0 && PDUsers != null && PDUsers.Me != null && account != null && account.IsUseWorkspaceInfoFile) {
                            WorkspaceBackupRestore.Restore(PDUsers.Me, account);
                            wss = new Workspaces(account);
                        }
                        if (checkmax && wss.Count >= Settings.InitWorkspaceMaxCreate) {
                            rtn = false;
                            perr = PsgdErr.EPSGD_CFWP_54;
                            Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[The number of workspaces exceeds the upper limit]", "CheckRemoteStorageAccValid");
                        }
                        // Without an ephemeral drive, at least one workspace must be complete.
                        // perr ends as success if any workspace is complete, CFWP_52 if some exist
                        // but none is complete, and CFWP_4D if there are none. With an ephemeral
                        // drive only an empty list is rejected.
                        if (rtn && checkws) {
                            if (Env.IsUsingEphemeralDrive == false) {
                                int validws = 0;
                                rtn = false;
                                perr = PsgdErr.EPSGD_CFWP_4D;
                                foreach (WorkspaceInfo ws in wss) {
                                    int shellfolder_num = 0;
                                    shellfolder_num = GetShellFolderNum(account, ws.FolderName);
                                    if (shellfolder_num == Enum.GetNames(typeof(UserShellFolder)).Length) {
                                        validws++;
                                        rtn = true;
                                        perr = PsgdErr.EPSGD_SUCCESS;
                                    } else {
                                        if (perr == PsgdErr.EPSGD_CFWP_4D) {
                                            perr = PsgdErr.EPSGD_CFWP_52;
                                        }
                                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)PsgdErr.EPSGD_CFWP_52, string.Format("Shell folders are not available under each workspace. {0} count:{1}", ws.FileName, shellfolder_num), "CheckRemoteStorageAccValid");
                                    }
                                }
                            } else if (wss.Count <= 0) {
                                rtn = false;
                                perr = PsgdErr.EPSGD_CFWP_4D;
                                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Workspace empty]", "CheckRemoteStorageAccValid");
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "CheckRemoteStorageAccValid");
                rtn = false;
                perr = PsgdErr.EPSGD_CFWP_64;
            }

            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, string.Format("rtn [{0}]", rtn), "CheckRemoteStorageAccValid");
            return rtn;
        }
        /// <summary>
        /// Refills WorkspaceItems for one account. With an ephemeral drive every workspace is
        /// listed; otherwise only complete ones are. Unless ignoremax is set, listing stops at
        /// InitWorkspaceMaxDisplay: a limit of 3 with 5 candidates shows the first 3, and a limit
        /// of 0 or less still shows one. The list is cleared first, so a failed lookup leaves it
        /// empty.
        /// </summary>
        PsgdErr SetWarkspaceList(string _odid, bool ignoremax) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "SetWarkspaceList");
            try {
                int WorkspaceMaxDisplay = Settings.InitWorkspaceMaxDisplay;

                WorkspaceItems.Clear();

                IRemoteStorageAccount odainfo = RemoteStorage.Find(a => String.Compare(a.Id, _odid, true) == 0);
                Workspaces wss = null;
                if (odainfo == null) {
                    perr = PsgdErr.EPSGD_CFWP_23;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Storage account not exist]", "SetWarkspaceList");
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    wss = new Workspaces(odainfo);
                    if (wss == null) {
                        perr = PsgdErr.EPSGD_CFWP_4D;
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Workspace empty]", "SetWarkspaceList");
                    }
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    foreach (WorkspaceInfo ws in wss) {
                        Log.Write(LogLevels.Level2, LogTypes.Info, (int)perr, string.Format("{0}", WorkspaceItems.Count), "SetWarkspaceList");
                        if (Env.IsUsingEphemeralDrive) {
                            WorkspaceItem WSI = new WorkspaceItem(ws.Id, ws.DisplayName, ws.Description);
                            WorkspaceItems.Add(WSI);
                            if (ignoremax == false && WorkspaceItems.Count >= WorkspaceMaxDisplay) {
                                break;
                            }
                        } else {
                            if (GetShellFolderNum(odainfo, ws.FolderName) == Enum.GetNames(typeof(UserShellFolder)).Length) {
                                WorkspaceItem WSI = new WorkspaceItem(ws.Id, ws.DisplayName, ws.Description);
                                WorkspaceItems.Add(WSI);
                                if (ignoremax == false && WorkspaceItems.Count >= WorkspaceMaxDisplay) {
                                    break;
                                }
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SetWarkspaceList");
                perr = PsgdErr.EPSGD_CFWP_48;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Set Workspace List failed", "SetWarkspaceList");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "SetWarkspaceList");
            return perr;
        }
        /// <summary>
        /// Copies the description of the matching listed workspace into WorkspaceDescription, or an
        /// empty string when the id is not listed.
        /// </summary>
        PsgdErr SetWarkspaceDesc(string _wsid) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "SetWarkspaceDesc");
            try {
                WorkspaceDescription = "";
                WorkspaceItem WSI = WorkspaceItems.Where(a => String.Compare(a.Id, _wsid, true) == 0)?.FirstOrDefault();
                if (WSI != null) {
                    WorkspaceDescription = WSI.Description;
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SetWarkspaceDesc");
                perr = PsgdErr.EPSGD_CFWP_4A;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "SetWarkspaceDesc");
            return perr;
        }
        /// <summary>
        /// Validates a new workspace folder name in order and stops at the first failure. Removed
        /// characters give A0, an existing folder gives A1, a name already in the account's list
        /// gives A2, and a folder that cannot be created gives A3. The test folder is deleted
        /// again, and a failed delete is only logged.
        /// </summary>
        PsgdErr CheckWorkspaceDir(IRemoteStorageAccount _od, string _wsdirname) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "CheckWorkspaceDir");
            try {
                string wsroot = _od.UserFolder.ExpandPath + Env.WORKSPACE_ROOT_FOLDERNAME + "\\" + _wsdirname;
                string sanitizedDirName = Utility.RemoveInvalidFileNameChars(_wsdirname);
                // The name is unchanged only if the cleanup removed nothing, so comparing lengths
                // is enough to detect invalid characters.
                if (_wsdirname.Length != sanitizedDirName.Length) {
                    perr = PsgdErr.EPSGD_CFWP_A0;
                }
                if (perr == PsgdErr.EPSGD_SUCCESS && System.IO.Directory.Exists(wsroot)) {
                    perr = PsgdErr.EPSGD_CFWP_A1;
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    Workspaces wss = new Workspaces(_od);
                    if (wss.FindFolderName(_wsdirname) != null) {
                        perr = PsgdErr.EPSGD_CFWP_A2;
                    }
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    try {
                        System.IO.Directory.CreateDirectory(wsroot);
                        if (System.IO.Directory.Exists(wsroot) == false) {
                            perr = PsgdErr.EPSGD_CFWP_A3;
                        } else {
                            try {
                                System.IO.Directory.Delete(wsroot);
                            } catch (Exception e2) {
                                Log.WriteException(e2.HResult, e2, "CheckWorkspaceDir");
                            }
                        }
                    } catch (Exception e) {
                        Log.WriteException(e.HResult, e, "CheckWorkspaceDir");
                        perr = PsgdErr.EPSGD_CFWP_A3;
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "CheckWorkspaceDir");
                perr = PsgdErr.EPSGD_CFWP_4B;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "CheckWorkspaceDir");
            return perr;
        }
        /// <summary>
        /// Moves the user's shell folders with RemoteStorageFileMigrate. The steps are a pre-scan,
        /// a free-space check, the copy, count checks, and then Commit outside DevelopMode. Any
        /// failure code triggers Rollback before returning.
        /// </summary>
        PsgdErr MigrateUserData(IUserInfo _user, string _wsroot) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "MigrateUserData");

            try {
                Wait(500);
                RemoteStorageFileMigrate FileMigrate = new RemoteStorageFileMigrate(_user);
                if (FileMigrate.PreScan() != 0) {
                    perr = PsgdErr.EPSGD_CFWP_35;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Pre-Scan]", "MigrateUserData");
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    // Free space is measured on the drive of the Downloads target path and must
                    // exceed the data size by 10 × 1024 × 1024 = 10,485,760 bytes. For
                    // 2,000,000,000 bytes of data, more than 2,010,485,760 bytes must be free.
                    System.IO.DriveInfo driveInfo = new System.IO.DriveInfo(_user.MigrateUserShellFolders[UserShellFolder.Downloads].To.ExpandPath[0].ToString());
                    if (driveInfo.TotalFreeSpace < FileMigrate.TotalSize + (10 * 1024 * 1024)) {
                        perr = PsgdErr.EPSGD_CFWP_33;
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Disk Free Space]", "MigrateUserData");
                    }
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    if (FileMigrate.Execute() == 0) {
                        Log.Write(LogLevels.Level2, LogTypes.Info, (int)perr, string.Format(
                            "TotalDirs[{0}]=CopyDirs[{1}] TotalFiles[{2}]=CopyFiles[{3}] TotalSize[{4}]=CopySize[{5}]",
                                        FileMigrate.TotalDirs, FileMigrate.CopyDirs,
                                        FileMigrate.TotalFiles, FileMigrate.CopyFiles,
                                        FileMigrate.TotalSize, FileMigrate.CopySize), "MigrateUserData");
                        // The copied totals must equal the scanned totals exactly. Each copied
                        // directory that equals a shell folder's From path is then counted, and
                        // fewer matches than shell folder names gives CFWP_34.
                        if (FileMigrate.TotalDirs == FileMigrate.CopyDirs
                            && FileMigrate.TotalFiles == FileMigrate.CopyFiles
                            && FileMigrate.TotalSize == FileMigrate.CopySize) {
                            // フォルダー数確認
                            int cnt = 0;
                            foreach (XDir dir in FileMigrate.CopyDirPaths) {
                                foreach (KeyValuePair<UserShellFolder, MigrateUserShellFolder> kvpair in _user.MigrateUserShellFolders) {
                                    if (String.Compare(dir.ExpandPathWithoutBackslash, kvpair.Value.From.ExpandPathWithoutBackslash, true) == 0) {
                                        cnt++;
                                        break;
                                    }
                                }
                            }
                            if (cnt < Enum.GetNames(typeof(UserShellFolder)).Length) {
                                perr = PsgdErr.EPSGD_CFWP_34;
                                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Migrate Data(Folder Num)]", "MigrateUserData");
                            }
                        } else {
                            perr = PsgdErr.EPSGD_CFWP_38;
                            Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Migrate Data(Data Num)]", "MigrateUserData");
                        }
                    } else {
                        perr = PsgdErr.EPSGD_CFWP_36;
                        Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Migrate Data]", "MigrateUserData");
                    }
                }
                if (perr == PsgdErr.EPSGD_SUCCESS && DevelopMode == false) {
                    if (FileMigrate.Commit() == 0) {
                        // After Commit returns 0, the deleted file count and size must equal the
                        // copied ones.
                        if (FileMigrate.CopyFiles != FileMigrate.DeleteFiles || FileMigrate.CopySize != FileMigrate.DeleteSize) {
                            perr = PsgdErr.EPSGD_CFWP_39;
                            Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Delete Migrated Data]", "MigrateUserData");
                        }
                    }
                }
                if (perr != PsgdErr.EPSGD_SUCCESS) {
                    FileMigrate.Rollback();
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "MigrateUserData");
                perr = PsgdErr.EPSGD_CFWP_32;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can't migrate user data", "MigrateUserData");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "MigrateUserData");
            return perr;
        }
        /// <summary>
        /// Returns 0 on success, 1 when the account is missing, 2 when the workspace is missing and
        /// 10000 on an exception. SelectedRemoteStorageAccount is updated as soon as the account is
        /// found, even if the workspace then turns out to be missing.
        /// </summary>
        int GetSelectedWorkspaceInfo() {
            int rtn = 0;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "GetSelectedWorkspaceInfo");
            try {
                IRemoteStorageAccount odainfo = RemoteStorage.Find(a => String.Compare(a.Id, Onedrive_SelectedItem, true) == 0);
                if (odainfo != null) {
                    SelectedRemoteStorageAccount = odainfo;
                    Workspaces wss = new Workspaces(SelectedRemoteStorageAccount);
                    WorkspaceInfo wsinfo = wss.Find(a => String.Compare(a.Id, Workspace_SelectedItem, true) == 0);
                    if (wsinfo != null) {
                        SelectedWorkspaceInfo = wsinfo;
                    } else {
                        rtn = 2;        // Workspaceが見つからない
                    }
                } else {
                    rtn = 1;            // OneDriveが見つからない
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "GetSelectedWorkspaceInfo");
                rtn = 10000;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, rtn, null, "GetSelectedWorkspaceInfo");
            return rtn;
        }
        /// <summary>
        /// Applies the user's workspace. It records which drives to protect, unprotects, redirects
        /// the shell folders to the To paths or the one-time ones, asks the service to protect the
        /// session's drives for the listed accounts, sets the storage and Explorer drive policies,
        /// and has the service reload workspaces. Each step runs only after the previous one
        /// succeeded. A failed switch that is not one-time points the folders back to From and
        /// unprotects, and Explorer is refreshed unless an exception occurs.
        /// </summary>
        PsgdErr SetWarkspace(IUserInfo _ui, bool _onetime) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            DriveBits protectdrivebits = DriveBits.D;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "SetWarkspace");
            try {
                // The protected drives are read before SetUnprotect clears the policies.
                protectdrivebits = Env.Drive.GetProtectDrives();
                SetUnprotect();
                if (SetShellFolder(false, _ui, false, _onetime) != 0) {
                    perr = PsgdErr.EPSGD_CFWP_85;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can't setting shell folder", "SetWarkspace");
                }
                if (perr == PsgdErr.EPSGD_SUCCESS) {
                    if (DevelopMode == false) {
                        // One-time mode protects with all accounts; otherwise only the user's own
                        // account is used.
                        List<IRemoteStorageAccount> rsas = new List<IRemoteStorageAccount>();
                        if (_onetime) {
                            rsas.AddRange(RemoteStorage.ToArray());
                        } else {
                            rsas.Add(PDUsers.Me.RemoteStorageAccount);
                        }
                        if (SvcIpcClient.Protect(Env.User.SessionId, PDUsers.Me, Env.Drive.GetDriveDevices(), protectdrivebits, true, rsas)!= 0) {
                            perr = PsgdErr.EPSGD_CFWP_AC;
                            Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can't enter protected mode", "SetWarkspace");
                        }
                    }
                    if (perr == PsgdErr.EPSGD_SUCCESS) {
                        Policy.RemoteStoragePolicy.SetProtect();
                    }
                    if (perr == PsgdErr.EPSGD_SUCCESS && Settings.SystemProtectPolicy) {
                        // Unlimited hides no drives. InvisibleProtectedOnly hides the protected
                        // drives except the ephemeral one, whose bit is cleared with AND NOT. Any
                        // other mode hides all protected drives.
                        switch (Settings.InitExplorerDisplayDrive) {
                            case ExplorerDisplayDriveMode.Unlimited: // 他のドライブは見える
                                Policy.Explorer.NoDrives = null;
                                break;
                            default:
                                Policy.Explorer.NoDrives = (int)protectdrivebits;
                                break;
                            case ExplorerDisplayDriveMode.InvisibleProtectedOnly:
                                if (Env.IsUsingEphemeralDrive == true && EphemeralDrive.DriveLetter != null && EphemeralDrive.DriveLetter.Length > 0) {
                                    DriveBits db = Env.Drive.ConvertDriveCharToNumber(EphemeralDrive.DriveLetter[0]);
                                    Policy.Explorer.NoDrives = ((int)protectdrivebits) & ~((int)(db));
                                } else {
                                    Policy.Explorer.NoDrives = (int)protectdrivebits;
                                }
                                break;
                        }

                        // With InitExplorerAccessRestriction set to 1, access to the protected
                        // drives' contents is also blocked.
                        if (Settings.InitExplorerAccessRestriction == 1) {
                            Policy.Explorer.NoViewOnDrive = (int)Env.Drive.GetProtectDrives_NoViewOnDrive();
                        }
                    }
                    if (perr == PsgdErr.EPSGD_SUCCESS && DevelopMode == false) {
                        if (SvcIpcClient.ReloadWorkspaces(Env.User.SessionId) != 0) {
                            perr = PsgdErr.EPSGD_CFWP_51;
                            Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can't Reloading workspace information for OneDrive file monitoring processing", "SetWarkspace");
                        }
                    }
                }
                if (perr != PsgdErr.EPSGD_SUCCESS) {
                    if (_onetime == false) {
                        SetShellFolder(true, _ui, true, false);
                        SetUnprotect();
                    }
                }
                RefreshExplorerPolicy();
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SetWarkspace");
                perr = PsgdErr.EPSGD_CFWP_47;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Switch workspace failed", "SetWarkspace");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "SetWarkspace");
            return perr;
        }
        /// <summary>
        /// Redirects each known folder tied to a UserShellFolder value, in one of three modes.
        /// _from points the folders at the original From paths and unhides those folders.
        /// Otherwise, when not one-time, they point at the To paths and the From folders are
        /// hidden; in one-time mode they point at the one-time folders, also hiding From. Values
        /// with no known folder are skipped. It returns 0 or the first failure code, stopping
        /// there: 1–3 for From, 4–6 for To and 7–9 for one-time, plus 10000 on an exception. With
        /// _ignore set, failed calls are passed over, but a missing entry still stops the loop.
        /// </summary>
        int SetShellFolder(bool _from, IUserInfo _ui, bool _ignore, bool _onetime) {
            int perr = 0;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "SetShellFolder");
            try {
                foreach (UserShellFolder target_usf in Enum.GetValues(typeof(UserShellFolder))) {
                    // FolderId2 holds a second known folder id that is pointed at the same path,
                    // for the folders that have one.
                    Guid FolderId = Guid.Empty;
                    Guid FolderId2 = Guid.Empty;
                    switch (target_usf) {
                        case UserShellFolder.Downloads:
                            FolderId = KnownFolder.Downloads;
                            FolderId2 = KnownFolder.LocalDownloads;
                            break;
                        case UserShellFolder.SavedGames:
                            FolderId = KnownFolder.SavedGames;
                            break;
                        case UserShellFolder.Contacts:
                            FolderId = KnownFolder.Contacts;
                            break;
                        case UserShellFolder.Desktop:
                            FolderId = KnownFolder.Desktop;
                            FolderId2 = KnownFolder.ThisPCDesktopFolder;
                            break;
                        case UserShellFolder.Favorites:
                            FolderId = KnownFolder.Favorites;
                            break;
                        case UserShellFolder.Music:
                            FolderId = KnownFolder.Music;
                            FolderId2 = KnownFolder.LocalMusic;
                            break;
                        case UserShellFolder.Pictures:
                            FolderId = KnownFolder.Pictures;
                            FolderId2 = KnownFolder.LocalPictures;
                            break;
                        case UserShellFolder.Videos:
                            FolderId = KnownFolder.Videos;
                            FolderId2 = KnownFolder.LocalVideos;
                            break;
                        case UserShellFolder.Documents:
                            FolderId = KnownFolder.Documents;
                            FolderId2 = KnownFolder.LocalDocuments;
                            break;
                    }

                    Log.Write(LogLevels.Level2, LogTypes.Info, 0, string.Format("usf={0}, folderid={1}, folderid2={2}", target_usf, FolderId, FolderId2), "SetShellFolder");

                    if (FolderId != Guid.Empty) {
                        if (_from) {
                            // FirstOrDefault on a missing key gives a default pair whose Value is
                            // null. The nullable wrapper always has a value, so the null test on
                            // Value.Value is what detects the missing entry.
                            KeyValuePair<UserShellFolder, MigrateUserShellFolder>? SF = _ui.MigrateUserShellFolders.Where(a => a.Key == (target_usf)).FirstOrDefault();
                            Log.Write(LogLevels.Level2, LogTypes.Info, 0, "ShellFolderPath from=" + SF.Value.Value?.From.ExpandPathWithoutBackslash, "SetShellFolder");
                            if (SF.Value.Value != null) {
                                if (SF.Value.Value.From.Exists == false) {
                                    SF.Value.Value.From.Create();
                                }
                                // The static ids are copied into locals before being passed by
                                // ref, so the KnownFolder table is not changed.
                                if (SHSetKnownFolderPath(ref FolderId, 0, IntPtr.Zero, SF.Value.Value.From.ExpandPathWithoutBackslash) != S_OK) {
                                    if (_ignore == false) {
                                        perr = 2;
                                        break;
                                    }
                                } else {
                                    SetSHFAttributes(false, SF.Value.Value.From.ExpandPathWithoutBackslash);
                                }
                                if (perr == 0 && FolderId2 != Guid.Empty) {
                                    if (SHSetKnownFolderPath(ref FolderId2, 0, IntPtr.Zero, SF.Value.Value.From.ExpandPathWithoutBackslash) != S_OK) {
                                        if (_ignore == false) {
                                            perr = 3;
                                            break;
                                        }
                                    }
                                }
                            } else {
                                perr = 1;
                                break;
                            }
                        } else if (_onetime == false) {
                            KeyValuePair<UserShellFolder, MigrateUserShellFolder>? SF = _ui.MigrateUserShellFolders.Where(a => a.Key == (target_usf)).FirstOrDefault();
                            Log.Write(LogLevels.Level2, LogTypes.Info, 0, "ShellFolderPath to=" + SF.Value.Value?.To.ExpandPathWithoutBackslash, "SetShellFolder");
                            if (SF.Value.Value != null) {
                                if (SHSetKnownFolderPath(ref FolderId, 0, IntPtr.Zero, SF.Value.Value.To.ExpandPathWithoutBackslash) != S_OK) {
                                    if (_ignore == false) {
                                        perr = 5;
                                        break;
                                    }
                                } else {
                                    SetSHFAttributes(true, SF.Value.Value.From.ExpandPathWithoutBackslash);
                                }
                                if (perr == 0 && FolderId2 != Guid.Empty) {
                                    if (SHSetKnownFolderPath(ref FolderId2, 0, IntPtr.Zero, SF.Value.Value.To.ExpandPathWithoutBackslash) != S_OK) {
                                        if (_ignore == false) {
                                            perr = 6;
                                            break;
                                        }
                                    }
                                }
                            } else {
                                perr = 4;
                                break;
                            }
                        } else {
                            KeyValuePair<UserShellFolder, XDir>? SF = _ui.OnetimeUserShellFolders.Where(a => a.Key == (target_usf)).FirstOrDefault();
                            KeyValuePair<UserShellFolder, MigrateUserShellFolder>? SFF = _ui.MigrateUserShellFolders.Where(a => a.Key == (target_usf)).FirstOrDefault();
                            if (SF.Value.Value != null && SFF.Value.Value != null) {
                                Log.Write(LogLevels.Level2, LogTypes.Info, perr, "ShellFolderPath " + SF.Value.Value.ExpandPathWithoutBackslash, "SetShellFolder");
                                if (SHSetKnownFolderPath(ref FolderId, 0, IntPtr.Zero, SF.Value.Value.ExpandPathWithoutBackslash) != S_OK) {
                                    if (_ignore == false) {
                                        perr = 8;
                                        break;
                                    }
                                } else {
                                    SetSHFAttributes(true, SFF.Value.Value.From.ExpandPathWithoutBackslash);
                                }
                                if (perr == 0 && FolderId2 != Guid.Empty) {
                                    if (SHSetKnownFolderPath(ref FolderId2, 0, IntPtr.Zero, SF.Value.Value.ExpandPathWithoutBackslash) != S_OK) {
                                        if (_ignore == false) {
                                            perr = 9;
                                            break;
                                        }
                                    }
                                }
                            } else {
                                perr = 7;
                                break;
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SetShellFolder");
                perr = 10000;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, perr, null, "SetShellFolder");
            return perr;
        }
        /// <summary>
        /// Sets or clears the Hidden and System attributes together on a folder. It returns 10000
        /// when the folder cannot be updated.
        /// </summary>
        int SetSHFAttributes(bool _hidden, string _path) {
            int rtn = 0;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "SetSHFAttributes");
            try {
                System.IO.DirectoryInfo DI = new System.IO.DirectoryInfo(_path);
                if (_hidden) {
                    DI.Attributes |= System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System;
                } else {
                    DI.Attributes &= ~(System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System);
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SetSHFAttributes");
                rtn = 10000;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, rtn, null, "SetSHFAttributes");
            return rtn;
        }
        /// <summary>
        /// Sends SHCNE_ASSOCCHANGED with SHCNF_FLUSH so the shell refreshes after folder and policy
        /// changes. The flush flag makes the call return only after the notification is handled.
        /// </summary>
        void RefreshExplorerPolicy() {
            int rtn = 0;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "RefreshExplorerPolicy");
            try {
                SHChangeNotify((int)Win32API.HChangeNotifyEventID.SHCNE_ASSOCCHANGED, (int)Win32API.HChangeNotifyFlags.SHCNF_IDLIST | (int)Win32API.HChangeNotifyFlags.SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "RefreshExplorerPolicy");
                rtn = 10000;
            }
            Log.Write(LogLevels.Level2, LogTypes.End, rtn, null, "RefreshExplorerPolicy");
        }
        /// <summary>
        /// Saves the account collection up to RetryNum times, waiting 100 ms after each failure.
        /// Three failures therefore take about 300 ms before CFWP_24 is returned.
        /// </summary>
        PsgdErr SaveRemoteStorageAccountInfo(IRemoteStorage _oda) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "SaveRemoteStorageAccountInfo");
            try {
                bool rtn = false;
                for (int retry = 0; retry < RetryNum; retry++) {
                    if (_oda.Save() == 0) {
                        rtn = true;
                        break;
                    }
                    Wait(100);
                }
                if (rtn == false) {
                    perr = PsgdErr.EPSGD_CFWP_24;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Saving storage information file failed.", "SaveRemoteStorageAccountInfo");
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SaveRemoteStorageAccountInfo");
                perr = PsgdErr.EPSGD_CFWP_1E;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Reason[Save RemoteStorageAccount Info]", "SaveRemoteStorageAccountInfo");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "SaveRemoteStorageAccountInfo");
            return perr;
        }
        /// <summary>
        /// Saves the workspace list with the same retry rule, returning CFWP_53 when every attempt
        /// fails.
        /// </summary>
        PsgdErr SaveWorkspaceInfo(Workspaces _wss) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "SaveWorkspaceInfo");
            try {
                bool rtn = false;
                for (int retry = 0; retry < RetryNum; retry++) {
                    if (_wss.Save() == PsgdErr.EPSGD_SUCCESS) {
                        rtn = true;
                        break;
                    }
                    Wait(100);
                }
                if (rtn == false) {
                    perr = PsgdErr.EPSGD_CFWP_53;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Save workspace information failed, please check free space (for Diskfull) and permissions (for access violation)", "SaveWorkspaceInfo");
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SaveWorkspaceInfo");
                perr = PsgdErr.EPSGD_CFWP_46;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can't save workspace information", "SaveWorkspaceInfo");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "SaveWorkspaceInfo");
            return perr;
        }
        /// <summary>
        /// Saves the user list with the same retry rule, returning CFWP_5B when every attempt
        /// fails.
        /// </summary>
        PsgdErr SaveUserInfo(Users _user) {
            PsgdErr perr = PsgdErr.EPSGD_SUCCESS;
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "SaveUserInfo");
            try {
                bool rtn = false;
                for (int retry = 0; retry < RetryNum; retry++) {
                    if (_user.Save() == PsgdErr.EPSGD_SUCCESS) {
                        rtn = true;
                        break;
                    }
                    Wait(100);
                }
                if (rtn == false) {
                    perr = PsgdErr.EPSGD_CFWP_5B;
                    Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Saving user information file failed.", "SaveUserInfo");
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SaveUserInfo");
                perr = PsgdErr.EPSGD_CFWP_5A;
                Log.Write(LogLevels.Level1, LogTypes.Message, (int)perr, "Can't save PassageDrive user information", "SaveUserInfo");
            }

            Log.Write(LogLevels.Level2, LogTypes.End, (int)perr, null, "SaveUserInfo");
            return perr;
        }
        /// <summary>
        /// Packs the page into bits 16–23, the control result into bits 8–15 and the page result
        /// into bits 0–7, keeping the low byte of each. Page 3, control result 0 and a page result
        /// of 0x1D4 give (3 &lt;&lt; 16) | (0 &lt;&lt; 8) | 0xD4 = 0x0300D4.
        /// </summary>
        int CreateLastStatusNum(int _page, PsgdErr _ctrlrtn, PsgdErr _pagertn) {
            int rtn = 0;
            try {
                rtn = ((_page & 0xff) << 16) | (((int)_ctrlrtn & 0xff) << 8) | ((int)_pagertn & 0xff);
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "CreateLastStatusNum");
            }
            return rtn;
        }
        /// <summary>
        /// Replaces Messages with English or Chinese texts when Env.Language is Eng or Chs; any
        /// other language keeps the default table. The new table must keep the same rows and
        /// columns, because _PageControl reads fixed cells.
        /// </summary>
        public void InitializeMultiLanguage() {
            string fErr0 = null;
            string fErr1 = null;
            string fErr2 = null;
            string fErr3 = null;
            string fErr4 = null;

            string sErr0 = null;

            string mes5 = null;
            string mes12 = null;
            string mes13 = null;

            try {

                if (Env.Language == Language.Eng) {
                    fErr0 = "Workspace name and folder name are needed.";
                    fErr1 = "The Workspace name contains unusable characters.";
                    fErr2 = "There is already a Workspace with the same name.";
                    fErr3 = "There is already a Workspace folder with the same name.";
                    fErr4 = "Can not create a Workspace folder.";

                    sErr0 = "Failed to create Workspace.\n" + Env.ProductShortName + " can not be used unless Workspace creation is completed.";

                    mes12 = "Failed to switch to Workspace.";
                    mes13 = Env.ProductShortName + " processing can not continue.";

                    mes5 = "\"One-timeWorkspace\" can not be used.";
                } else if (Env.Language == Language.Chs) {
                    fErr0 = "工作区名及文件夹名是必须输入项目。";
                    fErr1 = "输入的文件夹名中包含不可使用的文字。";
                    fErr2 = "输入的工作区名已存在。";
                    fErr3 = "输入的文件夹名已存在。";
                    fErr4 = "无法创建工作区文件夹。";

                    sErr0 = "工作区创建失败。\n工作区未创建成功之前无法使用" + Env.ProductShortName + "。";

                    mes12 = "工作区切换失败。";
                    mes13 = "无法继续执行" + Env.ProductShortName + "处理。";

                    mes5 = "”临时工作区”无法使用。";
                }
                // Both branches assign every text, so these guards only make sure that no cell is
                // ever null.
                if (Env.Language == Language.Eng || Env.Language == Language.Chs) {
                    if (fErr0 == null) { fErr0 = ""; }
                    if (fErr1 == null) { fErr1 = ""; }
                    if (fErr2 == null) { fErr2 = ""; }
                    if (fErr3 == null) { fErr3 = ""; }
                    if (fErr4 == null) { fErr4 = ""; }

                    if (sErr0 == null) { sErr0 = ""; }

                    if (mes12 == null) { mes12 = ""; }
                    if (mes13 == null) { mes13 = ""; }
                    if (mes5 == null) { mes5 = ""; }

                    Messages = new string[,]{
                        { "", "", "", "", "" },
                      { fErr0,
                        fErr1,
                        fErr2,
                        fErr3,
                        fErr4 },
                      { sErr0,
                        "",
                        "",
                        "",
                        "" },
                      { "", "", "", "", "" },
                        { mes12,
                          "",
                          "",
                          "",
                          "" },
                        { mes5,
                          "",
                          "",
                          "",
                          "" },
                        { mes13,
                          "",
                          "",
                          "",
                          "" }
                      };
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "InitializeMultiLanguage");
            }
        }
        /// <summary>
        /// This IServiceRequest member forwards the registry write to SvcIpcClient and returns its
        /// code unchanged.
        /// </summary>
        public int RegistrySetValue(string key, string subkey, string name, object value, RegistryValueKind valueKind) {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, string.Format("Update key:{0}, subkey:{1}, name:{2}, value:{3}", key, subkey, name, value));
            int perr = SvcIpcClient.RegistrySetValue(key, subkey, name, value, valueKind);
            Log.Write(LogLevels.Level2, LogTypes.End, perr);
            return perr;
        }
        /// <summary>
        /// This IServiceRequest member forwards the registry delete to SvcIpcClient and returns its
        /// code unchanged.
        /// </summary>
        public int RegistryDeleteValue(string key, string subkey, string name) {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, "Update key:" + key + ", subkey:" + subkey + ", name:" + name);
            int perr = SvcIpcClient.RegistryDeleteValue(key, subkey, name);
            Log.Write(LogLevels.Level2, LogTypes.End, perr);
            return perr;
        }
        /// <summary>
        /// Reports whether any process named FirstLogonAnim is running, which Page0 takes as
        /// Windows' first sign-in. An error counts as false.
        /// </summary>
        private bool CheckFirstLogonAnim() {
            bool rtn = false;
            Process[] processes = null;
            try {
                processes = Process.GetProcessesByName("FirstLogonAnim");
                if (processes != null && processes.Length > 0) {
                    rtn = true;
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "CheckFirstLogonAnim");
            }
            return rtn;
        }

        /// <summary>
        /// Gets the ephemeral drive's format state, waiting for completion when the format has not
        /// started or its state is unknown. The completion callback is registered right after the
        /// current state is read. Any exception gives Failed, and the connection is closed in every
        /// case.
        /// </summary>
        private FormatResult GetFormatState() {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "GetFormatState");
            FWPFControl fwpf = null;
            try {
                fwpf = FWPFUtil.GetConnectionInstance();

                IVDriveCtrl vCtrl = fwpf.GetVDriveCtrl();
                _formatEvent = new ManualResetEvent(false);

                _formatStatus = vCtrl.GetFormatState();
                vCtrl.SetFormatCompletedCallback(FormatCompletedEventHandler);

                int starttime = System.Environment.TickCount;
                int waittime = FormatWaitTime;

                bool loop = true;
                while (loop) {
                    // Success, Started, Failed and Timeout end the wait; NotStarted and Unknown
                    // keep waiting for the callback.
                    switch (_formatStatus) {
                        case FormatResult.Success:
                        case FormatResult.Started:
                        case FormatResult.Failed:
                        case FormatResult.Timeout:
                            loop = false;
                            break;
                        case FormatResult.NotStarted:
                        case FormatResult.Unknown:
                            break;
                        default:
                            break;
                    }
                    if (loop == false) {
                        break;
                    }
                    // The remaining time is recomputed on each pass, so all the waits together
                    // stay within FormatWaitTime. After 120,000 ms have passed, the next wait is
                    // 180,000 ms. A timed-out wait sets Timeout, which ends the loop on the next
                    // check.
                    waittime = FormatWaitTime - (System.Environment.TickCount - starttime);
                    if (_formatEvent.WaitOne(waittime) == false) {
                        _formatStatus = FormatResult.Timeout;
                    }
                }

                Log.Write(LogLevels.Level2, LogTypes.Info, (int)_formatStatus, "Format Status :" + _formatStatus.ToString(), "GetFormatState");
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "GetFormatState");
                _formatStatus = FormatResult.Failed;
            }
            try {
                fwpf?.Close();
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "GetFormatState");
            }

            Log.Write(LogLevels.Level2, LogTypes.End, 0, _formatStatus.ToString(), "GetFormatState");
            return _formatStatus;
        }

        /// <summary>
        /// Called when the format completes. It stores the result, then signals the event that
        /// GetFormatState is waiting on.
        /// </summary>
        private void FormatCompletedEventHandler(FormatResult result) {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, result.ToString(), "FormatCompletedEventHandler");
            _formatStatus = result;
            _formatEvent.Set();

            Log.Write(LogLevels.Level2, LogTypes.End, 0, null, "FormatCompletedEventHandler");
        }
        /// <summary>
        /// Writes the page status and the page number as DWORDs under the volatile per-user
        /// InitResult key. Failures are only logged.
        /// </summary>
        private static void SetInitResult(PsgdErr InitResult, int OnetimeErrorPage) {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "SetInitResult");
            try {
                using (RegistryKey rk_personal = Registry.CurrentUser.CreateSubKey("Volatile PassageDrive InitResult", true)) {
                    if (rk_personal != null) {
                        rk_personal.SetValue("InitResult", (int)InitResult, RegistryValueKind.DWord);
                        rk_personal.SetValue("OnetimeErrorPage", OnetimeErrorPage, RegistryValueKind.DWord);
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "SetInitResult");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, 0, null, "SetInitResult");
        }
        /// <summary>
        /// Deletes both values from that key after a successful page. Each delete has its own try
        /// block, so one failure does not stop the other.
        /// </summary>
        private static void CheckInitResult() {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "CheckInitResult");
            try {
                using (RegistryKey rk_personal = Registry.CurrentUser.OpenSubKey("Volatile PassageDrive InitResult", true)) {
                    if (rk_personal.GetValue("InitResult") != null) {
                        rk_personal.DeleteValue("InitResult", false);
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "CheckInitResult");
            }
            try {
                using (RegistryKey rk_personal = Registry.CurrentUser.OpenSubKey("Volatile PassageDrive InitResult", true)) {
                    if (rk_personal.GetValue("OnetimeErrorPage") != null) {
                        rk_personal.DeleteValue("OnetimeErrorPage", false);
                    }
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "CheckInitResult");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, 0, null, "CheckInitResult");
        }
        /// <summary>
        /// Chooses the first workspace of SelectedRemoteStorageAccount and selects it for the user.
        /// When the account has no workspaces, nothing is chosen.
        /// </summary>
        void AutomaticModeSetting() {
            Log.Write(LogLevels.Level2, LogTypes.Start, 0, null, "AutomaticModeSetting");
            try {
                Workspaces wss = new Workspaces(SelectedRemoteStorageAccount);
                if (wss.Count > 0) {
                    SelectedWorkspaceInfo = wss[0];
                    PDUsers.Me.SelectEnv(SelectedRemoteStorageAccount, SelectedWorkspaceInfo);
                }
            } catch (Exception e) {
                Log.WriteException(e.HResult, e, "AutomaticModeSetting");
            }
            Log.Write(LogLevels.Level2, LogTypes.End, 0, null, "AutomaticModeSetting");
        }
    }
}
