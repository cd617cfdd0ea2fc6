/*
 * Runs a recurring background scan that reads workspace XML files from the folders of the
 * remote-storage services chosen by Env.WorkspaceType. SearchStart runs one scan at once and then
 * starts a timer that repeats the scan every minute. Window_Closing stops and disposes that timer.
 * Each scan is handed to Task.Run, so SearchAndLoadWSs returns before any file is touched, and a
 * timer tick can start a new scan while an earlier one is still running.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// InvisibleWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class InvisiblePlate
    {
        /// <summary>
        /// Created on the first SearchStart call and reused on later ones, so the Elapsed handler
        /// is attached only once. It stays null until then, which Window_Closing checks for.
        /// </summary>
        private System.Timers.Timer procTimer;

        public InvisiblePlate()
        {
            Log.Write(LogLevels.LogLevelInformation, LogTypes.MethodStart, 0, null, "InvisiblePlate");
            InitializeComponent();
            Log.Write(LogLevels.LogLevelInformation, LogTypes.MethodEnd, 0, null, "InvisiblePlate");
        }

        /// <summary>
        /// UIを閉じる
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Log.Write(LogLevels.LogLevelInformation, LogTypes.MethodStart, 0, null, "Window_Closing");
            // Failures while stopping the timer are only logged, and this handler never sets
            // e.Cancel, so a failure here does not keep the window open.
            try
            {
                if (procTimer != null)
                {
                    procTimer.Enabled = false;
                    procTimer.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Window_Closing");
            }
            Log.Write(LogLevels.LogLevelInformation, LogTypes.MethodEnd, 0, null, "Window_Closing");
        }

        public void SearchStart()
        {
            Log.Write(LogLevels.LogLevelInformation, LogTypes.MethodStart, 0, null, "SearchStart");
            try
            {
                // The first scan runs now, with null sender and args, instead of waiting a full
                // interval for the first tick.
                SearchAndLoadWSs(null, null);
                if (procTimer == null)
                {
                    procTimer = new System.Timers.Timer();
                    procTimer.Elapsed += SearchAndLoadWSs;
                }
                else
                {
                    // A repeat call stops the running timer first, so re-enabling it below
                    // restarts the 60000 ms countdown from zero.
                    procTimer.Enabled = false;
                }
                procTimer.Interval = 60000;       // 1分
                procTimer.AutoReset = true;       // cyclic 
                procTimer.Enabled = true;         // start
            }
            catch (System.Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "SearchStart");
            }
            Log.Write(LogLevels.LogLevelInformation, LogTypes.MethodEnd, 0, null, "SearchStart");
        }

        /// <summary>
        /// Static so it can serve both as the timer's Elapsed handler and as a direct call, and
        /// sender and e are never read. The catch covers only starting the task, and the MethodEnd
        /// log is written right after scheduling, before the scan itself runs.
        /// </summary>
        public static void SearchAndLoadWSs(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stays 0 unless Task.Run itself throws, in which case the catch sets the fixed code
            // that the MethodEnd log records.
            int hr = 0;
            Log.Write(LogLevels.LogLevelInformation, LogTypes.MethodStart, 0, null, "SearchAndLoadWSs");
            try
            {
                _ = Task.Run(() =>
                {
                    // 各サービスサポートインスタンス取得
                    IRemoteStorage services;
                    // OnPremises and any unlisted value fall to OneDrives. Container yields null,
                    // and the early return below ends the task without scanning.
                    switch (Env.WorkspaceType)
                    {
                        case WorkspaceType.OnPremises:
                        default:
                            services = new OneDrives(false);
                            break;

                        case WorkspaceType.Cloud:
                            services = new Workfolder(false);
                            break;

                        case WorkspaceType.Box:
                            services = new BoxDrive(false);
                            break;

                        case WorkspaceType.Container:
                            services = null; // Dockerコンテナでのバックグラウンド実行ではワークスペースの収集は不要
                            break;
                    }

                    if (services == null)
                    {
                        return;
                    }

                    // オーバーライドしているforeachを実行
                    foreach (var sv in services)
                    {
                        // Only services with on-demand enabled are scanned. The folder is
                        // UserFolder's expanded path plus a backslash plus
                        // Env.WORKSPACE_ROOT_FOLDERNAME, so a path C:\U\Drive and a folder name W
                        // give C:\U\Drive\W.
                        if (sv.EnabledOnDemand)
                        {
                            DirectoryInfo di = new DirectoryInfo(sv.UserFolder.ExpandPathWithoutBackslash + @"\" + Env.WORKSPACE_ROOT_FOLDERNAME);
                            if (di.Exists)
                            {
                                // Matches only the folder's top level: workspace-a.xml is found,
                                // but files in subfolders or a file named workspace.xml are not.
                                FileInfo[] arInfo = di.GetFiles("workspace-*.xml");
                                foreach (FileInfo info in arInfo)
                                {
                                    try
                                    {
                                        // A file is read only when its Win32 attributes map to
                                        // LogStatusUpload. The DataSet, loaded with the file's
                                        // embedded schema, is disposed at once and nothing from it
                                        // is kept. An error on one file is logged with its path,
                                        // and the loop moves on to the next file.
                                        if (RemoteStorageFileScan.ConvertAttributesToStatus(Win32API.GetFileAttributes(info.FullName)) == RemoteStorageFileCacheLogStatus.LogStatusUpload)
                                        {
                                            Log.Write(LogLevels.LogLevelInformation, LogTypes.MethodInternal, 0, @"ReadWSFile Path[" + info.FullName + @"]", "SearchAndLoadWSs");
                                            System.Data.DataSet ds = new System.Data.DataSet("WorkspacesXml");
                                            ds.ReadXml(info.FullName, System.Data.XmlReadMode.ReadSchema);
                                            ds.Dispose();
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        Log.WriteException(ex.HResult, ex, "SearchAndLoadWSs");
                                        Log.Write(LogLevels.LogLevelInformation, LogTypes.MethodInternal, 0, @"ReadWSFile Path[" + info.FullName + @"] ex[" + ex.Message + @"]", "SearchAndLoadWSs");
                                    }
                                }
                            }
                        }
                    }
                    return;
                });
            }
            catch (System.Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "SearchAndLoadWSs");
                hr = 0x00002710;
            }
            Log.Write(LogLevels.LogLevelInformation, LogTypes.MethodEnd, hr, null, "SearchAndLoadWSs");
        }
    }
}
