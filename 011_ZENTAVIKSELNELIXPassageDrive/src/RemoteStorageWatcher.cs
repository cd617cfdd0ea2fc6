/*
 * Watches the user's remote storage folder tree with a FileSystemWatcher and mirrors file-name,
 * directory-name and attribute changes into a RemoteStorageCacheView, saving the view after most
 * events. Files are classified into cache statuses by their Win32 attributes, and files lying
 * directly in the workspace root folder are ignored. A deleted directory that still has entries in
 * the view is not applied at once. Instead its path is parked in a move buffer, and a later
 * created directory with the same leaf name is treated as the destination of a move, which renames
 * the entries. After each save, buffered directories with no remaining entries are dropped;
 * construct the object, check CtorStatus, then use Start and Stop to toggle event delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class RemoteStorageWatcher
    {
        /// <summary>
        /// True only when the constructor completes without an exception; otherwise the view or
        /// watcher may be unset.
        /// </summary>
        public bool CtorStatus { get; set; }
        public RemoteStorageCacheView View { get; private set; }
        /// <summary>
        /// Enabled when the cache log flush count setting is positive, and passed on to the view.
        /// </summary>
        public bool CacheLogEnabled { get; private set; }

        private System.IO.FileSystemWatcher Watcher { get; set; }
        private IUserInfo User { get; set; }
        private MoveDirectoryBuffer MoveDirBuff { get; set; }
        /// <summary>
        /// Guard flag that makes MoveDirBuffCleanUp return at once while a cleanup is already
        /// running.
        /// </summary>
        private bool CanMoveDirBuffCleanUp = true;

        /// <summary>
        /// One buffered deleted directory, compared either by its whole path or by its leaf name.
        /// </summary>
        private class MoveDirectory
        {
            public string FullPath { get; set; }
            public bool CompareFullPath(string dirPath)
            {
                bool result = false;
                Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
                try
                {
                    // A trailing backslash is appended to both sides and case is ignored, so
                    // C:\A\B and c:\a\b\ compare equal. A null path throws, is logged, and gives
                    // false.
                    string ownPath = FullPath;
                    string otherPath = dirPath;
                    if (ownPath.EndsWith("\\") == false)
                    {
                        ownPath = ownPath + '\\';
                    }
                    if (otherPath.EndsWith("\\") == false)
                    {
                        otherPath = otherPath + '\\';
                    }
                    if (string.Compare(ownPath, otherPath, true) == 0)
                    {
                        result = true;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e);
                }
                Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out, Message: result.ToString());
                return result;
            }
            public bool CompareDirectoryName(string dirPath)
            {
                bool result = false;
                Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
                try
                {
                    // Only the last path segment is compared, ignoring case: C:\X\Docs matches
                    // D:\Y\docs. A path ending in a backslash has an empty leaf name.
                    string ownName = System.IO.Path.GetFileName(FullPath);
                    string otherName = System.IO.Path.GetFileName(dirPath);
                    if (string.Compare(ownName, otherName, true) == 0)
                    {
                        result = true;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e);
                }
                Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out, Message: result.ToString());
                return result;
            }
        }

        /// <summary>
        /// List of buffered directories that holds at most one entry per full path when it is
        /// filled through this Add.
        /// </summary>
        private class MoveDirectoryBuffer : List<MoveDirectory>
        {
            /// <summary>
            /// Hides List.Add rather than overriding it, so duplicates are removed only when it is
            /// called through a MoveDirectoryBuffer reference, as MoveDirBuff is. An existing entry
            /// with the same path is removed and the new one appended at the end.
            /// </summary>
            public new void Add(MoveDirectory moveDir)
            {
                Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
                RemoveAll(m => m.CompareFullPath(moveDir.FullPath));
                base.Add(moveDir);
                Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out);
            }
            public MoveDirectory WhereDirectoryName(string dirPath)
            {
                MoveDirectory record = null;
                Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);

                // Returns the first match in list order, or null when no buffered directory has
                // the same leaf name.
                var moveDir = this.Where(m => m.CompareDirectoryName(dirPath));
                if (moveDir != null && moveDir.Count() > 0)
                {
                    record = moveDir.First();
                }

                Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out);
                return record;
            }
        }

        public RemoteStorageWatcher(IUserInfo user)
        {
            int result = 0;
            // user is dereferenced here, outside the try, so a null user throws out of the
            // constructor.
            string prop = ("user.Name[" + user.Name + "] user.DomainName[" + user.DomainName + "]"); 
            if(user.RemoteStorageAccount != null)
            {
                prop = prop 
                    + " user.RemoteStorageAccount.DisplayName[" + user.RemoteStorageAccount.DisplayName + "]"
                    + " user.RemoteStorageAccount.UserEmail[" + user.RemoteStorageAccount.UserEmail + "]"
                    + " user.RemoteStorageAccount.UserFolder[" + user.RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "]"
                    ;
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In, Message: prop);
            try
            {
                CtorStatus = false;
                User = user;
                CacheLogEnabled = false;

                if (Settings.SystemPlateOneDriveCacheLogFlushCount > 0)
                {
                    CacheLogEnabled = true;
                }

                // The view is built before the watcher, so if watcher setup fails the view still
                // exists while CtorStatus stays false.
                View = new RemoteStorageCacheView(user, CacheLogEnabled);
                MoveDirBuff = new MoveDirectoryBuffer();

                Watcher = new System.IO.FileSystemWatcher();
                // Needs a non-null RemoteStorageAccount; otherwise this throws, the exception is
                // caught below, and CtorStatus stays false.
                Watcher.Path = user.RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash;
                // An empty filter watches every file name.
                Watcher.Filter = "";
                // Only name and attribute changes are reported, not content writes or size
                // changes.
                Watcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName | System.IO.NotifyFilters.Attributes;
                Watcher.IncludeSubdirectories = true;
                // Handlers run on watcher threads, and no events arrive until Start sets
                // EnableRaisingEvents.
                Watcher.Changed += new System.IO.FileSystemEventHandler(Watcher_Changed);
                Watcher.Created += new System.IO.FileSystemEventHandler(Watcher_Created);
                Watcher.Deleted += new System.IO.FileSystemEventHandler(Watcher_Deleted);
                Watcher.Renamed += new System.IO.RenamedEventHandler(Watcher_Renamed);

                // A setting of zero or less keeps the default internal buffer size.
                if (Settings.SystemOneDriveWatcherBufferSize > 0)
                {
                    Watcher.InternalBufferSize = Settings.SystemOneDriveWatcherBufferSize;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                result = 1;
            }
            if (result == 0)
            {
                CtorStatus = true;
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out, Result: result);
        }

        public int ReloadWorkspaces()
        {
            int result = 0;
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
            try
            {
                // Save runs only after a successful reload; the first nonzero code is returned,
                // and an exception gives 99.
                result = View.ReloadWorkspaces();
                if(result == 0)
                {
                    result = View.Save();
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                result = 99;
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out, Result: result);
            return result;
        }

        public int Start()
        {
            int result = 0;
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
            try
            {
                // Calling Start twice is harmless. Enabling can throw, for example when the
                // watched folder no longer exists, and that case returns 1.
                if(Watcher.EnableRaisingEvents == false)
                {
                    Watcher.EnableRaisingEvents = true;
                }
            }
            catch(Exception e)
            {
                Log.WriteException(e.HResult, e);
                result = 1;
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out, Result: result);
            return result;
        }

        public int Stop()
        {
            int result = 0;
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
            try
            {
                // Calling Stop while already stopped does nothing and returns 0.
                if (Watcher.EnableRaisingEvents == true)
                {
                    Watcher.EnableRaisingEvents = false;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                result = 1;
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out, Result: result);
            return result;
        }
        private bool IsDir(string path)
        {
            // Reads the Win32 attribute word directly and tests its Directory bit; an exception
            // yields false.
            bool result = false;
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
            try 
            {
                //Overlay1フォルダ版の場合はディレクトリビットが効かないので、Win32に統一
                if (((int)Win32API.GetFileAttributes(path) & (int)System.IO.FileAttributes.Directory) != 0)
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                result = false;
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out, Message: result.ToString());
            return result;
        }

        private bool IsWorkspaceRootFile(string filePath)
        {
            bool result = false;
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
            try
            {
                // True only for a file whose parent folder is exactly the user folder plus
                // WORKSPACE_ROOT_FOLDERNAME, ignoring case. With user folder C:\U and that name W,
                // C:\U\W\desktop.ini matches but C:\U\W\Sub\a.txt does not.
                string workspaceDirName = User.RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME;
                if (string.Compare(System.IO.Path.GetDirectoryName(filePath).TrimEnd('\\'), workspaceDirName, ignoreCase:true) == 0)
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                result = false;
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out, Message: result.ToString());
            return result;
        }

        //監視対象ファイルが残っていないディレクトリをディレクトリ移動バッファから除去
        private int MoveDirBuffCleanUp()
        {
            int result = 0;
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In, Message:
                string.Format("MoveDirBuff.Count[{0}] CanMoveDirBuffCleanUp[{1}]", MoveDirBuff.Count, CanMoveDirBuffCleanUp));
            // Returns 99 without touching the buffer while a cleanup is in progress. The flag is
            // reset after the try, so an exception does not leave it set.
            if (CanMoveDirBuffCleanUp == false) { return 99; }
            CanMoveDirBuffCleanUp = false;
            try
            {
                //ディレクトリ移動バッファが空なら抜ける
                if (MoveDirBuff.Count > 0)
                {
                    // Iterating from the end keeps each removal from shifting the entries still to
                    // be visited.
                    for (int i = MoveDirBuff.Count - 1; i >= 0; i--)
                    {
                        var list = View.WhereFilePathStartWithDir(MoveDirBuff[i].FullPath);
                        // A buffered directory with no remaining view entries can no longer serve
                        // as a move source, so it is dropped.
                        if (list == null || list.Count == 0)
                        {
                            MoveDirBuff.Remove(MoveDirBuff[i]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                result = 10000;
            }
            CanMoveDirBuffCleanUp = true;
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out, Result: result, Message:
                string.Format("MoveDirBuff.Count[{0}]", MoveDirBuff.Count));
            return result;
        }
        private void Watcher_Renamed(object sender, System.IO.RenamedEventArgs e)
        {
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
            try
            {
                // The new path is tested because the old one no longer exists after the rename.
                if (IsDir(e.FullPath) == true)
                {
                    View.RenameDir(e.OldFullPath, e.FullPath);
                }
                else
                {
                    //ワークスペースルートにあるファイル(desktop.ini/desktop.ini.lnk)を処理しない
                    if (IsWorkspaceRootFile(e.FullPath))
                    {
                        // Returns before Save, the cleanup and the exit log.
                        return;
                    }
                    View.RenameFile(e.OldFullPath, e.FullPath);
                }
                View.Save();

                //ディレクトリ移動バッファにバッファしているディレクトリ削除バッファを削除
                MoveDirBuffCleanUp();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out);
        }

        private void Watcher_Deleted(object sender, System.IO.FileSystemEventArgs e)
        {
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
            try
            {
                // Applied to the path whether it was a file or a directory, since the deleted path
                // can no longer be tested.
                View.DeleteFile(e.FullPath);

                //ディレクトリ削除の場合、名前変更の代替行動の可能性があるので一時待避
                if (View.WhereFilePathStartWithDir(e.FullPath) != null)
                {
                    // When the view's prefix query returns a list for the deleted path, the
                    // directory is parked as a possible move instead of being saved. LastSaveTime
                    // is set to now without calling Save, and the cleanup is skipped.
                    View.LastSaveTime = DateTime.Now;
                    MoveDirBuff.Add(new MoveDirectory() { FullPath = e.FullPath });
                }
                else
                {
                    View.Save();

                    //ディレクトリ移動バッファにバッファしているディレクトリ削除バッファを削除
                    MoveDirBuffCleanUp();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out);
        }

        private void Watcher_Created(object sender, System.IO.FileSystemEventArgs e)
        {
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
            try
            {
                // A file is added to the view only when its attributes show a local cache state.
                if (IsDir(e.FullPath) == false)
                {
                    //ワークスペースルートにあるファイル(desktop.ini/desktop.ini.lnk)を処理しない
                    if (IsWorkspaceRootFile(e.FullPath))
                    {
                        return;
                    }
                    var attr = Win32API.GetFileAttributes(e.FullPath);
                    Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Info,
                    Message: string.Format("Detect change. Path:{0}, Attr{1:X}", e.FullPath, attr));
                    //ハイドレーション状態ビットがある場合のみ処理
                    if (Env.RemoteStorageApp.IsFileCacheExist(attr) == true)
                    {
                        var cacheInfo = new RemoteStorageCacheViewInfo(e.FullPath);
                        var moveNowStatus = Env.RemoteStorageApp.ConvertAttributesToViewStatus(attr);
                        switch (moveNowStatus)
                        {
                            // Only the exact statuses Sync, LocalChanged and Temporary create an
                            // entry; any other value, including combined flags, is ignored.
                            case RemoteStorageFileCacheViewStatus.Sync:
                            case RemoteStorageFileCacheViewStatus.LocalChanged:
                            case RemoteStorageFileCacheViewStatus.Temporary:
                                cacheInfo.Status = moveNowStatus;
                                View.Add(cacheInfo);
                                break;
                        }
                    }
                }
                else
                {
                    //ディレクトリ移動バッファがあったら処理
                    if (MoveDirBuff.Count > 0)
                    {
                        // A new directory whose leaf name matches a buffered deleted one is a move
                        // candidate, and the first match in buffer order is used.
                        var moveDir = MoveDirBuff.WhereDirectoryName(e.FullPath);
                        if (moveDir != null)
                        {
                            var list = View.WhereFilePathStartWithDir(moveDir.FullPath);
                            if (list != null && list.Count > 0)
                            {
                                //現在の監視対象ファイルが存在しなかった場合に、NEWのディレクトリフルパスで上書き
                                if (System.IO.File.Exists(list[0].FilePath) == false)
                                {
                                    // Treated as a move only when the first view entry under the
                                    // old directory is gone from disk. The entries are then
                                    // rebased onto the new path and the buffer entry is removed;
                                    // otherwise the buffer entry is kept.
                                    View.RenameDir(moveDir.FullPath, e.FullPath);
                                    //ディレクトリ移動バッファから削除
                                    MoveDirBuff.Remove(moveDir);
                                }
                            }
                        }
                    }
                }
                // Saved after every created file or directory event, even when nothing was added.
                View.Save();

                //ディレクトリ移動バッファにバッファしているディレクトリ削除バッファを削除
                MoveDirBuffCleanUp();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out);
        }

        private void Watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
        {
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.In);
            // Any other change type returns before the try, so no exit log is written for it.
            if (e.ChangeType != System.IO.WatcherChangeTypes.Changed) { return; }
            try
            {
                var attr = Win32API.GetFileAttributes(e.FullPath);
                Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Info,
                    Message: string.Format("Detect change. Path:{0}, Attr:{1:X}", e.FullPath, attr));
                // Attributes are read once and reused for both the directory test and the status;
                // a directory skips straight to the save.
                if (((int)attr & (int)System.IO.FileAttributes.Directory) == 0)
                {
                    //ワークスペースルートにあるファイル(desktop.ini/desktop.ini.lnk)を処理しない
                    if (IsWorkspaceRootFile(e.FullPath))
                    {
                        return;
                    }
                    //ファイル作成or更新時に、ハイドレーション状態ビットがある場合はキャッシュマップに登録
                    var needInsert = false;
                    var attrCheck = true;
                    //DBに存在しないファイルはアップロード待ち正常系やdesktop.ini/desktop.ini.lnk以外なら登録対象
                    var cacheInfo = View.WhereFilePath(e.FullPath);
                    if (cacheInfo == null)
                    {
                        cacheInfo = new RemoteStorageCacheViewInfo(e.FullPath);
                        needInsert = true;
                    }
                    var moveNowStatus = Env.RemoteStorageApp.ConvertAttributesToViewStatus(attr);
                    switch (moveNowStatus)
                    {
                        case RemoteStorageFileCacheViewStatus.Sync:
                            cacheInfo.Status = moveNowStatus;
                            break;
                        case RemoteStorageFileCacheViewStatus.LocalChanged:
                            cacheInfo.Status = moveNowStatus;
                            break;
                        // Ignore drops an existing entry without a log record, while None drops it
                        // with one; neither state adds a new entry.
                        case RemoteStorageFileCacheViewStatus.Ignore:
                            if (!needInsert)
                            {
                                View.DeleteFileWithoutLog(e.FullPath);
                            }
                            attrCheck = false;
                            break;
                        case RemoteStorageFileCacheViewStatus.None:
                            if (!needInsert)
                            {
                                View.DeleteFile(e.FullPath);
                            }
                            attrCheck = false;
                            break;
                        default:
                            // For any other value, all bits of the new status are ORed in when it
                            // carries the Temporary flag and the entry does not yet. An entry
                            // already marked Temporary is left as it is.
                            if ((moveNowStatus & RemoteStorageFileCacheViewStatus.Temporary) == RemoteStorageFileCacheViewStatus.Temporary
                                && (cacheInfo.Status & RemoteStorageFileCacheViewStatus.Temporary) != RemoteStorageFileCacheViewStatus.Temporary)
                            {
                                cacheInfo.Status |= moveNowStatus;
                            }
                            break;
                    }
                    //オンライン化、ローカル更新の場合はキャッシュマップに追加
                    if (needInsert && attrCheck)
                    {
                        // Reached only for a path not yet in the view whose status was neither
                        // Ignore nor None.
                        View.Add(cacheInfo);
                    }
                }
                View.Save();

                //ディレクトリ移動バッファにバッファしているディレクトリ削除バッファを削除
                MoveDirBuffCleanUp();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            Log.Write(LogLevel: LogLevels.High, LogType: LogTypes.Out);
        }
    }
}
