/*
 * Collects diagnostic files into the export temp folder for a support package. Initialize fills
 * CopyDirs with source paths or single-level wildcard patterns, with environment variables still
 * unexpanded, each mapped to a relative destination. Export needs ExportTempPath set and existing;
 * it expands both sides of each pair and passes them to CopyDirectory. CopyDirectory walks the
 * matches recursively, skips files above FileCopyLimitSize and hands each file to CopyFile.
 * CopyFile copies the file unchanged or, for names in SafeFiles, writes an encrypted ".dat" copy
 * through SupportSafetyFile. Failures are logged and the walk carries on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// サポート情報用管理ファイルクラス
    /// </summary>
    public class SupportFiles : SupportComponentBase
    {
        /// <summary>
        /// 暗号化してコピーするファイル
        /// </summary>
        private static readonly string[] SafeFiles = new string[] { "settings.ini" };

        /// <summary>
        /// コピーするファイルサイズの上限（byte）
        /// </summary>
        public int FileCopyLimitSize { get; set; } = 1024 * 1024 * 512;

        /// <summary>
        /// コピー対象のディレクトリ・ファイル情報
        /// </summary>
        /// <remarks>key=対象ディレクトリ/ファイル value=出力先</remarks>
        public Dictionary<string, string> CopyDirs { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// 初期化
        /// </summary>
        /// <returns></returns>
        public override PsgdErr Initialize()
        {
            // Dictionary.Add throws on a key that is already present, so Initialize may run only
            // once per instance.
            var ret = PsgdErr.Success_Start;
            // The four log patterns under %systemroot%\temp share one destination, so their
            // matches land in the same folder.
            CopyDirs.Add("%systemroot%\\temp\\*passagedrive*.txt",                                                       Path.Combine("passagedrive", "ログ情報") + "\\");
            CopyDirs.Add("%systemroot%\\temp\\*passagedrive*.log",                                                       Path.Combine("passagedrive", "ログ情報") + "\\");
            CopyDirs.Add("%systemroot%\\temp\\*selnelix*.txt",                                                                Path.Combine("passagedrive", "ログ情報") + "\\");
            CopyDirs.Add("%systemroot%\\temp\\*selnelix*.log",                                                                Path.Combine("passagedrive", "ログ情報") + "\\");
            // A trailing backslash with no "*" makes CopyDirectory copy the whole folder tree.
            CopyDirs.Add("%ProgramFiles%\\ZENTAVIK\\Flex Work Place\\PassageDrive\\",                                         Path.Combine("passagedrive", "binファイル", "PassageDrive") + "\\");
            CopyDirs.Add("%ProgramFiles%\\ZENTAVIK\\Flex Work Place\\SELNELIXFramework\\",                                         Path.Combine("passagedrive", "binファイル", "SELNELIXFramework") + "\\");
            CopyDirs.Add("%ProgramData%\\ZENTAVIK\\Flex Work Place\\",                                                        Path.Combine("passagedrive", "ProgramData") + "\\");
            return ret;
        }

        /// <summary>
        /// 出力
        /// </summary>
        /// <returns>エラーコード</returns>
        /// <remarks>一時ディレクトリにコピー</remarks>
        public override PsgdErr Export()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);
            var errcode = PsgdErr.Success_Start;
            if (!ExportTempPath.Exists)
            {
                errcode = PsgdErr.ExportPathCreate;
            }
            else
            {
                foreach (var info in CopyDirs)
                {
                    // Source and destination are expanded separately. For example, the value
                    // "passagedrive\ログ情報\" becomes a path of that name under ExportTempPath.
                    var source = Environment.ExpandEnvironmentVariables(info.Key);
                    var dest = Environment.ExpandEnvironmentVariables(Path.Combine(ExportTempPath, info.Value));
                    //コピー（失敗しても進める）
                    if (!CopyDirectory(source, dest))
                    {
                        // A failed entry is only logged and the loop moves on, so errcode stays
                        // Success_Start whenever the temp folder exists.
                        Log.Write(LogLevels.Normal, LogTypes.Error, PsgdErr.FileCopy, "Some files could not be copied");
                    }
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, errcode, null);
            return errcode;
        }

        /// <summary>
        /// ファイルコピー
        /// </summary>
        /// <param name="source">コピー元ファイルパス</param>
        /// <param name="dest">コピー先ファイルパス</param>
        /// <returns>コピー結果 true:成功/false:失敗</returns>
        bool CopyFile(string source, string dest)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, $"{source}->{dest}");
            var bret = true;
            // The match is a substring test on the lower-cased full path.
            // "...\PassageDrive\Settings.ini" matches, and so does any path that contains
            // "settings.ini", such as "old_settings.ini".
            var sourceLowerCase = source.ToLower(); //比較用に小文字化しておく
            //暗号化必要なファイルリストに含まれている？
            if (SafeFiles.Any(target => sourceLowerCase.Contains(target)))
            {
                //暗号化
                Log.Write(LogLevels.Debug, LogTypes.Information, 0, "Safety: " + source);
                var safeFile = new SupportSafetyFile();
                // With a null password the default key is used, and Env.CorpId is stored as the
                // comment. ".dat" is appended to the destination name, so "settings.ini" becomes
                // "settings.ini.dat", and no plain copy is made.
                safeFile.Encrypt(source, dest + ".dat", SafetyFileType.Settings, null, Env.CorpId);
            }
            else
            {
                File.Copy(source, dest, true);
            }
            // bret is never changed, so the method returns true whenever it returns normally.
            // File.Copy errors reach CopyDirectory's per-file catch as exceptions.
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, bret);
            return bret;
        }

        /// <summary>
        /// ディレクトリ（再帰）コピー
        /// </summary>
        /// <remarks>*のワイルドカードのみ使用可</remarks>
        bool CopyDirectory(string source, string dest)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter);
            var bret = true;
            try
            {
                string[] files = null;
                string[] subDirs = null;
                if (source.IndexOf("*") >= 0)
                {
                    //ワイルドカードが入っているので特殊な処理
                    var parent = Path.GetDirectoryName(source);
                    // For "C:\Windows\temp\*selnelix*.log", parent is "C:\Windows\temp" and name
                    // "*selnelix*.log". The pattern is applied to both files and subfolders
                    // directly under parent.
                    var name = Path.GetFileName(source);
                    files = Directory.GetFiles(parent, name);
                    subDirs = Directory.GetDirectories(parent, name);
                }
                else
                {
                    // Without a wildcard, only the direct children are listed here; deeper levels
                    // come from the recursion below.
                    files = Directory.GetFiles(source);
                    subDirs = Directory.GetDirectories(source);
                }

                // Finding nothing is logged but is not a failure, and the destination folder is
                // not created.
                if (files.Length == 0 && subDirs.Length == 0)
                {
                    Log.Write(LogLevels.Normal, LogTypes.Information, 0, source + " is not found.");
                }
                else
                {
                    //出力先ディレクトリ作成
                    if (!Directory.Exists(dest))
                    {
                        Directory.CreateDirectory(dest);
                    }

                    //ファイルコピー
                    foreach (var item in files)
                    {
                        try
                        {
                            var fi = new FileInfo(item);
                            // The default limit is 512 MiB (536,870,912 bytes). A file of exactly
                            // that size is copied, while a larger one is skipped without counting
                            // as a failure.
                            if (fi.Length <= FileCopyLimitSize)
                            {
                                CopyFile(item, Path.Combine(dest, Path.GetFileName(item)));
                            }
                            else
                            {
                                Log.Write(LogLevels.Normal, LogTypes.Information, 0, string.Format("[{0}] is out of size = {1}", item, fi.Length));
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex);
                            Log.Write(LogLevels.Normal, LogTypes.Error, 0, "[" + item + "] could not be copied");
                            // One failed file marks the whole call as failed, but the remaining
                            // files are still attempted.
                            bret = false;
                        }
                    }

                    //サブディレクトリの再帰処理
                    foreach (var item in subDirs)
                    {
                        // GetDirectories returns rooted paths, so Path.Combine(source, item)
                        // yields item itself. The destination uses the folder's last name.
                        // Subfolders matched by a wildcard are copied whole, because the recursive
                        // call has no pattern.
                        if (!CopyDirectory(Path.Combine(source, item), Path.Combine(dest, Path.GetFileName(item))))
                        {
                            bret = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Listing errors end up here, for example a source or parent folder that does not
                // exist.
                Log.WriteException(ex.HResult, ex);
                //処理終了するため最後に失敗で抜ける
                bret = false;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, bret);
            return bret;
        }
    }
}
