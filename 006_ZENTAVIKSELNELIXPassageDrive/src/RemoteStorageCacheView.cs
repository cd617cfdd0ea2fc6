/*
 * Keeps an in-memory list of cache view entries for one user and writes it to and reads it from
 * pipe-delimited text files. Add screens out incomplete entries and stamps a record time. The
 * delete, rename and lookup methods match entries by path without regard to case. Save writes one
 * file per workspace, newest first and capped in count, and puts every entry outside all
 * workspaces into view_00000000.txt, which the static GetView reads back. The CanSave flag blocks
 * Save while the object is being built or its workspaces reloaded, and each entry's Saved flag is
 * scratch state used only within one Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Management;
using System.DirectoryServices;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// OneDrive サーバー上にあるファイルやディレクトリのキャッシュ情報を表します。
    /// </summary>
    public class RemoteStorageCacheView : List<RemoteStorageCacheViewInfo>
    {
        /// <summary>
        /// キャッシュ情報に対応するユーザー情報を取得します。
        /// </summary>
        public IUserInfo User { get; private set; }

        /// <summary>
        /// User参照
        /// </summary>
        public Workspaces Workspaces { get; private set; } = null;
        /// <summary>
        /// 保存実行容認
        /// </summary>
        private bool CanSave { get; set; } = false;
        /// <summary>
        /// 最終保存処理時刻
        /// </summary>
        public DateTime LastSaveTime { get; set; }
        /// <summary>
        /// RemoteStorageCacheView クラスを初期化します。
        /// </summary>
        /// <param name="user"></param>
        /// <param name="cacheLog">キャッシュ表示用のログ情報を取得するかどうかを取得または設定します。</param>
        public RemoteStorageCacheView(IUserInfo user, bool cacheLog)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, $"user:{user?.Name}, chacheLog:{cacheLog}", "RemoteStorageCacheView");
            // CanSave stays false until the constructor ends, and Save returns 99 whenever it
            // finds the flag false.
            CanSave = false;
            User = user;
            // Workspaces is built only when the user has a remote storage account; otherwise it
            // stays null, and Save returns 1 on the account check before it ever walks the
            // workspaces.
            if (user.RemoteStorageAccount != null)
            {
                Workspaces = new Workspaces(user.RemoteStorageAccount);
                // Starting LastSaveTime at now means Save first checks file existence only after
                // PlateFileExistsCheckInterval seconds have passed since construction.
                LastSaveTime = System.DateTime.Now;
            }

            CanSave = true;
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "RemoteStorageCacheView");
        }

        /// <summary>
        /// 指定したファイルパスの操作ログ記録無しでキャッシュ情報を削除します。
        /// 処理結果 0=成功 1=失敗
        /// </summary>
        /// <param name="filePath">対象のファイルパス</param>
        /// <returns>処理結果</returns>
        public int DeleteFileWithoutLog(string filePath)
        {
            // Has the same body as DeleteFile: it removes every entry whose FilePath equals the
            // argument, ignoring case. It returns 0 even when nothing matched and 1 only when an
            // exception is caught.
            int rs = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "DeleteFileWithoutLog");
            try
            {
                // RemoveAll removes every match, not just the first, because Add does not reject
                // duplicates and the same path can be stored more than once.
                RemoveAll(i => string.Compare(filePath, i.FilePath, true) == 0);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "DeleteFileWithoutLog");
                rs = 1;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rs, null, "DeleteFileWithoutLog");
            return rs;
        }

        /// <summary>
        /// 指定したディレクトリのキャッシュ情報をキャッシュ情報一覧に追加します。
        /// </summary>
        /// <param name="viewInfo"></param>
        public new void Add(RemoteStorageCacheViewInfo viewInfo)
        {
            // Declared with new, this hides List.Add, so a call made through a
            // List<RemoteStorageCacheViewInfo> reference skips these checks and the record-date
            // stamp.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Add");
            // A null entry, Id or FilePath is dropped without error, and these early returns also
            // skip the exit log line.
            if (viewInfo == null)
                return;
            if (viewInfo.Id == null)
                return;
            if (viewInfo.FilePath == null)
                return;
            try
            {
                // An unset RecordDate becomes now, so the entry sorts as newest in Save and its
                // age for EnumAutoRemoveTargets starts from the moment it was added.
                if (viewInfo.RecordDate == default(DateTime))
                    viewInfo.RecordDate = DateTime.Now;
                base.Add(viewInfo);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Add");
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "Add");
        }

        /// <summary>
        /// 指定したディレクトリを削除します。
        /// 処理結果 0=成功 1=失敗
        /// </summary>
        /// <param name="dirPath"></param>
        public int DeleteDir(string dirPath)
        {
            int rs = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "DeleteDir");
            try
            {
                // Only entries whose DirPath equals dirPath exactly, ignoring case, are removed;
                // subdirectories are not, and no trailing backslash is trimmed, so "C:\A\" does
                // not match a DirPath of "C:\A".
                RemoveAll(i => string.Compare(dirPath, i.DirPath, true) == 0);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "DeleteDir");
                rs = 1;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rs, null, "DeleteDir");
            return rs;
        }

        /// <summary>
        /// 指定したディレクトリ名をリネームします（配下のディレクトリもリネームします）。
        /// 処理結果 0=成功 1=同名のキャッシュが上位に存在する 2=失敗
        /// </summary>
        /// <param name="oldDirPath"></param>
        /// <param name="newDirPath"></param>
        public int RenameDir(string oldDirPath, string newDirPath)
        {
            int rs = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "RenameDir");
            try
            {
                // Trailing backslashes are trimmed so "C:\A\" and "C:\A" behave the same, and so
                // that adding a single "\\" below gives a clean prefix for descendants.
                oldDirPath = oldDirPath.TrimEnd('\\');
                newDirPath = newDirPath.TrimEnd('\\');
                // Matches the directory itself by equal length and case-insensitive compare, or
                // any descendant by the prefix oldDirPath + "\\". The separator keeps "C:\AB" from
                // matching when renaming "C:\A".
                var olddir_dirs = this.Where(i => {
                        bool rc = false;
                        if (i.DirPath.Length == oldDirPath.Length)
                        {
                            if (string.Compare(i.DirPath, oldDirPath, true) == 0)
                                rc = true;
                        }
                        else if (i.DirPath.StartsWith(oldDirPath + "\\", StringComparison.CurrentCultureIgnoreCase) == true)
                            rc = true;
                        return rc;
                        
                    });
                if (olddir_dirs != null)
                {
                    if (olddir_dirs.Count() > 0)
                    {
                        string  renDirPath = "";
                        foreach (var rd in olddir_dirs)
                        {
                            // Count() on the string counts its characters, so this equals Length;
                            // an equal length here means the entry is the renamed directory
                            // itself.
                            if (oldDirPath.Length == rd.DirPath.Count()) // olddir_path == old_path
                            {
                                renDirPath = newDirPath;
                            }
                            else
                            {
                                // Replaces the old prefix and keeps the rest of the path. For
                                // example, renaming old "C:\W\A" to new "C:\W\B" turns entry
                                // "C:\W\A\X" into "C:\W\B" + "\X" = "C:\W\B\X".
                                renDirPath = newDirPath + rd.DirPath.Substring(oldDirPath.Count()); //新規ディレクトリパス + ディレクトリパスの親以降のディレクトリパスを取得
                            }
                            // Any nonzero result from an entry's own RenameDir yields 1 and stops
                            // the loop; entries already handled keep their new paths.
                            if (rd.RenameDir(renDirPath.TrimEnd('\\')) != 0) //オーナー保存マーク を false にしてリネームする。
                            {
                                rs = 1;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "RenameDir");
                // Exceptions, including a null argument failing at TrimEnd, give 2, which is
                // separate from the per-entry failure code 1.
                rs = 2;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rs, null, "RenameDir");
            return rs;
        }

        /// <summary>
        /// 指定したファイルを削除します。
        /// 処理結果 0=成功 1=失敗
        /// </summary>
        /// <param name="filePath"></param>
        public int DeleteFile(string filePath)
        {
            int rs = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "DeleteFile");
            try
            {
                // Removes every entry whose FilePath matches without regard to case. A path with
                // no entry still returns 0.
                RemoveAll(i => string.Compare(filePath, i.FilePath, true) == 0);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "DeleteFile");
                rs = 1;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rs, null, "DeleteFile");
            return rs;
        }

        /// <summary>
        /// 指定したファイル名を変更します。
        /// 処理結果 0=成功 1=失敗 2=例外発生
        /// </summary>
        /// <param name="oldFilePath"></param>
        /// <param name="newFilePath"></param>
        public int RenameFile(string oldFilePath, string newFilePath)
        {
            int rs = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "RenameFile");
            try
            {
                // Every entry with the old path is renamed, since duplicates can exist; the query
                // runs lazily and is first evaluated by Count.
                var oldFileEntries = this.Where(i => string.Compare(oldFilePath, i.FilePath, true) == 0);
                if (oldFileEntries != null)
                {
                    if (oldFileEntries.Count() > 0)
                    {
                        foreach (var ori in oldFileEntries)
                        {
                            // Stops at the first entry whose RenameFile returns nonzero and
                            // returns 1; entries renamed before it keep the new name.
                            if (ori.RenameFile(newFilePath) != 0)
                            {
                                rs = 1;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "RenameFile");
                rs = 2;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rs, null, "RenameFile");
            return rs;
        }

        /// <summary>
        /// 削除対象を列挙します。
        /// </summary>
        public IEnumerable<RemoteStorageCacheViewInfo> EnumAutoRemoveTargets()
        {
            int rs = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "EnumAutoRemoveTargets");
            IEnumerable<RemoteStorageCacheViewInfo> rt = null;
            try
            {
                // Selects entries whose age in seconds has reached
                // SystemOneDriveCacheRemainingTime. For example, with a setting of 3600, an entry
                // recorded two hours ago gives 7200 >= 3600 and is included. An entry with a
                // default RecordDate counts as extremely old and always qualifies.
                rt = this.Where(i => (DateTime.Now - i.RecordDate).TotalSeconds >=
                                        Settings.SystemOneDriveCacheRemainingTime);
                // Where never returns null. The query is lazy, so the caller's enumeration
                // re-evaluates the current time and list contents. Exceptions thrown then are not
                // caught here, and a caller that removes targets from this list while enumerating
                // it gets an InvalidOperationException from List.
                if (rt != null)
                {
                    if (rt.Count() > 0)
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Domain, rs,
                            String.Format("AutoRemoveTarget Count{0}", rt?.Count()), "EnumAutoRemoveTargets");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "EnumAutoRemoveTargets");
                rt = null;
                rs = 1;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rs, null, "EnumAutoRemoveTargets");
            return rt;
        }

        /// <summary>
        /// 指定したファイルパスに一致するキャッシュ情報を取得します。存在しない場合は null を返します。
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public RemoteStorageCacheViewInfo WhereFilePath(string filePath)
        {
            int rs = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "WhereFilePath");
            RemoteStorageCacheViewInfo function_rt = null;
            // Returns the first match in list order, so with duplicate paths the entry added
            // earliest wins. A null filePath can only match an entry whose FilePath is also null.
            var rt = this.Where(i => string.Compare(i.FilePath, filePath, true) == 0);
            if (rt != null)
            {
                if (rt.Count() > 0)
                {
                    function_rt = rt.First();
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rs, null, "WhereFilePath");
            return function_rt;
        }

        /// <summary>
        /// 指定したディレクトリパスから始まるキャッシュ情報をを取得します。存在しない場合は null を返します。
        /// </summary>
        /// <param name="dirPath"></param>
        /// <returns></returns>
        public List<RemoteStorageCacheViewInfo> WhereFilePathStartWithDir(string dirPath)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "WhereFilePathStartWithDir");
            List<RemoteStorageCacheViewInfo> function_rt = null;
            // Despite the name, this tests each entry's DirPath. It returns null rather than an
            // empty list when nothing matches. For example, "C:\W" matches DirPath "C:\W" and
            // "C:\W\Sub" but not "C:\Work".
            var rt =
                this.Where(i => WhereFilePathStartWithDir(i.DirPath, dirPath) == true);
            if (rt != null)
            {
                if (rt.Count() > 0)
                {
                    function_rt = rt.ToList();
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "WhereFilePathStartWithDir");
            return function_rt;
        }
        /// <summary>
        /// User参照情報を再読み込み
        /// </summary>
        /// <returns></returns>
        public int ReloadWorkspaces()
        {
            int rs = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "ReloadWorkspaces");
            try
            {
                if (User.RemoteStorageAccount != null)
                {
                    // CanSave is cleared while Workspaces is replaced, so a Save made in that
                    // window returns 99 instead of walking a half-set collection. With no account,
                    // nothing changes and 0 is returned.
                    CanSave = false;
                    Workspaces = new Workspaces(User.RemoteStorageAccount);
                    CanSave = true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "ReloadWorkspaces");
                rs = 1;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rs, null, "ReloadWorkspaces");
            return rs;
        }

        #region 静的メソッド

        /// <summary>
        /// 現在のキャッシュ情報をファイルに保存します。
        /// </summary>
        public int Save()
        {
            // The checks run in sequence and a later one overwrites an earlier code, so when
            // several apply the last matching one is returned (99 wins over 1).
            int rs = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Save");
            if (User.RemoteStorageAccount == null)
                rs = 1;
            if (User == null)
            {
                if (Env.User.IsSystem == true)
                {
                    rs = 2;
                }
            }
            if (CanSave == false)
                rs = 99;
            CanSave = false;
            if (rs == 0)
            {
                try
                {
                    // Files go under the User's data directory when User is set. The static
                    // GetView and DeleteView always use Env.CurrentUserDataDir, so they find these
                    // files only when the two directories are the same.
                    string dir = Env.CurrentUserDataDir.ExpandPathWithoutBackslash;
                    if (User != null)
                        dir = User.PsgdUserDataDir.ExpandPathWithoutBackslash;
                    //// 表示しないファイルが削除されていた場合は配列から除去
                    bool checkFileExists = false;
                    List<RemoteStorageCacheViewInfo> missingFiles = null;
                    // Checking file existence is costly, so it runs only when
                    // PlateFileExistsCheckInterval seconds have passed since LastSaveTime. For
                    // example, with an interval of 60 and the last save 90 seconds ago, the check
                    // runs. missingFiles is non-null only in that case.
                    if ((DateTime.Now - LastSaveTime) >= TimeSpan.FromSeconds(Settings.PlateFileExistsCheckInterval))
                    {
                        checkFileExists = true; //存在チェックする
                        missingFiles = new List<RemoteStorageCacheViewInfo>();
                    }

                    foreach (WorkspaceInfo workspace in Workspaces)
                    {
                        int written = 0;
                        string dir_workspace = User.RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + @"\" +
                            Env.WORKSPACE_ROOT_FOLDERNAME + @"\" + workspace.FolderName;
                        // Appending "\" to both sides matches the workspace folder itself and
                        // anything below it, but not a sibling that shares the prefix. For
                        // example, workspace "Proj" matches "...\Proj" and "...\Proj\Docs" but not
                        // "...\Project".
                        var rt = this.Where(i => (i.DirPath + @"\").StartsWith(dir_workspace + @"\", StringComparison.CurrentCultureIgnoreCase));
                        if (rt != null)
                        {
                            string record = "";
                            // The file is overwritten on each save and is created even when no
                            // entry falls in this workspace, leaving it empty.
                            using (StreamWriter sw_ws = new StreamWriter(dir + @"\view_" + workspace.Id + ".txt"))
                            {
                                // Sorting newest first means that when PlateItemMaxDisplay caps
                                // the output, the most recent entries are the ones written.
                                var rt_sort = rt.OrderByDescending(i => i.RecordDate);
                                foreach (RemoteStorageCacheViewInfo i in rt_sort)
                                {
                                    // With PlateItemMaxDisplay at 0 or below, nothing is written.
                                    // Entries past the cap are not existence-checked.
                                    if (Settings.PlateItemMaxDisplay > 0 && written < Settings.PlateItemMaxDisplay)
                                    {
                                        //存在チェック
                                        if (checkFileExists == true && File.Exists(i.FilePath) == false)
                                        {
                                            i.Saved = true;
                                            missingFiles.Add(i);
                                            // Skipping the line also skips written++, so missing files
                                            // do not use up the display quota.
                                            continue;
                                        }

                                        // Builds the eight pipe-separated fields that GetView
                                        // expects: record time with milliseconds, Id, full path,
                                        // relative directory, file name, last write time, size,
                                        // and status as an integer. An unset record time becomes
                                        // an empty first field.
                                        record = (i.RecordDate != default(DateTime) ? i.RecordDate.ToString("yyyy/MM/dd HH:mm:ss.fff") : "");
                                        record += "|" + i.Id;
                                        record += "|" + i.FilePath;
                                        // Writes the directory relative to the workspace folder.
                                        // For example, "C:\U\WS\Proj\Docs" with workspace path
                                        // "C:\U\WS\Proj" becomes "\Docs" and then "Docs", and the
                                        // workspace folder itself becomes "".
                                        record += "|" + i.DirPath.Replace(dir_workspace, "").TrimStart('\\');
                                        record += "|" + i.FileName;
                                        record += "|" + i.LastWriteDate.ToString("yyyy/MM/dd HH:mm:ss");
                                        record += "|" + i.FileSize.ToString();
                                        record += "|" + ((int)i.Status).ToString();
                                        sw_ws.WriteLine(record);
                                        written++;
                                    }
                                    // Every entry under this workspace is marked Saved, including
                                    // those past the cap, so they are not written again to the
                                    // catch-all file below.
                                    i.Saved = true;
                                }
                            }
                        }
                        if (written > 0) //表示データがあれば
                        {
                            // LastSaveTime advances only when at least one record was written, so
                            // the existence-check interval is measured from the last save that
                            // wrote visible data.
                            LastSaveTime = System.DateTime.Now;
                        }
                    }

                    //// 先祖データ処理
                    string root_path = User.RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash;
                    // Entries still unmarked lie under no workspace. They go to view_00000000.txt
                    // with directories relative to the user folder root, using the same cap and
                    // existence check. The file is rewritten even when it has no such entries.
                    var ancestor_rt = this.Where(i => i.Saved == false);
                    if (ancestor_rt != null)
                    {
                        using (StreamWriter sw_ws = new StreamWriter(dir + @"\view_00000000.txt"))
                        {
                            int written = 0;
                            var rt_sort = ancestor_rt.OrderByDescending(i => i.RecordDate);
                            foreach (RemoteStorageCacheViewInfo i in rt_sort)
                            {
                                if (Settings.PlateItemMaxDisplay > 0 && written < Settings.PlateItemMaxDisplay)
                                {
                                    //存在チェック
                                    if (checkFileExists == true && File.Exists(i.FilePath) == false)
                                    {
                                        i.Saved = true;
                                        missingFiles.Add(i);
                                        continue;
                                    }

                                    string record;
                                    record = (i.RecordDate != default(DateTime) ? i.RecordDate.ToString("yyyy/MM/dd HH:mm:ss.fff") : "");
                                    record += "|" + i.Id;
                                    record += "|" + i.FilePath;
                                    record += "|" + i.DirPath.Replace(root_path, "").TrimStart('\\');
                                    record += "|" + i.FileName;
                                    record += "|" + i.LastWriteDate.ToString("yyyy/MM/dd HH:mm:ss");
                                    record += "|" + i.FileSize.ToString(); 
                                    record += "|" + ((int)i.Status).ToString();
                                    sw_ws.WriteLine(record);
                                    written++;
                                }
                                i.Saved = true;
                            }
                            if (written > 0) //表示データがあれば
                            {
                                LastSaveTime = System.DateTime.Now;
                            }
                        }
                    }
                    // 表示しないファイルがあったら削除
                    try
                    {
                        // Missing entries are removed only after both loops, because removing from
                        // this list while a Where query over it is being enumerated would throw.
                        // The inner try keeps a failure here from turning the result into 3.
                        if (checkFileExists == true)
                        {
                            if(missingFiles != null)
                            {
                                if (missingFiles.Count > 0)
                                {
                                    foreach (RemoteStorageCacheViewInfo r in missingFiles)
                                    {
                                        this.Remove(r);
                                    }
                                }
                            }
                        }
                    }
                    catch(Exception ex2)
                    {
                        Log.WriteException(ex2.HResult, ex2, "Save");
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "Save");
                    rs = 3;
                }
                //保存済みマークを元に戻す
                foreach (RemoteStorageCacheViewInfo r in this)
                {
                    r.Saved = false;
                }
            }
            CanSave = true;
            Log.Write(LogLevels.Debug, LogTypes.Exit, rs, null, "Save");
            return rs;
        }

        /// <summary>
        /// 現在のキャッシュ情報ファイルを削除します。
        /// </summary>
        public static int DeleteView()
        {
            int rs = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "DeleteView");
            try
            {
                // Deletes every top-level view_*.txt in the current user data directory, including
                // the catch-all file. It does not touch the in-memory list. If one delete throws,
                // the files after it are left in place and 1 is returned.
                string[] files = Directory.GetFiles(Env.CurrentUserDataDir.ExpandPathWithoutBackslash, @"view_*.txt", SearchOption.TopDirectoryOnly);
                if (files != null)
                {
                    // userdataフォルダのview_*.txtを削除
                    foreach (string fn in files)
                    {
                        File.Delete(fn);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "DeleteView");
                rs = 1;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rs, null, "DeleteView");
            return rs;
        }

        /// <summary>
        /// キャッシュ情報を取得します。
        /// </summary>
        public static List<RemoteStorageCacheViewInfo> GetView(string workspaceId)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetView");
            List<RemoteStorageCacheViewInfo> list = null;

            try
            {
                // Pass the workspace Id that Save used, or "00000000" for the catch-all file. The
                // result is null when the file is missing, holds no valid line, or raises any
                // exception, so callers never get an empty list.
                string view_file = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + @"\view_" + workspaceId + @".txt";
                if (File.Exists(view_file) == true)
                {
                    using (StreamReader sr = new StreamReader(view_file))
                    {
                        if (sr != null)
                        {
                            for ( ; ;)
                            {
                                string line = sr.ReadLine();
                                if (line == null)
                                    break;
                                line = line.Trim();
                                if (line.Length > 0)
                                {
                                    // 古いフォーマットファイルを読み込むとE_OUTOFBOUND(0x80070008)エラーが発生するため、項目数が一致しない行は読み飛ばす
                                    // 「時刻」「ファイルID」「ファイルパス」「パス名」「ファイル名」「最終更新日時」「ファイルサイズ」「ファイルステータス」
                                    string[] fields = line.Split('|');
                                    // Lines that do not have exactly eight fields are skipped. A
                                    // path containing "|" therefore yields more fields and drops
                                    // that line.
                                    if (fields.Length == 8)
                                    {
                                        // Each field falls back to a default when it is empty or
                                        // fails to parse: record time to DateTime default, size to
                                        // 0, status to Unpinned. One bad field never rejects the
                                        // whole line.
                                        DateTime recordDate = default(DateTime);
                                        if (fields[0].Length > 0)
                                        {
                                            try
                                            {
                                                recordDate = DateTime.Parse(fields[0]);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        string id = null;
                                        if (fields[1].Length > 0)
                                            id = fields[1];
                                        string filepath = null;
                                        if (fields[2].Length > 0)
                                            filepath = fields[2];
                                        string dirpath = null;
                                        if (fields[3].Length > 0)
                                            dirpath = fields[3];
                                        string filename = null;
                                        if (fields[4].Length > 0)
                                            filename = fields[4];
                                        DateTime updatefile = default(System.DateTime);
                                        if (fields[5].Length > 0)
                                        {
                                            try
                                            {
                                                updatefile = DateTime.Parse(fields[5]);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        long filesize = 0;
                                        if (fields[6].Length > 0)
                                        {
                                            try
                                            {
                                                filesize = Convert.ToInt64(fields[6]);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        
                                        RemoteStorageFileCacheViewStatus filestatus =
                                            RemoteStorageFileCacheViewStatus.Unpinned;
                                        if (fields[7].Length > 0)
                                        {
                                            try
                                            {
                                                // Casting an int to the enum does not check it
                                                // against the defined values, so an out-of-range
                                                // number becomes an undefined status; only a
                                                // non-numeric field falls back to Unpinned.
                                                filestatus =
                                                    (RemoteStorageFileCacheViewStatus) Convert.ToInt32(fields[7]);
                                            }
                                            catch
                                            {

                                            }
                                        }


                                        RemoteStorageCacheViewInfo cacheInfo = new RemoteStorageCacheViewInfo(filepath);
                                        cacheInfo.Id = id;
                                        // The relative directory written by Save goes to
                                        // OffsetDirPath, not to a full DirPath.
                                        cacheInfo.OffsetDirPath = dirpath;
                                        cacheInfo.Status = filestatus;
                                        cacheInfo.RecordDate = recordDate;
                                        if (list == null)
                                            list = new List<RemoteStorageCacheViewInfo>();
                                        list.Add(cacheInfo);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "GetView");
                list = null;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "GetView");
            return list;
        }
        #endregion
        /// <summary>
        /// パスチェック
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="dirCheck"></param>
        /// <returns></returns>
        internal static bool WhereFilePathStartWithDir(string dir, string dirCheck)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "WhereFilePathStartWithDir");
            bool rt = false;
            try
            {
                // Both paths are upper-cased and given a trailing backslash, so matching ignores
                // case and stops at folder boundaries. For example, "C:\w\sub" with "C:\W" gives
                // "C:\W\SUB\".StartsWith("C:\W\") = true, while "C:\WORK\" does not start with
                // "C:\W\".
                string upperDir = dir.ToUpper();
                string upperDirCheck = dirCheck.ToUpper();
                if (!upperDir.EndsWith(@"\") == true)
                    upperDir += @"\";
                if (!upperDirCheck.EndsWith(@"\") == true)
                    upperDirCheck += @"\";
                rt = upperDir.StartsWith(upperDirCheck);

            }
            catch (Exception ex)
            {
                // A null argument throws at ToUpper; it is logged here and the method returns
                // false, so an entry with a null DirPath never matches.
                Log.WriteException(ex.HResult, ex, "WhereFilePathStartWithDir");
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "WhereFilePathStartWithDir");
            return rt;
        }
    }
}
