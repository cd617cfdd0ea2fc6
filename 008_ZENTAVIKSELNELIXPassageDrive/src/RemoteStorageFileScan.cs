/*
 * Walks a synced storage folder tree with the Win32 FindFirstFileW/FindNextFile calls, counting
 * directories and files and adding up the sizes of files whose cache status is not InWait. The
 * public Execute resets the counters and starts at the account's user folder, and the private
 * overload recurses into each subdirectory. All levels share the counters, the cancel token and
 * the workspace prefix. Depending on environment settings, each sized file is either uncached
 * through the remote storage app when its status is Cached, or deleted from the local drive.
 * Failures are logged and reported as a return value of 1.
 */
using System;
using System.Runtime.InteropServices;
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class RemoteStorageFileScan
    {
        #region メンバー


        /// <summary>
        /// The counters are reset by the public Execute and then added to by every level of the
        /// recursion, so they hold totals for the whole tree.
        /// </summary>
        public long ScanDirs { get; private set; } = 0;
        public long ScanFiles { get; private set; } = 0;
        
        public long ScanSize { get; private set; } = 0;

        string WorkspaceFilePrefix { get; set; }
        /// <summary>
        /// The constructor sets this to true when no ephemeral drive is in use, which sends files
        /// to the uncache branch instead of the delete branch.
        /// </summary>
        public bool ForceClearFlag { get; set; } = false;
        #endregion

        #region プロパティ

        /// <summary>
        /// When this is null, the scan never checks for cancellation.
        /// </summary>
        private System.Threading.CancellationToken? cancelToken = null;
        public System.Threading.CancellationToken? CancelToken
        {
            get => cancelToken;
            set => cancelToken = value;
        }

        RemoteStorageCacheLog CacheLog { get; set; }
        bool WriteLog { get; set; }
        #endregion
        

        #region コンストラクタ


        public RemoteStorageFileScan( RemoteStorageCacheLog log, bool writeLog )
        {
            Log.Write( LogLevels.MustCheck, LogTypes.Method, 0, $"RemoteStorageAccount DisplayName:{log?.RemoteStorageAccount?.DisplayName}] UserEmail[{log?.RemoteStorageAccount?.UserEmail}] UserFolder[{log?.RemoteStorageAccount?.UserFolder?.ExpandPath}] writeLog[{writeLog}]" );

            CacheLog = log;
            WriteLog = writeLog;
            this.ForceClearFlag = !Env.IsUsingEphemeralDrive;

            if ( log != null && log.RemoteStorageAccount != null )
            {
                // The prefix is upper-cased so the check in the scan loop can compare it
                // case-insensitively against an upper-cased path. For example, the user folder
                // C:\Users\a\Drive gives C:\USERS\A\DRIVE\<root folder name>\WORKSPACE-.
                WorkspaceFilePrefix = $"{log.RemoteStorageAccount?.UserFolder.ExpandPathWithoutBackslash}\\{Env.WORKSPACE_ROOT_FOLDERNAME}\\workspace-";
                WorkspaceFilePrefix = WorkspaceFilePrefix.ToUpper();
            }
            else
            {
                if ( log == null )
                {
                    Log.Write( LogLevels.MustCheck, LogTypes.Warning, 0, $"log[<null>] writeLog[{writeLog}]" );
                }
                else if ( log.RemoteStorageAccount == null )
                {
                    Log.Write( LogLevels.MustCheck, LogTypes.Warning, 0, $"log.OneDrive[<null>] writeLog[{writeLog}]" );
                }
                this.WorkspaceFilePrefix = null;
            }
            Log.Write( LogLevels.MustCheck, LogTypes.MethodEnd );
        }

        #endregion

        #region メソッド

        public int Execute()
        {
            int ret = 0;
            Log.Write( LogLevels.MustCheck, LogTypes.Method );
            ScanDirs = 0;
            ScanFiles = 0;
            ScanSize = 0;
            try
            {
                if ( CacheLog != null )
                {
                    // If CacheLog is null, nothing is scanned and 0 is returned. A null account or
                    // user folder throws here, and the catch turns that into a return value of 1.
                    ret = Execute( CacheLog.RemoteStorageAccount.UserFolder.ExpandPath );
                }
            }
            catch ( Exception e )
            {
                Log.WriteException( e.HResult, e );
                ret = 1;
            }
            Log.Write( LogLevels.MustCheck, LogTypes.MethodEnd, ret );
            return ret;
        }

 

        private int Execute( string remoteStorageDir )
        {
            Log.Write( LogLevels.MustCheck, LogTypes.Method, 0, "remoteStorageDir:" + remoteStorageDir );
            int ret = 0;

            Win32API.WIN32_FIND_DATAW data = new Win32API.WIN32_FIND_DATAW();
            IntPtr INVALID_HANDLE_VALUE = new System.IntPtr( -1 );
            IntPtr hFile = INVALID_HANDLE_VALUE;
            string currentFilePath = null;
            try
            {
                // A trailing backslash is added so that both the "*" search pattern and the child
                // paths built below join correctly.
                remoteStorageDir = remoteStorageDir + (remoteStorageDir.EndsWith( "\\" ) ? "" : "\\");
                hFile = Win32API.FindFirstFileW( remoteStorageDir + "*", out data );
                if ( hFile == INVALID_HANDLE_VALUE )
                {
                    var gle = Marshal.GetLastWin32Error();
                    Log.Write( LogLevels.Error, LogTypes.Error, gle, "FindPath:" + remoteStorageDir );
                }
                else
                {
                    do
                    {
                        if ( this.cancelToken != null )
                        {
                            // A break only ends the current directory level. Each parent level
                            // checks the token again before its next entry, so it stops too.
                            if ( true == ((System.Threading.CancellationToken)this.cancelToken).IsCancellationRequested )
                            {
                                Log.Write( LogLevels.Error, LogTypes.Warning, 0, "Detect Cancel." );
                                break;
                            }
                        }

                        // The "." and ".." entries must be skipped, or the scan would recurse into
                        // the same folder or its parent without end.
                        if ( data.cFileName == "." || data.cFileName == ".." )
                        {
                            continue;
                        }

                        string filepath = remoteStorageDir + data.cFileName;
                        currentFilePath = filepath;
                        Log.Write( LogLevels.MustCheck, LogTypes.Warning, 0, $"FilePath:{filepath}, attr:{data.dwFileAttributes}" );
                        // A directory is counted only after its whole subtree has been scanned.
                        if ( 0 != ((Int32)data.dwFileAttributes & (Int32)Win32API.FileAttributes.FILE_ATTRIBUTE_DIRECTORY) )
                        {
                            this.Execute( filepath );
                            ScanDirs++;
                            continue;
                        }

                        // Files under the workspace folder are skipped entirely and are not
                        // counted.
                        if ( null != WorkspaceFilePrefix && true == filepath.ToUpper().StartsWith( WorkspaceFilePrefix ) )
                        {
                            continue;
                        }

                        // Pinned files are counted but never sized, uncached or deleted.
                        if ( Settings.SystemPinned == Pinned.Pinned && (0 != ((Int32)data.dwFileAttributes & (Int32)Win32API.FileAttributes.FILE_ATTRIBUTE_PINNED)) )
                        {
                            ScanFiles++;
                            continue;
                        }

                        var status = ConvertAttributesToStatus( data.dwFileAttributes );
                        // Files whose status is InWait are counted in ScanFiles but are neither
                        // sized nor touched.
                        if( false == (RemoteStorageFileCacheLogStatus.InWait == status))
                        {
                            // The file size is built from its high and low 32-bit halves. For
                            // example, high 1 and low 5 give 4294967296 + 5 = 4294967301.
                            long size = ((Int64)data.nFileSizeHigh * 4294967296) + ((Int64)data.nFileSizeLow);
                            ScanSize += size;

                            // The uncache branch runs when the workspace is on PassageDrive, when
                            // the environment is not volatile, or when ForceClearFlag is set.
                            // Otherwise the file may be deleted.
                            if ( Env.WorkspaceLocation == WorkspaceLocationType.PassageDrive || ( Env.IsVolatile == false || ForceClearFlag ) )
                            {
                                if ( status == RemoteStorageFileCacheLogStatus.Cached )
                                {
                                    Env.RemoteStorageApp.UncacheFile( filepath );
                                }
                            }
                            else
                            {
                                // Local copies are deleted only on an ephemeral drive, and
                                // desktop.ini is always kept.
                                if ( Env.IsUsingEphemeralDrive == true )
                                {
                                    if ( !filepath.EndsWith( "desktop.ini", System.StringComparison.CurrentCultureIgnoreCase ) )
                                    {
                                        // Win32ローカルドライブに保存されている場合は削除する
                                        Log.Write( LogLevels.MustCheck, LogTypes.Warning, 0, "DeleteFilePath:" + filepath );
                                        // Attributes such as read-only are cleared first so that
                                        // File.Delete can succeed. If the delete still fails, it
                                        // is only logged and the scan goes on.
                                        Win32API.SetFileAttributes( filepath, Win32API.FileAttributes.FILE_ATTRIBUTE_NORMAL );
                                        try
                                        {
                                            System.IO.File.Delete( filepath );
                                        }
                                        catch ( Exception exs )
                                        {
                                            Log.WriteException( exs.HResult, exs );
                                        }
                                    }
                                }
                            }
                        }
                        // Every file that reaches this point is counted, whether or not it was
                        // uncached or deleted.
                        ScanFiles++;
                    }
                    while ( Win32API.FindNextFile( hFile, out data ) );
                }
            }
            catch ( Exception e )
            {
                Log.WriteException( e.HResult, e );
                ret = 1;
                Log.Write( LogLevels.Error, LogTypes.Error, ret, "currentFile[" + currentFilePath + "]" );
            }
            finally
            {
                // The finally block closes the search handle even when an exception ends the loop.
                // It skips closing when FindFirstFileW failed.
                if ( hFile != INVALID_HANDLE_VALUE )
                {
                    Win32API.FindClose( hFile );
                }
            }

            Log.Write( LogLevels.MustCheck, LogTypes.MethodEnd, ret );

            return ret;
        }

        /// <summary>
        /// Maps file attributes to a cache log status by delegating to the remote storage app, so
        /// the mapping rules live there.
        /// </summary>
        public static RemoteStorageFileCacheLogStatus ConvertAttributesToStatus( Win32API.FileAttributes attributes )
        {
            return Env.RemoteStorageApp.ConvertAttributesToLogStatus( attributes );
        }
        #endregion
    }
}
