using Shell32;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
  /// <summary>
  /// One entry of the plate's cached-file list: a cache view entry (odcvi) with the values the
  /// list shows. The plate updates an entry in place, so every shown value notifies.
  /// </summary>
  public class CachedFile : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
      field = value;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The cache view entry this item shows.
    /// </summary>
    public RemoteStorageCacheViewInfo odcvi { get; set; }

    public string Id { get { return odcvi?.Id; } }

    private string _FilePath;
    public string FilePath { get { return _FilePath; } set { SetProperty(ref _FilePath, value); } }

    private string _DirPath;
    public string DirPath { get { return _DirPath; } set { SetProperty(ref _DirPath, value); } }

    private string _OffsetDirPath;
    public string OffsetDirPath { get { return _OffsetDirPath; } set { SetProperty(ref _OffsetDirPath, value); } }

    private string _FileName;
    public string FileName { get { return _FileName; } set { SetProperty(ref _FileName, value); } }

    private long _FileSize;
    public long FileSize { get { return _FileSize; } set { SetProperty(ref _FileSize, value); } }

    private DateTime _LastWriteDate;
    public DateTime LastWriteDate { get { return _LastWriteDate; } set { SetProperty(ref _LastWriteDate, value); } }

    private string _DisplayLastWriteDate;
    public string DisplayLastWriteDate { get { return _DisplayLastWriteDate; } set { SetProperty(ref _DisplayLastWriteDate, value); } }

    private ImageSource _FileIconImage;
    public ImageSource FileIconImage { get { return _FileIconImage; } set { SetProperty(ref _FileIconImage, value); } }

    /// <summary>
    /// Visible when the file is pinned (kept on this device).
    /// </summary>
    private Visibility _PinnedVisibility = Visibility.Hidden;
    public Visibility PinnedVisibility { get { return _PinnedVisibility; } set { SetProperty(ref _PinnedVisibility, value); } }

    /// <summary>
    /// Releasing the cache is offered for a file that is neither pinned nor waiting for sync.
    /// </summary>
    private bool _RequestUncacheEnabled;
    public bool RequestUncacheEnabled { get { return _RequestUncacheEnabled; } set { SetProperty(ref _RequestUncacheEnabled, value); } }

    /// <summary>
    /// Visible while the file waits for sync (GetSyncState).
    /// </summary>
    private Visibility _UnsyncedVisibility = Visibility.Hidden;
    public Visibility UnsyncedVisibility { get { return _UnsyncedVisibility; } set { SetProperty(ref _UnsyncedVisibility, value); } }

    /// <summary>
    /// Builds the entry from a cache view entry. availabilityStatusColId is the shell column of
    /// the availability status (-1: none, the file then counts as synced).
    /// </summary>
    public CachedFile(RemoteStorageCacheViewInfo info, int availabilityStatusColId)
    {
      Log.Write(LogLevels.DebugL2, LogTypes.ProcIn, 0, info?.FilePath, "CachedFile");
      this.odcvi = info;
      this.FilePath = info.FilePath;
      this.DirPath = info.DirPath;
      this.OffsetDirPath = info.OffsetDirPath;
      this.FileName = info.FileName;
      this.FileSize = info.FileSize;
      this.LastWriteDate = info.LastWriteDate;
      this.DisplayLastWriteDate = this.LastWriteDate.ToString();

      bool pinned = (info.GetFileAttributes() & Win32API.FileAttributes.Pinned) == Win32API.FileAttributes.Pinned;
      bool unsynced = GetSyncState(info.FilePath, availabilityStatusColId);
      this.PinnedVisibility = pinned ? Visibility.Visible : Visibility.Hidden;
      this.UnsyncedVisibility = unsynced ? Visibility.Visible : Visibility.Hidden;
      this.RequestUncacheEnabled = !pinned && !unsynced;

      try
      {
        this.FileIconImage = GetFileIconImage(info.FilePath);
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "CachedFile");
      }
      Log.Write(LogLevels.DebugL2, LogTypes.ProcOut, 0, null, "CachedFile");
    }

    /// <summary>
    /// True while the file waits for sync: the shell shows "sync pending" in the file's
    /// availability status column. Without a column (-1) or on any error it is false.
    /// </summary>
    public static bool GetSyncState(string filePath, int availabilityStatusColId)
    {
      bool rtn = false;
      if (availabilityStatusColId < 0 || string.IsNullOrEmpty(filePath))
      {
        return rtn;
      }

      try
      {
        // The Shell automation object runs on its own STA thread, joined at once (as
        // PsgdPlate.GetExPropertyColumnId does).
        string status = null;
        Thread th = new Thread(() =>
        {
          Type shellApplicationType = Marshal.GetTypeFromCLSID(new Guid("13709620-C279-11CE-A49E-444553540000"));
          Folder shellFolder = ((Shell)Activator.CreateInstance(shellApplicationType)).NameSpace(Path.GetDirectoryName(filePath));
          FolderItem item = shellFolder?.ParseName(Path.GetFileName(filePath));
          if (item != null)
          {
            status = shellFolder.GetDetailsOf(item, availabilityStatusColId);
          }
        });
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        th.Join();

        if (!string.IsNullOrEmpty(status))
        {
          rtn = status.IndexOf("Sync pending", StringComparison.OrdinalIgnoreCase) >= 0
            || status.IndexOf("同期待ち", StringComparison.Ordinal) >= 0
            || status.IndexOf("同步挂起", StringComparison.Ordinal) >= 0;
        }
      }
      catch (Exception ex)
      {
        Log.WriteException(ex.HResult, ex, "GetSyncState");
      }
      return rtn;
    }

    private static ImageSource GetFileIconImage(string filePath)
    {
      using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(filePath))
      {
        return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
      }
    }
  }
}
