/*
 * Implements a WPF window that lists the files cached from the chosen remote storage workspace,
 * lets the user switch workspaces, and shows license and free-space status. The constructor picks
 * a storage backend from Env.WorkspaceType and resolves the account and workspace chosen at
 * startup through InitResult. Outside one-time mode it then starts two repeating timers, and each
 * tick moves onto the UI dispatcher to rebuild either the cached-file list
 * (RefreshCachedFilesInfo) or the workspace list (RefreshWorkspaceInfo). Both refreshes compare
 * fresh data with the bound ObservableCollections and edit them in place, and a busy flag guards
 * each one against re-entry. SelectedWorkspaceId decides which cache view is read and which header
 * icon shows, and public methods back up, restore or clear desktop icon positions through
 * DesktopIcon, with optional dialogs.
 */
#pragma warning disable CS0108

using Shell32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Diagnostics;
using System.ServiceProcess;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
  public partial class PsgdPlate : Window, INotifyPropertyChanged
  {
    /// <summary>
    /// True when construction ran to its end without failure, and also in admin-control mode, where
    /// setup stops early; callers should check it before using the window.
    /// </summary>
    public bool CtorStatus { get; private set; }
    /// <summary>
    /// Font name from Settings, copied only when settings initialised successfully; stays empty
    /// otherwise.
    /// </summary>
    public string PlateFont { get; set; } = "";

    /// <summary>
    /// Backing field for SelectedWorkspace; null stands for the outside-workspace entry.
    /// </summary>
    private WorkspaceInfo _SelectedWorkspace = null;

    private string _SelectedWorkspaceId = "";
    private string _SelectedOneDriveDisplayName = "";
    private string _SelectedWorkspaceDisplayName = "";
    /// <summary>
    /// Display name of the pseudo workspace with id "00000000", used for files outside any
    /// workspace; StrLang chooses it from Env.Language when the window is created.
    /// </summary>
    private string OUTSIDE_WORKSPACE_NAME = StrLang("その他", "Other", "其他");
    /// <summary>
    /// Shell details column index of the availability-status property, found by
    /// GetExPropertyColumnId; -1 when no column matched, and passed to every CachedFile for reading
    /// sync state.
    /// </summary>
    public int AvailabilityStatusColId { get; set; } = -1;

    /// <summary>
    /// Items shown in listbox_CachedFiles; RefreshCachedFilesInfo edits them in place, and a
    /// workspace change clears them.
    /// </summary>
    private ObservableCollection<CachedFile> CachedFiles { get; set; }
    private ICollectionView CachedFilesView { get; set; }

    /// <summary>
    /// Latest cache view read by RefreshCachedFilesInfo; set to null whenever the selection changes
    /// or the selected workspace drops out.
    /// </summary>
    private List<RemoteStorageCacheViewInfo> CacheLastTime = new List<RemoteStorageCacheViewInfo>();

    /// <summary>
    /// Fires every Settings.PlateViewInterval seconds, at least once per second, to refresh the
    /// cached-file list.
    /// </summary>
    private System.Timers.Timer CachedFilesWatchTimer { get; set; }

    /// <summary>
    /// Rows in WorkspaceSelector, including the outside row with id "00000000";
    /// RefreshWorkspaceInfo only adds rows and never removes them.
    /// </summary>
    private ObservableCollection<WSInfo> WSInfos { get; set; }
    private ICollectionView WorkSpaceInfosView { get; set; }
    /// <summary>
    /// Fires every Settings.PlateWorkspaceInterval seconds, at least once per second, to re-read
    /// workspaces.
    /// </summary>
    private System.Timers.Timer WorkspaceInfoWatchTimer { get; set; }

    private string _AvailableSpaceStatus;
    private string _LicenseMessage = "";
    /// <summary>
    /// Created on the first license check that needs it and reused afterwards.
    /// </summary>
    private PsgdLic PsgdLicLib { get; set; }

    /// <summary>
    /// Backend chosen in the constructor from Env.WorkspaceType; GetRemoteStorageAccount searches
    /// its accounts.
    /// </summary>
    private IRemoteStorage RemoteStorage { get; set; }
    /// <summary>
    /// Workspaces of the current account; RefreshWorkspaceInfo replaces it with a fresh read on
    /// each pass.
    /// </summary>
    private Workspaces Workspaces { get; set; }
    public IRemoteStorageAccount RemoteStorageAccount { get; set; }
    /// <summary>
    /// Setting this also sets the id and display name, which updates the header icon and notifies
    /// bindings; null maps to id "00000000" and the outside-workspace name.
    /// </summary>
    private WorkspaceInfo SelectedWorkspace
    {
      get
      {
        return _SelectedWorkspace;
      }
      set
      {
        _SelectedWorkspace = value;
        if (_SelectedWorkspace != null)
        {
          this.SelectedWorkspaceId = _SelectedWorkspace.Id;
          this.SelectedWorkspaceDisplayName = _SelectedWorkspace.DisplayName;
        }
        else
        {
          this.SelectedWorkspaceId = "00000000";
          this.SelectedWorkspaceDisplayName = OUTSIDE_WORKSPACE_NAME;
        }
      }
    }

    #region 表示非表示更新
    /// <summary>
    /// Id that picks the cache view and the header icon; every assignment calls SetWorkspaceIcon,
    /// then raises PropertyChanged.
    /// </summary>
    private string SelectedWorkspaceId
    {
      get
      {
        return _SelectedWorkspaceId;
      }
      set
      {
        _SelectedWorkspaceId = value;
        // The field was assigned just above, so SetWorkspaceIcon, which reads this property,
        // already sees the new id.
        SetWorkspaceIcon();
        this.SetProperty(ref _SelectedWorkspaceId, value);
      }
    }
    #endregion

    private WorkspaceInfo ViewWorkspace { get; set; }

    public string SelectedOneDriveDisplayName
    {
      get
      {
        return _SelectedOneDriveDisplayName;
      }
      set
      {
        this.SetProperty(ref _SelectedOneDriveDisplayName, value);
      }
    }

    public string SelectedWorkspaceDisplayName
    {
      get
      {
        return _SelectedWorkspaceDisplayName;
      }
      set
      {
        this.SetProperty(ref _SelectedWorkspaceDisplayName, value);
      }
    }

    public string LicenseMessage
    {
      get { return _LicenseMessage; }

      set
      {
        _LicenseMessage = value;
        this.SetProperty(ref _LicenseMessage, value);
      }
    }

    /// <summary>
    /// Free-space text for the ephemeral drive, or empty; SetAvailableSpaceStatus rewrites it after
    /// each refresh.
    /// </summary>
    public string AvailableSpaceStatus
    {
      get { return _AvailableSpaceStatus; }
      set
      {
        _AvailableSpaceStatus = value;
        this.SetProperty(ref _AvailableSpaceStatus, value);
      }
    }

    public string PsgdVersion { get; set; }
    /// <summary>
    /// Message returned by LicenseAuth during construction; empty when the license is valid or not
    /// required.
    /// </summary>
    public string ResultLicenseAuth;

    /// <summary>
    /// Busy flags: RefreshCachedFilesInfo, RefreshWorkspaceInfo and LicenseAuth return at once when
    /// entered again before the previous call has cleared its flag.
    /// </summary>
    private bool Processing_RefreshCFI = false;
    private bool Processing_RefreshWS = false;
    private bool Processing_LicenseAuth = false;

    /// <summary>
    /// Builds the window in steps guarded by rc: backend (1), account (2), then, outside one-time
    /// mode, workspace list (3) and selected workspace (4). Each step runs only while rc is still
    /// 0, so the first failure skips the rest. An exception sets rc 5 and clears both results.
    /// Binding, timers and the license check run only when an account was found and, outside
    /// one-time mode, a workspace too.
    /// </summary>
    public PsgdPlate()
    {
      int rc = 0;

      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "PsgdPlate");

      InitializeComponent();
      // Makes the window its own binding source, so PropertyChanged from SetProperty reaches the
      // bound controls.
      this.DataContext = this;

      PDTitle.Text = Env.ProductFullName;
      this.Title = Env.ProductFullName;

      IRemoteStorageAccount ors = null;
      WorkspaceInfo wi = null;
      try
      {
        if (Settings.InitStatus == PsgdErr.Success)
        {
          this.PlateFont = !string.IsNullOrEmpty(Settings.PlateFont) ? Settings.PlateFont : "";
        }

        // Version text is filled before the admin-control exit, so it is set in every mode.
        PsgdVersion = Env.ProductVersion.ToString();

        // In admin-control mode no backend, account, workspace or timer is created, yet CtorStatus
        // is true.
        if (App.IsAdminControl)
        {
          CtorStatus = true;
          return;
        }

        #region RemoteStorages
        if (rc == 0)
        {
          // Any workspace type not listed falls to the OneDrive backend through the default label.
          switch (Env.WorkspaceType)
          {
            case WorkspaceType.OneDrive:
            default:
              RemoteStorage = new OneDrives(false, null);
              break;
            case WorkspaceType.Workfolder:
              RemoteStorage = new Workfolder(false, null);
              break;
            case WorkspaceType.Box:
              RemoteStorage = new BoxDrive(false, null);
              break;
            case WorkspaceType.OtherOnetime:
              RemoteStorage = new AlwaysOnetime(false, null);
              break;
          }
          // Backends report a failed construction through LastError rather than by throwing.
          if (RemoteStorage.LastError != PsgdErr.Success)
          {
            rc = 1;
          }
        }

        if (rc == 0)
        {
          // Looks up the account id chosen at startup, ignoring case; null stops the remaining
          // steps.
          ors = GetRemoteStorageAccount(InitResult.SelectedRemoteStorageId);
          if (ors == null)
          {
            rc = 2;
          }
          Log.Write(LogLevels.DebugL2, LogTypes.Info, rc, string.Format("{0}", ors?.UserFolder), "PsgdPlate");
        }
        #endregion

        // One-time mode needs only the account: no workspace is resolved, and the null check on wi
        // below is skipped.
        if (!App.IsOnetimeMode)
        {
          #region Workspaces
          if (rc == 0)
          {
            // Workspace list for the resolved account; failure shows in its own CtorStatus.
            Workspaces = new Workspaces(ors);
            if (!Workspaces.CtorStatus)
            {
              rc = 3;
            }
          }

          if (rc == 0)
          {
            // GetWorkspace also requires the workspace folder to exist on disk, so a missing
            // folder fails construction just like an unknown id.
            wi = GetWorkspace(ors, InitResult.SelectedWorkspaceId);
            if (wi == null)
            {
              rc = 4;
            }
          }
          #endregion
        }
      }
      catch (Exception e)
      {
        Log.WriteException(e.HResult, e, "PsgdPlate");
        rc = 5;
        ors = null;
        wi = null;
      }

      // Construction fails without an account, or without a workspace unless in one-time mode;
      // CtorStatus is then false and no timer starts.
      if (ors == null || (wi == null && !App.IsOnetimeMode))
      {
        this.CtorStatus = false;

      }
      else
      {
        try
        {
          RemoteStorageAccount = ors;

          if (!App.IsOnetimeMode)
          {
            // Sets id, header icon and display name before any timer starts reading
            // SelectedWorkspaceId.
            this.SelectedWorkspace = wi;
            this.SelectedOneDriveDisplayName = RemoteStorageAccount.DisplayName;

            this.ViewWorkspace = wi;

            // The column is found by its header text, which is localized, so the English title is
            // the default and two UI culture LCIDs switch it to the matching translated title.
            string exPropName = "Availability status";
            int lcid = CultureInfo.CurrentUICulture.LCID;
            if (lcid == 1041)
            {
              exPropName = "可用性の状態";
            }
            else if (lcid == 2052)
            {
              exPropName = "可用性状态";
            }
            // Searches the shell columns of the account's user folder; -1 when no header matches.
            this.AvailabilityStatusColId = GetExPropertyColumnId(RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash, exPropName);

            // A pick in the workspace selector reloads the file list through
            // ListBox_WorkspaseList_SelectionChanged.
            WorkspaceSelector.listBox_WorkspaseList.SelectionChanged += new SelectionChangedEventHandler(this.ListBox_WorkspaseList_SelectionChanged);

            // The default view wraps CachedFiles and becomes the list's DataContext, so the list
            // shows whatever the refresh leaves in the collection.
            this.CachedFiles = new ObservableCollection<CachedFile>();
            this.CachedFilesView = CollectionViewSource.GetDefaultView(CachedFiles);
            this.listbox_CachedFiles.DataContext = CachedFilesView;

            // Settings are in seconds and are clamped to at least 1000 ms, since
            // System.Timers.Timer rejects a zero or negative interval; e.g. 5 gives 5000 ms and 0
            // gives 1000 ms.
            var viewIntervalMs = Settings.PlateViewInterval * 1000;
            if (viewIntervalMs < 1000)
            {
              viewIntervalMs = 1000;
            }
            // Elapsed fires on a thread-pool thread, which is why the handler moves onto the
            // dispatcher; AutoReset keeps it repeating.
            this.CachedFilesWatchTimer = new System.Timers.Timer(viewIntervalMs);
            this.CachedFilesWatchTimer.AutoReset = true;
            this.CachedFilesWatchTimer.Elapsed += this.CachedFilesWatchTimer_Elapsed;
            this.CachedFilesWatchTimer.Start();

            this.WSInfos = new ObservableCollection<WSInfo>();
            this.WorkSpaceInfosView = CollectionViewSource.GetDefaultView(WSInfos);
            // The selector's rows bind to the view of WSInfos, which stays empty until the first
            // workspace refresh.
            this.WorkspaceSelector.DataContext = WorkSpaceInfosView;

            var workspaceIntervalMs = Settings.PlateWorkspaceInterval * 1000;
            if (workspaceIntervalMs < 1000)
            {
              workspaceIntervalMs = 1000;
            }
            this.WorkspaceInfoWatchTimer = new System.Timers.Timer(workspaceIntervalMs);
            this.WorkspaceInfoWatchTimer.AutoReset = true;
            this.WorkspaceInfoWatchTimer.Elapsed += this.WorkspaceInfoWatchTimer_Elapsed;
            this.WorkspaceInfoWatchTimer.Start();

            // Fills the free-space text now instead of waiting for the first tick.
            this.SetAvailableSpaceStatus();
          }

          // The license check runs in every mode that reaches here, one-time mode included.
          this.ResultLicenseAuth = this.LicenseAuth();

          CtorStatus = true;
        }
        catch (Exception e)
        {
          Log.WriteException(e.HResult, e, "PsgdPlate");
          rc = 10000;
          CtorStatus = false;
        }
      }

      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "PsgdPlate");
    }

    #region [DataContext] プロパティ変更通知
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Always assigns and raises PropertyChanged, even when the value did not change;
    /// CallerMemberName fills in the calling property's name.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
      field = value;
      this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    /// <summary>
    /// Runs on a timer thread; Dispatcher.Invoke blocks it until RefreshCachedFilesInfo has run on
    /// the UI thread at Background priority, so the bound collection is touched only from the UI
    /// thread.
    /// </summary>
    private void CachedFilesWatchTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      int rc = 0;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "CachedFilesWatchTimer_Elapsed");

      try
      {
        Application.Current.Dispatcher.Invoke(() =>
        {
          this.RefreshCachedFilesInfo();
        }, System.Windows.Threading.DispatcherPriority.Background);
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "CachedFilesWatchTimer_Elapsed");
      }

      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "CachedFilesWatchTimer_Elapsed");
    }

    /// <summary>
    /// Restores the saved position and size. Without a saved location, or with a negative
    /// coordinate, the window goes to the bottom-right of the work area with a 10-pixel margin,
    /// using the size it has before the saved size is applied: work area 1920x1040 and window
    /// 300x400 give Left 1610, Top 630.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      int rc = 0;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "Window_Loaded");
      try
      {
        var loc = UserSettings.PlateLocation;
        if (loc == null || loc.Value.Item1 < 0 || loc.Value.Item2 < 0)
        {
          this.Left = SystemParameters.WorkArea.Width - this.Width - 10;
          this.Top = SystemParameters.WorkArea.Height - this.Height - 10;
        }
        else
        {
          this.Left = loc.Value.Item1;
          this.Top = loc.Value.Item2;
        }
        var size = UserSettings.PlateSize;
        if (size != null && size.Value.Item1 > 0 && size.Value.Item2 > 0)
        {
          this.Width = size.Value.Item1;
          this.Height = size.Value.Item2;
        }
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "Window_Loaded");
        rc = 10000;
      }
      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "Window_Loaded");
    }

    /// <summary>
    /// Saves position and size only when both coordinates are non-negative, so a window moved
    /// partly off the left or top edge keeps the earlier saved values; fractions are truncated to
    /// int.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
      int rc = 0;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "Window_Closing");
      try
      {
        if (this.Left >= 0 && this.Top >= 0 && this.Width > 0 && this.Height > 0)
        {
          UserSettings.PlateLocation = ((int)this.Left, (int)this.Top);
          UserSettings.PlateSize = ((int)this.Width, (int)this.Height);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "Window_Closing");
        rc = 10000;
      }
      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "Window_Closing");
    }

    /// <summary>
    /// DragMove is valid only while the left button is down, so other button states leave the
    /// handler before it.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "Window_MouseLeftButtonDown");

      if (e.ButtonState != MouseButtonState.Pressed)
      {
        return;
      }

      DragMove();

      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, 0, null, "Window_MouseLeftButtonDown");
    }

    /// <summary>
    /// Hides the window rather than minimising it; the timers keep running while it is hidden.
    /// </summary>
    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        this.Hide();
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "MinimizeButton_Click");
      }
    }

    /// <summary>
    /// Handles a pick in the workspace selector: clears the file list, maps the picked row to a
    /// WorkspaceInfo, sets its check mark, closes the selector and hides the check mark on every
    /// other row.
    /// </summary>
    private void ListBox_WorkspaseList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      int rc = 0;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "ListBox_WorkspaseList_SelectionChanged");
      try
      {
        // The next cached-files tick refills the list from the new workspace's cache view.
        this.CacheLastTime = null;
        this.CachedFiles.Clear();

        WSInfo swInfo = null;
        // Only the first added item is used; the break leaves the loop after it.
        foreach (WSInfo winfo in e.AddedItems)
        {
          swInfo = winfo;
          if (String.Compare(winfo.Id, "00000000", true) == 0)
          {
            this.SelectedWorkspace = null;
          }
          else
          {
            // Ids are compared ignoring case; an id with no matching workspace falls back to the
            // outside selection, the same as picking the outside row.
            WorkspaceInfo wi = this.Workspaces.FirstOrDefault((workspace) => { return String.Compare(workspace.Id, winfo.Id, true) == 0; });
            if (wi != null)
            {
              this.SelectedWorkspace = wi;
            }
            else
            {
              this.SelectedWorkspace = null;
            }
          }
          winfo.CheckVisibility = System.Windows.Visibility.Visible;

          // Unchecking the toggle raises ImageToggleButton_Unchecked, which hides the selector.
          imageToggleButton.toggleButton.IsChecked = false;
          break;
        }

        // swInfo stays null when nothing was added, and then the check marks are left alone.
        if (swInfo != null)
        {
          foreach (WSInfo wsinf in this.WSInfos)
          {
            if (String.Compare(wsinf.Id, swInfo.Id, true) != 0)
            {
              wsinf.CheckVisibility = System.Windows.Visibility.Hidden;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "ListBox_WorkspaseList_SelectionChanged");
        rc = 10000;
      }
      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "ListBox_WorkspaseList_SelectionChanged");
    }

    /// <summary>
    /// Opens Explorer with the double-clicked file highlighted; marking the event handled stops the
    /// list's own double-click handling.
    /// </summary>
    private void ListBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      int rc = 0;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "ListBox_PreviewMouseDoubleClick");
      // With no selection the handler returns before its try block and leaves the event unhandled.
      if (listbox_CachedFiles.SelectedItems == null || listbox_CachedFiles.SelectedItems.Count <= 0)
      {
        return;
      }
      try
      {
        var ps = new ProcessStartInfo("explorer.exe");
        var selectedFile = (CachedFile)listbox_CachedFiles.SelectedValue;
        // Explorer's /select, switch opens the parent folder with the given file selected.
        ps.Arguments = @"/select," + selectedFile.FilePath;
        ps.UseShellExecute = false;
        Process.Start(ps);
        e.Handled = true;
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "ListBox_PreviewMouseDoubleClick");
        rc = 10000;
      }
      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "ListBox_PreviewMouseDoubleClick");
    }

    /// <summary>
    /// Refreshes the workspace list first, then shows the selector; SetWorkSpaceInfoView returns 0
    /// in all cases, so the selector is always shown.
    /// </summary>
    private void ImageToggleButton_Checked(object sender, RoutedEventArgs e)
    {
      if (this.SetWorkSpaceInfoView() == 0)
      {
        WorkspaceSelector.Visibility = System.Windows.Visibility.Visible;
      }
    }

    private void ImageToggleButton_Unchecked(object sender, RoutedEventArgs e)
    {
      WorkspaceSelector.Visibility = System.Windows.Visibility.Hidden;
    }

    public event EventHandler ShowBalloonTip;

    /// <summary>
    /// Raises ShowBalloonTip only when someone subscribes; the text goes through the static
    /// WpfNotifyIcon.BalloonTipMessage rather than the event args, so it is set before the event
    /// fires.
    /// </summary>
    protected virtual void OnShowBalloonTip(EventArgs e, string message)
    {
      int rc = 0;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "OnShowBalloonTip");
      try
      {
        if (this.ShowBalloonTip != null)
        {
          WpfNotifyIcon.BalloonTipMessage = message;
          this.ShowBalloonTip(this, e);
        }
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "OnShowBalloonTip");
        rc = 10000;
      }
      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "OnShowBalloonTip");
    }

    /// <summary>
    /// Returns the account whose Id matches remoteStorageId ignoring case, or null when the id is
    /// null, the backend is missing or failed, nothing matches, or an exception occurs; rc records
    /// which case for the log.
    /// </summary>
    private IRemoteStorageAccount GetRemoteStorageAccount(string remoteStorageId)
    {
      int rc = 0;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "GetRemoteStorageAccount");
      IRemoteStorageAccount ors = null;
      try
      {
        if (remoteStorageId == null)
        {
          rc = 1;
        }

        if (rc == 0)
        {
          if (this.RemoteStorage == null || RemoteStorage.LastError != PsgdErr.Success)
          {
            rc = 2;
          }

          if (rc == 0)
          {
            ors = this.RemoteStorage.Where(account => String.Compare(account.Id, remoteStorageId, true) == 0)?.FirstOrDefault();
            if (ors == null)
            {
              rc = 3;
            }
          }
        }
      }
      catch (Exception e)
      {
        Log.WriteException(e.HResult, e, "GetRemoteStorageAccount");
        rc = 10000;
      }

      if (rc != 0)
      {
        ors = null;
      }
      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "GetRemoteStorageAccount");
      return ors;
    }

    /// <summary>
    /// Returns the workspace whose Id matches ignoring case, but only when its folder exists under
    /// the user folder; a missing account, a failed list, no match, a missing folder or an
    /// exception all give null.
    /// </summary>
    private WorkspaceInfo GetWorkspace(IRemoteStorageAccount remoteStorageAccount, string workspaceId)
    {
      int rc = 0;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "GetWorkspace");
      WorkspaceInfo wi = null;
      try
      {
        if (remoteStorageAccount == null)
        {
          rc = 1;
        }

        if (rc == 0)
        {
          if (this.Workspaces == null || !this.Workspaces.CtorStatus)
          {
            rc = 2;
          }
        }

        if (rc == 0)
        {
          wi = this.Workspaces.Where(w => String.Compare(w.Id, workspaceId, true) == 0)?.FirstOrDefault();
          if (wi == null)
          {
            rc = 3;
          }
        }

        if (rc == 0)
        {
          if (!Directory.Exists(remoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + @"\" + Env.WORKSPACE_ROOT_FOLDERNAME + @"\" + wi.FolderName))
          {
            rc = 4;
          }
        }
      }
      catch (Exception e)
      {
        Log.WriteException(e.HResult, e, "GetWorkspace");
        rc = 10000;
      }
      if (rc != 0)
      {
        wi = null;
      }
      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "GetWorkspace");
      return wi;
    }

    /// <summary>
    /// Shows one of the three header icons: Icon_Install when the selected id equals the startup
    /// workspace id, Icon_Cloud for the outside id, Icon_Workplace otherwise; both tests ignore
    /// case and the startup test comes first.
    /// </summary>
    private void SetWorkspaceIcon()
    {
      int rc = 0;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "SetWorkspaceIcon");
      try
      {
        if (String.Compare(this.SelectedWorkspaceId, InitResult.SelectedWorkspaceId, true) == 0)
        {
          this.Icon_Install.Visibility = Visibility.Visible;
          this.Icon_Cloud.Visibility = Visibility.Hidden;
          this.Icon_Workplace.Visibility = Visibility.Hidden;
        }
        else if (String.Compare(this.SelectedWorkspaceId, "00000000", true) == 0)
        {
          this.Icon_Install.Visibility = Visibility.Hidden;
          this.Icon_Cloud.Visibility = Visibility.Visible;
          this.Icon_Workplace.Visibility = Visibility.Hidden;
        }
        else
        {
          this.Icon_Install.Visibility = Visibility.Hidden;
          this.Icon_Cloud.Visibility = Visibility.Hidden;
          this.Icon_Workplace.Visibility = Visibility.Visible;
        }
      }
      catch (Exception e)
      {
        Log.WriteException(e.HResult, e, "SetWorkspaceIcon");
        rc = 10000;
      }
      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "SetWorkspaceIcon");
    }

    /// <summary>
    /// Syncs CachedFiles with the cache view of the selected workspace in three steps: drops
    /// entries whose Id is gone, updates entries whose data changed, then inserts new ids at the
    /// top. Existing entries are edited field by field rather than replaced.
    /// </summary>
    private void RefreshCachedFilesInfo()
    {
      int rc = 0;
      if (Processing_RefreshCFI)
      { return; }
      Processing_RefreshCFI = true;
      try
      {
        // A null view counts as empty: every current entry is removed and nothing is added.
        var lci = RemoteStorageCacheView.GetView(this.SelectedWorkspaceId);

        // Loops over a copy because entries are removed from CachedFiles inside the loop, and
        // removing from the collection being enumerated would throw.
        var cfl = CachedFiles.ToList();
        foreach (var cf in cfl)
        {
          // Ids match ignoring case; when lci is null the ?. yields null and the entry is treated
          // as gone.
          var cfCompare = lci?.Where(entry => { return String.Compare(entry.Id, cf.Id, true) == 0; })?.FirstOrDefault();

          if (cfCompare == null)
          {
            this.CachedFiles.Remove(cf);
          }
          else
          {
            // When Compare reports a difference, a temporary CachedFile derives the display
            // fields, which are copied onto the existing entry that stays in the list.
            if (!cf.odcvi.Compare(cfCompare))
            { //同一Id はあるが内容に変更のあるもの
              var newCf = new CachedFile(cfCompare, this.AvailabilityStatusColId);
              cf.odcvi            = cfCompare;
              cf.FilePath         = newCf.FilePath;
              cf.DirPath          = newCf.DirPath;
              cf.OffsetDirPath    = newCf.OffsetDirPath;
              cf.FileName         = newCf.FileName;
              cf.FileSize         = newCf.odcvi.FileSize;
              cf.LastWriteDate    = newCf.LastWriteDate;
              cf.DisplayLastWriteDate = newCf.LastWriteDate.ToString();
              cf.FileIconImage    = newCf.FileIconImage;
              cf.PinnedVisibility = newCf.PinnedVisibility;
              cf.RequestUncacheEnabled = newCf.RequestUncacheEnabled;
              cf.UnsyncedVisibility = newCf.UnsyncedVisibility;
            }
            else
            {
              // For unchanged entries only the unsynced marker is checked again: it is hidden once
              // CachedFile.GetSyncState returns false for the path, and never shown again here.
              if (cf.UnsyncedVisibility == Visibility.Visible && !CachedFile.GetSyncState(cf.FilePath, this.AvailabilityStatusColId))
              { //未同期プロパティ表示非表示
                cf.UnsyncedVisibility = Visibility.Hidden;
              }
            }
          }
        }

        // Second pass: adds view entries whose id is not in the list yet.
        if (lci != null)
        {
          foreach (var info in lci)
          {
            if (CachedFiles.FirstOrDefault(file => { return String.Compare(file.Id, info.Id, true) == 0; }) == null)
            { //あらたにキャッシぃされたファイルなど
              // Each new entry goes to index 0, so several new files appear at the top in reverse
              // view order: new A then B gives B, A, then the older rows.
              CachedFiles.Insert(0, new CachedFile(info, this.AvailabilityStatusColId));
            }
          }
        }

        this.CacheLastTime = lci;
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "RefreshCachedFilesInfo");
        rc = 10000;
      }
      finally
      {
        // The free-space text is refreshed even after a failure, and the flag is cleared in
        // finally so one exception does not block later ticks.
        this.SetAvailableSpaceStatus();
        Processing_RefreshCFI = false;
      }

      if (rc != 0)
      {
        Log.Write(LogLevels.Error, LogTypes.Error, rc, "", "RefreshCachedFilesInfo");
      }
    }

    /// <summary>
    /// Runs RefreshWorkspaceInfo on the dispatcher and waits for it; exceptions are only logged, so
    /// the result is always 0.
    /// </summary>
    private int SetWorkSpaceInfoView()
    {
      int rc = 0;

      try
      {
        Application.Current.Dispatcher.Invoke(() =>
        {
          RefreshWorkspaceInfo();
        }, System.Windows.Threading.DispatcherPriority.Background);
      }
      catch (Exception e)
      {
        Log.WriteException(e.HResult, e, "SetWorkSpaceInfoView");
      }

      return rc;
    }

    /// <summary>
    /// Same dispatcher hop as CachedFilesWatchTimer_Elapsed, here for the workspace list.
    /// </summary>
    private void WorkspaceInfoWatchTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      try
      {
        Application.Current.Dispatcher.Invoke(() =>
        {
          RefreshWorkspaceInfo();
        }, System.Windows.Threading.DispatcherPriority.Background);
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "WorkspaceInfoWatchTimer_Elapsed");
      }
    }

    // WorkspaceInfoで更新の必要があるかどうかチェック
    private void RefreshWorkspaceInfo()
    {
      // Compares WSInfos with a fresh Workspaces read. Existing rows are disabled when their
      // workspace vanished, renamed when the name changed, and enabled or disabled by whether all
      // shell folders exist. Rows are added for new workspaces whose shell folders are complete,
      // and the outside row is added if missing. A balloon tip reports changes, except on the
      // first fill.
      int rc = 0;

      if (Processing_RefreshWS)
      { return; }
      Processing_RefreshWS = true;

      // fUpdate records any change for the balloon tip; fEmpty marks the first fill, which appends
      // rows in Workspaces order and suppresses the tip.
      bool fUpdate = false;
      bool fEmpty = false;

      try
      {
        if (WSInfos.Count == 0)
        { //何もなかった場合は空情報の追加を行うのみなのでEmptyにしておく
          fEmpty = true;
        }

        // ローカルの情報は Enable を確認
        var ExpandPath = RemoteStorageAccount.UserFolder.ExpandPath + Env.WORKSPACE_ROOT_FOLDERNAME + @"\";

        // 最新の情報を取得
        this.Workspaces = new Workspaces(RemoteStorageAccount);

        // The outside row is skipped; other rows are matched against the fresh list ignoring case.
        foreach (var ws in WSInfos)
        {
          if (String.Compare(ws.Id, "00000000", true) == 0)
          { //何もしない
          }
          else
          {
            var wi = this.Workspaces.FirstOrDefault(workspace => { return String.Compare(workspace.Id, ws.Id, true) == 0; });

            if (wi == null)
            { //リストに見つからない ＝ WorkspaceInfoがない
              ws.Enabled = false; //Not Enable
              fUpdate = true;

              // When the vanished workspace is the selected one, the selection moves to the
              // outside row, but only if that row already exists in WSInfos.
              if(String.Compare(this.SelectedWorkspaceId, ws.Id, true) == 0)
              { // SelectdWorkspaceに設定しているWorkspace情報が削除されたケース
                ws.CheckVisibility = System.Windows.Visibility.Hidden;

                WSInfo outsideInfo = this.WSInfos.FirstOrDefault(info => String.Compare(info.Id, "00000000") == 0);
                if (outsideInfo != null)
                {
                  outsideInfo.CheckVisibility = System.Windows.Visibility.Visible;

                  this.SelectedWorkspace = null;
                  foreach (var w in this.WSInfos)
                  {
                    if (string.Compare(w.Id, "00000000", true) != 0)
                    {
                      w.CheckVisibility = System.Windows.Visibility.Hidden;
                    }
                  }

                  // With the list cleared, the next cached-files tick loads the outside view.
                  this.CacheLastTime = null;
                  this.CachedFiles.Clear();
                }
              }
            }
            else
            {
              // The name compare is case-sensitive, so a change of letter case alone counts as a
              // rename.
              if (string.Compare(ws.DisplayName, wi.DisplayName) != 0)
              {
                ws.DisplayName = wi.DisplayName;
                fUpdate = true;
              }

              // A workspace is enabled only when every shell folder exists under its folder; a
              // change either way is reported.
              bool shellFoldersExist = CheckWSShellFolder(ExpandPath + wi.FolderName + @"\");
              if (shellFoldersExist != ws.Enabled)
              { //Enable状態に変更あり
                ws.Enabled = shellFoldersExist;
                fUpdate = true;

                // Any change of enabled state on the selected workspace, gaining as well as losing
                // it, moves the selection to the outside row and clears the file list.
                if (String.Compare(this.SelectedWorkspaceId, wi.Id, true) == 0)
                {
                  ws.CheckVisibility = System.Windows.Visibility.Hidden;

                  WSInfo outsideInfo = this.WSInfos.FirstOrDefault(info => String.Compare(info.Id, "00000000") == 0);
                  if (outsideInfo != null)
                  {
                    outsideInfo.CheckVisibility = System.Windows.Visibility.Visible;

                    this.SelectedWorkspace = null;
                    foreach (var w in this.WSInfos)
                    {
                      if (string.Compare(w.Id, "00000000", true) != 0)
                      {
                        w.CheckVisibility = System.Windows.Visibility.Hidden;
                      }
                    }

                    this.CacheLastTime = null;
                    this.CachedFiles.Clear();
                  }
                }
              }
            }
          }
        }


        // Only workspaces whose shell folders all exist get a row; incomplete ones are left out
        // until a later pass finds them complete.
        foreach (var wi in this.Workspaces)
        {
          if (WSInfos.FirstOrDefault(info => string.Compare(info.Id, wi.Id) == 0) == null)
          {
            var shellFoldersExist = CheckWSShellFolder(ExpandPath + @wi.FolderName + @"\");
            if (shellFoldersExist)
            {
              var ws = new WSInfo(wi, this.SelectedWorkspaceId);
              // On the first fill rows are appended in Workspaces order; later additions go to the
              // top.
              if (fEmpty)
              {
                WSInfos.Add(ws);
              }
              else
              {
                WSInfos.Insert(0, ws);
              }
              fUpdate = true;
            }
          }
        }

        // The outside row is appended after all workspace rows on the first fill and, since later
        // rows go to the top, stays last.
        if (WSInfos.FirstOrDefault(info => string.Compare(info.Id, "00000000") == 0) == null)
        {
          // The outside row's WorkspaceInfo has only the display name and the fixed id.
          WorkspaceInfo outsideWorkspace = new WorkspaceInfo(OUTSIDE_WORKSPACE_NAME, "", "");
          outsideWorkspace.Id = "00000000";

          WSInfo newws = new WSInfo(outsideWorkspace, this.SelectedWorkspaceId);

          WSInfos.Add(newws);
        }

        // No tip on the first fill, where every row is new.
        if(!fEmpty && fUpdate)
        {
          this.OnShowBalloonTip(new EventArgs(), StrLang("ワークスペースに変更がありました。", "There was a change in the Workspace.", "工作区已变更。"));
        }
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "RefreshWorkspaceInfo");
        rc = 10000;
      }
      finally
      {
        this.SetAvailableSpaceStatus();
        Processing_RefreshWS = false;
      }

      if (rc != 0)
      {
        Log.Write(LogLevels.Error, LogTypes.Error, rc, "", "RefreshWorkspaceInfo");
      }
    }

    /// <summary>
    /// Returns true only when a folder exists under rootFolder for every UserShellFolder value, and
    /// stops at the first missing one. Names are appended directly, so rootFolder must end with a
    /// backslash. An enum value with no case maps to an empty name, which checks rootFolder itself.
    /// An exception is logged and leaves rtn unchanged.
    /// </summary>
    private bool CheckWSShellFolder(String rootFolder)
    {
      bool rtn = true;
      int rc = 0;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "CheckWSShellFolder");

      try
      {
        foreach (UserShellFolder usf in Enum.GetValues(typeof(UserShellFolder)))
        {
          string sf = "";
          switch (usf)
          {
            case UserShellFolder.Downloads: sf = "Downloads"; break;
            case UserShellFolder.SavedGames: sf = "SavedGames"; break;
            case UserShellFolder.Contacts: sf = "Contacts"; break;
            case UserShellFolder.Desktop: sf = "Desktop"; break;
            case UserShellFolder.Favorites: sf = "Favorites"; break;
            case UserShellFolder.Music: sf = "Music"; break;
            case UserShellFolder.Pictures: sf = "Pictures"; break;
            case UserShellFolder.Videos: sf = "Videos"; break;
            case UserShellFolder.Documents: sf = "Documents"; break;
          }

          if (!Directory.Exists(rootFolder + sf))
          {
            rtn = false;
            break;
          }
        }
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "CheckWSShellFolder");
        rc = 10000;
      }

      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, "", "CheckWSShellFolder");
      return rtn;
    }

    /// <summary>
    /// Checks the license through PsgdLic with the account email and Env.CorpId, only when the
    /// account requires one; otherwise the status is Ok. The status goes to Env.LicenseStatus and
    /// maps to a message: empty for Ok or UnUsed, a license-invalid text for Stoped or Expired, a
    /// cannot-confirm text for anything else. It also sets the title colour. Returns empty on
    /// re-entry.
    /// </summary>
    public string LicenseAuth()
    {
      int rc = 0;
      string result = string.Empty;
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "LicenseAuth");

      if (Processing_LicenseAuth)
      { return result; }
      Processing_LicenseAuth = true;

      try
      {
        var lisenceAuthenStatus = LicenseStatus.None;

        if (this.RemoteStorageAccount.IsRequireLicense)
        {
          // The license library is created once and kept for later calls.
          if (this.PsgdLicLib == null)
          {
            this.PsgdLicLib = new PsgdLic();
          }
          // Without an email the status stays None, which leads to the cannot-confirm message and
          // a red title.
          if (RemoteStorageAccount != null && RemoteStorageAccount.UserEmail != null && RemoteStorageAccount.UserEmail.Length > 0)
          {
            // The integer result from PsgdLic is cast directly to LicenseStatus.
            lisenceAuthenStatus = (LicenseStatus)this.PsgdLicLib.LicenseAuth(RemoteStorageAccount.UserEmail, Env.CorpId);
          }
          else
          {
            Log.Write(LogLevels.Error, LogTypes.Error, (int)lisenceAuthenStatus, "User:" + RemoteStorageAccount?.UserEmail + ", CorpId:" + Env.CorpId, "LicenseAuth");
          }
        }
        else
        {
          // ストレージはライセンスは不要
          lisenceAuthenStatus = LicenseStatus.Ok;
        }

        // Stored before the message is built, so Env.LicenseStatus holds the new status even if a
        // later step throws.
        Env.LicenseStatus = lisenceAuthenStatus;

        var ci = new ResourcesControl();
        if (lisenceAuthenStatus == LicenseStatus.Ok || lisenceAuthenStatus == LicenseStatus.UnUsed)
        { //正規のライセンスが付与された場合
          result = "";

        }
        else if (lisenceAuthenStatus == LicenseStatus.Stoped || lisenceAuthenStatus == LicenseStatus.Expired)
        {
          result = ci.GetResourcesText("LicenseInvalid");
          Log.Write(LogLevels.Error, LogTypes.Error, (int)lisenceAuthenStatus, result, "LicenseAuth");
        }
        else
        {
          result = ci.GetResourcesText("CanNotConfirmLicense");
          Log.Write(LogLevels.Error, LogTypes.Error, (int)lisenceAuthenStatus, result, "LicenseAuth");
        }

        // Passing true raises a balloon tip when the status is not valid.
        this.CheckLicenseToChangeStatus(lisenceAuthenStatus, result, true);
      }
      catch (Exception e)
      {
        Log.WriteException(e.HResult, e, "LicenseAuth");
        rc = 10000;
      }
      finally
      {
        Processing_LicenseAuth = false;
      }

      if (rc != 0)
      {
        Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rc, null, "LicenseAuth");
      }
      return result;
    }

    /// <summary>
    /// ライセンス認証状態により表示色を変更する
    /// </summary>
    /// <param name="lisenceAuthenStatus">ライセンス認証結果</param>
    /// <param name="licenseMessage">通知するメッセージ</param>
    /// <param name="toastNotify">認証できない場合にバルーン通知する</param>
    public void CheckLicenseToChangeStatus(LicenseStatus lisenceAuthenStatus, string licenseMessage, bool toastNotify)
    {
      // Sets a white title background for Ok or UnUsed and red otherwise; a balloon tip is raised
      // only for the other statuses and only when toastNotify is true. Dispatcher.Invoke blocks
      // the caller until the change has run.
      if (lisenceAuthenStatus == LicenseStatus.Ok || lisenceAuthenStatus == LicenseStatus.UnUsed)
      {
        this.Dispatcher.Invoke(new Action(() =>
        { // ここはUIスレッド上で処理させる
          ((Border)this.PlateWindowTitleBackground).Background = System.Windows.Media.Brushes.White;
        }));
      }
      else
      {
        this.Dispatcher.Invoke(new Action(() =>
        { // ここはUIスレッド上で処理させる
          if (toastNotify)
          {
            EventArgs ev = new EventArgs();
            OnShowBalloonTip(ev, licenseMessage);
          }
          ((Border)this.PlateWindowTitleBackground).Background = System.Windows.Media.Brushes.Red;
        }));
      }

    }

    /// <summary>
    /// Returns the English or Chinese string when Env.Language is set to that language, and the
    /// Japanese string for any other value.
    /// </summary>
    private static string StrLang(string japanese, string english, string chinese)
    {
      string rtn = japanese;
      if (Env.Language == ZENTAVIK.SELNELIX.PassageDrive.Language.English)
      {
        rtn = english;
      }
      else if (Env.Language == ZENTAVIK.SELNELIX.PassageDrive.Language.Chinese)
      {
        rtn = chinese;
      }
      return rtn;
    }

    // Workspaceフォルダをシェルで見たときのプロパティの列位置を取得
    // (dirPath) 対象のフォルダのパス
    // (propertyName) プロパティの名前
    private int GetExPropertyColumnId(string dirPath, string propertyName, int startId = 0, int endId = 500)
    {
      // Returns the first column index from startId to endId inclusive (0 to 500 by default) whose
      // shell header equals propertyName ignoring case, or -1. The shell object is used on a new
      // STA thread that is started and joined at once, so the caller waits for the scan.
      int rtn = -1;

      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, "DirPath " + dirPath + ",PropertyName " + propertyName, "GetExPropertyColumnId");

      try
      {
        Thread th = new Thread(() =>
        {
          // Creates the shell automation object from its class id and opens dirPath as a Folder.
          Type shellApplicationType = Marshal.GetTypeFromCLSID(new Guid("13709620-C279-11CE-A49E-444553540000"));
          Folder shellFolder = ((Shell)Activator.CreateInstance(shellApplicationType)).NameSpace(dirPath);

          // シェルで見たときにフォルダがもつプロパティは最大で 400 個くらい（<= 450）らしい
          // あとは Windows が基本で持っているアイコンのプロパティは IDが255くらいまでと見えている
          for (int i = startId; i <= endId; i++)
          {
            // With a null item, GetDetailsOf returns the header text of column i.
            if (String.Compare(shellFolder.GetDetailsOf(null, i), propertyName, true) == 0)
            {
              rtn = i; break;
            }
          }
        });
        // The apartment state must be set before Start; Join makes the rtn written by the thread
        // visible afterwards.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        th.Join();
      }
      catch (Exception e)
      {
        Log.WriteException(e.HResult, e, "GetExPropertyColumnId");
      }

      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, 0, string.Format("ColumnId={0}", rtn), "GetExPropertyColumnId");
      return rtn;
    }

    /// <summary>
    /// With an ephemeral drive whose Item2 is non-zero, builds the localized label followed by
    /// FormatDataUnit(Item1) + "/" + FormatDataUnit(Item2); otherwise, and on any exception, the
    /// text is empty.
    /// </summary>
    private void SetAvailableSpaceStatus()
    {
      try
      {
        if (Env.IsUsingEphemeralDrive)
        {
          var driveProperties = EphemeralDrive.GetDriveProperties();
          if (driveProperties.Item2 != 0)
          {
            this.AvailableSpaceStatus = StrLang("空き容量", "Free space", "自由空间") + " " + Utility.FormatDataUnit(driveProperties.Item1) + "/" + Utility.FormatDataUnit(driveProperties.Item2);
          }
          else
          {
            this.AvailableSpaceStatus = "";
          }
        }
        else
        {
          this.AvailableSpaceStatus = "";
        }
      }
      catch (Exception e)
      {
        Log.WriteException(e.HResult, e, "SetAvailableSpaceStatus");
        this.AvailableSpaceStatus = "";
      }
    }

    /// <summary>
    /// Cached save mode; null until first read by the property or by one of the icon methods, and
    /// updated after each successful backup, restore or clear.
    /// </summary>
    private DesktopIcon.DesktopIconSaveMode? currentDesktopIconSaveMode;
    public DesktopIcon.DesktopIconSaveMode CurrentDesktopIconSaveMode
    {
      get
      {
        if (currentDesktopIconSaveMode == null)
        {
          // Reads the mode from a temporary DesktopIcon; the instance is not kept.
          DesktopIcon di = new DesktopIcon("Default");
          currentDesktopIconSaveMode = di.CurrentMode;
        }
        return (DesktopIcon.DesktopIconSaveMode)currentDesktopIconSaveMode;
      }
    }

    // バックアップ実行
    // (displayUI) Windowでユーザに指示を求める
    // 返り値 backup:0  Fall back:1 cancel:2 付加DesktopIconSaveMode:3
    public int BackupDesktopIcon(bool displayUI)
    {
      // Returns -1 when BackupDesktopIconPos fails, besides the codes listed above. Backup is
      // offered only in IsSaved or DoubleSaved mode; Fallback returns 1 and any other mode returns
      // 3, without a dialog.
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "BackupDesktopIcon");

      int rtn = 0;
      DesktopIcon di = null;

      // The DesktopIcon made here to read the mode is reused for the backup; when the mode was
      // already cached, a new one is made only after confirmation.
      if (currentDesktopIconSaveMode == null)
      {
        di = new DesktopIcon("Default");
        currentDesktopIconSaveMode = di.CurrentMode;
      }
      switch (currentDesktopIconSaveMode)
      {
        case DesktopIcon.DesktopIconSaveMode.Fallback://0
          rtn = 1;
          break;

        case DesktopIcon.DesktopIconSaveMode.IsSaved:
        case DesktopIcon.DesktopIconSaveMode.DoubleSaved:
          {
            bool? result = false;
            if (displayUI)
            {
              String message = StrLang("アイコンの位置を保存しますか？", "Save icon position?", "保存图标位置？");
              MessageWindow msg = new MessageWindow(Env.ProductFullName, message, MessageBoxButton.YesNo, false, false, Colors.Blue, "");
              // The decision comes from msg.Result, which replaces the ShowDialog return value.
              result = msg.ShowDialog();
              result = msg.Result;
            }
            else
            {
              result = true;
            }

            // Only an explicit true goes ahead; false or null returns 2.
            if (result != null && (bool)result)
            {
              if (di == null)
              {
                di = new DesktopIcon("Default");
              }

              int r = di.BackupDesktopIconPos();
              if (r != 0)
              {
                Log.Write(LogLevels.Error, LogTypes.Error, r, "BackupDesktopIconPos() Failed.", "BackupDesktopIcon");
                rtn = -1;
              }
              else
              {
                // The cached mode is refreshed from the DesktopIcon only after a successful
                // backup.
                currentDesktopIconSaveMode = di.CurrentMode;
                rtn = 0;
              }

              // The result dialog shows success in blue, or failure in orange with the warning
              // flag; its return value is not used.
              if (displayUI)
              {
                String message = "";
                Color color = Colors.Blue;
                 bool isWarning = false;
                if (r == 0)
                {
                  message = StrLang("アイコンの位置を保存しました", "Saved icon position", "保存的图标位置");
                }
                else
                {
                  color = Colors.Orange;
                  isWarning = true;
                  message = StrLang("アイコンの位置の保存に失敗しました", "Failed to save icon position", "保存图标位置失败");
                }

                MessageWindow msg = new MessageWindow(Env.ProductFullName, message, MessageBoxButton.OK, false, isWarning, color, "");
                result = msg.ShowDialog();
              }
            }
            else
            {
              rtn = 2;
            }
          }

          break;
        default:
          rtn = 3;
          break;
      }

      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rtn, null, "BackupDesktopIcon");
      return rtn;
    }

    // リストア実行
    // (displayUI) Windowでユーザに指示を求める
    // 返り値 restore:0  Fall back:1 cancel:2 付加DesktopIconSaveMode:3
    public int RestoreDesktopIcon(bool displayUI)
    {
      // Restore is offered only in DoubleSaved mode; Fallback and IsSaved return 1, other modes
      // return 3, a failed restore returns -1. Otherwise the flow follows BackupDesktopIcon.
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "RestoreDesktopIcon");

      int rtn = 0;
      DesktopIcon di = null;

      if (currentDesktopIconSaveMode == null)
      {
        di = new DesktopIcon("Default");
        currentDesktopIconSaveMode = di.CurrentMode;
      }
      switch (currentDesktopIconSaveMode)
      {
        case DesktopIcon.DesktopIconSaveMode.Fallback:
        case DesktopIcon.DesktopIconSaveMode.IsSaved:
          rtn = 1;
          break;

        case DesktopIcon.DesktopIconSaveMode.DoubleSaved:
          bool? result = false;
          if (displayUI)
          {
            String message = StrLang("アイコンの位置を復元しますか？", "Restore icon position?", "恢复图标位置？");
            MessageWindow msg = new MessageWindow(Env.ProductFullName, message, MessageBoxButton.YesNo, false, false, Colors.Blue, "");
            result = msg.ShowDialog();
            result = msg.Result;
          }
          else
          {
            result = true;
          }

          // Only an explicit true from the dialog, or displayUI false, goes ahead with the
          // restore.
          if (result != null && (bool)result)
          {
            if (di == null)
            {
              di = new DesktopIcon("Default");
            }

            int r = di.RestoreDesktopIconPos();
            if (r != 0)
            {
              Log.Write(LogLevels.Error, LogTypes.Error, r, "RestoreDesktopIconPos() Failed.", "RestoreDesktopIcon");
              rtn = -1;
            }
            else
            {
              // The cached mode is refreshed only after a successful restore.
              currentDesktopIconSaveMode = di.CurrentMode;
              rtn = 0;
            }

            if (displayUI)
            {
              String message = "";
              Color color = Colors.Blue;
              bool isWarning = false;
              if (r == 0)
              {
                message = StrLang("アイコンの位置を復元しました", "Restored icon position", "恢复图标位置");
              }
              else
              {
                color = Colors.Orange;
                isWarning = true;
                message = StrLang("アイコンの位置の復元に失敗しました", "Failed to restore icon position", "无法恢复图标位置");
              }

              MessageWindow msg = new MessageWindow(Env.ProductFullName, message, MessageBoxButton.OK, false, isWarning, color, "");
              result = msg.ShowDialog();
            }
          }
          else
          {
            rtn = 2; // キャンセル
          }
          break;
        default:
          rtn = 3; // 何もしない
          break;
      }

      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rtn, null, "RestoreDesktopIcon");
      return rtn;
    }

    // 保存されているアイコン位置情報のクリア
    // (displayUI) Windowでユーザに指示を求める
    // 返り値 restore:0  Fall back:1 cancel:2 付加DesktopIconSaveMode:3
    public int ClearDesktopIconSettings(bool displayUI)
    {
      // Same flow as RestoreDesktopIcon but calls ClearDesktopIconPosConfig: only DoubleSaved mode
      // allows clearing, a failure returns -1, and success refreshes the cached mode.
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, null, "ClearDesktopIconSettings");

      int rtn = 0;
      DesktopIcon di = null;

      if (currentDesktopIconSaveMode == null)
      {
        di = new DesktopIcon("Default");
        currentDesktopIconSaveMode = di.CurrentMode;
      }

      switch (currentDesktopIconSaveMode)
      {
        case DesktopIcon.DesktopIconSaveMode.Fallback:
        case DesktopIcon.DesktopIconSaveMode.IsSaved:
          rtn = 1;
          break;

        case DesktopIcon.DesktopIconSaveMode.DoubleSaved:
          bool? result = false;
          if (displayUI)
          {
            String message = StrLang("アイコン位置情報をクリアしますか？", "Clear icon position information?", "清除图标位置信息？");
            MessageWindow msg = new MessageWindow(Env.ProductFullName, message, MessageBoxButton.YesNo, false, false, Colors.Blue, "");
            result = msg.ShowDialog();
            result = msg.Result;
          }
          else
          {
            result = true;
          }

          // Only an explicit true from the dialog, or displayUI false, goes ahead with the clear.
          if (result != null && (bool)result)
          {
            if (di == null)
            {
              di = new DesktopIcon("Default");
            }

            int r = di.ClearDesktopIconPosConfig();
            if (r != 0)
            {
              Log.Write(LogLevels.Error, LogTypes.Error, r, "ClearDesktopIconPosConfig() Failed.", "ClearDesktopIconSettings");
              rtn = -1;
            }
            else
            {
              currentDesktopIconSaveMode = di.CurrentMode;
              rtn = 0;
            }

            if (displayUI)
            {
              String message = "";
              Color color = Colors.Blue;
              bool isWarning = false;
              if (r == 0)
              {
                message = StrLang("アイコン位置情報をクリアしました", "Cleared the icon position information", "清除图标位置信息");
              }
              else
              {
                color = Colors.Orange;
                isWarning = true;
                message = StrLang("アイコンの位置情報をクリアできませんでした", "Failed to clear icon position information", "清除图标位置信息失败");
              }

              MessageWindow msg = new MessageWindow(Env.ProductFullName, message, MessageBoxButton.OK, false, isWarning, color, "");
              result = msg.ShowDialog();
            }
          }
          else
          {
            rtn = 2; // キャンセル
          }
          break;

        default:
          rtn = 3; // その他は何もしない
          break;
      }

      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, rtn, null, "ClearDesktopIconSettings");
      return rtn;
    }
  }
}
