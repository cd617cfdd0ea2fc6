using System;
using System.Collections.Generic;
using System.IO;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// ユーザーデータの移行(シェルフォルダの From を To のワークスペースへコピーし、確定後に元を削除する)。
    /// PreScan → Execute → Commit、失敗時は Rollback。From のフォルダ自体は残す(サインイン時に
    /// シェルフォルダをローカルへ戻すため)。
    /// </summary>
    public class RemoteStorageFileMigrate
    {
        private readonly IUserInfo user;
        private readonly List<KeyValuePair<string, string>> copiedFiles = new List<KeyValuePair<string, string>>();
        private readonly List<string> createdDirs = new List<string>();
        private readonly List<string> sourceSubDirs = new List<string>();

        public long TotalDirs { get; private set; }
        public long TotalFiles { get; private set; }
        public long TotalSize { get; private set; }
        public long CopyDirs { get; private set; }
        public long CopyFiles { get; private set; }
        public long CopySize { get; private set; }
        public long DeleteFiles { get; private set; }
        public long DeleteSize { get; private set; }

        /// <summary>
        /// コピーしたフォルダ(移行元のパス)
        /// </summary>
        public List<XDir> CopyDirPaths { get; private set; } = new List<XDir>();

        public RemoteStorageFileMigrate(IUserInfo user)
        {
            this.user = user;
        }

        /// <summary>
        /// 移行元のフォルダ・ファイル数とサイズを数える(0:成功)
        /// </summary>
        public int PreScan()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "PreScan");
            int ret = 0;
            TotalDirs = 0;
            TotalFiles = 0;
            TotalSize = 0;
            try
            {
                foreach (KeyValuePair<UserShellFolder, MigrateUserShellFolder> kvpair in user.MigrateUserShellFolders)
                {
                    string from = kvpair.Value.From?.ExpandPathWithoutBackslash;
                    if (from == null || !Directory.Exists(from))
                    {
                        continue;
                    }
                    TotalDirs++;
                    foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                    {
                        TotalDirs++;
                    }
                    foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                    {
                        TotalFiles++;
                        TotalSize += new FileInfo(file).Length;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "PreScan");
                ret = 1;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, string.Format("Dirs:{0} Files:{1} Size:{2}", TotalDirs, TotalFiles, TotalSize), "PreScan");
            return ret;
        }

        /// <summary>
        /// From を To へコピーする(0:成功)。元は消さない。
        /// </summary>
        public int Execute()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Execute");
            int ret = 0;
            try
            {
                foreach (KeyValuePair<UserShellFolder, MigrateUserShellFolder> kvpair in user.MigrateUserShellFolders)
                {
                    string from = kvpair.Value.From?.ExpandPathWithoutBackslash;
                    if (from == null || !Directory.Exists(from))
                    {
                        continue;
                    }
                    if (kvpair.Value.To == null)
                    {
                        ret = 2;
                        Log.Write(LogLevels.Normal, LogTypes.Error, ret, "No destination for " + kvpair.Key, "Execute");
                        break;
                    }
                    string to = kvpair.Value.To.ExpandPathWithoutBackslash;
                    CopyDirectory(from, to);
                    CopyDirPaths.Add(new XDir(kvpair.Value.From.ExpandPath));
                    foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                    {
                        CopyDirectory(dir, to + dir.Substring(from.Length));
                        sourceSubDirs.Add(dir);
                        CopyDirPaths.Add(new XDir(dir));
                    }
                    foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                    {
                        string dest = to + file.Substring(from.Length);
                        File.Copy(file, dest, false);
                        copiedFiles.Add(new KeyValuePair<string, string>(file, dest));
                        CopyFiles++;
                        CopySize += new FileInfo(dest).Length;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "Execute");
                ret = 1;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, string.Format("Dirs:{0} Files:{1} Size:{2}", CopyDirs, CopyFiles, CopySize), "Execute");
            return ret;
        }

        /// <summary>
        /// コピー済みの元ファイルと空になった元のサブフォルダを削除する(0:成功)
        /// </summary>
        public int Commit()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Commit");
            int ret = 0;
            foreach (KeyValuePair<string, string> pair in copiedFiles)
            {
                try
                {
                    long size = new FileInfo(pair.Key).Length;
                    File.SetAttributes(pair.Key, FileAttributes.Normal);
                    File.Delete(pair.Key);
                    DeleteFiles++;
                    DeleteSize += size;
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "Commit");
                    ret = 1;
                }
            }
            // Deepest first, so each folder is empty when it is removed.
            for (int i = sourceSubDirs.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (Directory.GetFileSystemEntries(sourceSubDirs[i]).Length == 0)
                    {
                        Directory.Delete(sourceSubDirs[i]);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "Commit");
                    ret = 1;
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, string.Format("Files:{0} Size:{1}", DeleteFiles, DeleteSize), "Commit");
            return ret;
        }

        /// <summary>
        /// 元に戻す: 削除済みの元ファイルを書き戻し、コピー先に作ったファイル・フォルダを削除する(0:成功)
        /// </summary>
        public int Rollback()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Rollback");
            int ret = 0;
            foreach (string dir in sourceSubDirs)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "Rollback");
                    ret = 1;
                }
            }
            foreach (KeyValuePair<string, string> pair in copiedFiles)
            {
                try
                {
                    if (!File.Exists(pair.Key) && File.Exists(pair.Value))
                    {
                        File.Copy(pair.Value, pair.Key);
                    }
                    if (File.Exists(pair.Value))
                    {
                        File.SetAttributes(pair.Value, FileAttributes.Normal);
                        File.Delete(pair.Value);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "Rollback");
                    ret = 1;
                }
            }
            for (int i = createdDirs.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (Directory.Exists(createdDirs[i]) && Directory.GetFileSystemEntries(createdDirs[i]).Length == 0)
                    {
                        Directory.Delete(createdDirs[i]);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "Rollback");
                    ret = 1;
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret, null, "Rollback");
            return ret;
        }

        /// <summary>
        /// コピー先のフォルダを作る(作ったものは Rollback で消す)
        /// </summary>
        private void CopyDirectory(string source, string dest)
        {
            if (!Directory.Exists(dest))
            {
                Directory.CreateDirectory(dest);
                createdDirs.Add(dest);
            }
            CopyDirs++;
        }
    }
}
