/*
 * Wraps directory and file paths that may contain environment variables, keeping both the raw and
 * the expanded form. XDir normalizes directory paths to end with a backslash and also offers forms
 * without it, while XFile keeps its path as given and derives an XDir for its parent folder.
 * Existence and creation time are checked against the expanded path on each read. Converting
 * either type to string yields the expanded path, while ToString gives the raw one.
 * MigrateUserShellFolder pairs two XDir values as source and target.
 */
using System;
using System.IO;
using System.Collections.Concurrent;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    [Serializable()]
    public class XDir
    {
        public string Path { get; private set; }
        public string PathWithoutBackslash { get; set; }
        public string ExpandPath { get; private set; }
        public string ExpandPathWithoutBackslash { get; set; }
        public bool Exists { get { return ExistsDir(); } }
        public DateTime CreationTime { get { return GetCreationTime(); } }

        /// <summary>
        /// A null path leaves every path property null. The trailing backslash is checked again
        /// after expansion because a variable can expand to a path that lacks one. TrimEnd removes
        /// every trailing backslash, so C:\ becomes C: in the forms without a backslash.
        /// </summary>
        public XDir(string dirPath)
        {
            try
            {
                if (dirPath != null)
                {
                    Path = dirPath;

                    // pathの最後は必ず \\ でおわる事
                    if (Path.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) == false)
                    {
                        Path = Path + @"\";
                    }

                    PathWithoutBackslash = Path.TrimEnd(new char[] { '\\' });

                    ExpandPath = Environment.ExpandEnvironmentVariables(Path);

                    if (ExpandPath.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) == false)
                    {
                        ExpandPath = ExpandPath + @"\";
                    }

                    ExpandPathWithoutBackslash = ExpandPath.TrimEnd(new char[] { '\\' });
                }
            }
            catch (Exception e)
            {
                // Failure clears only Path, which Exists and Create test before touching the disk.
                Log.WriteException(e.HResult, e, ".ctor");
                Path = null;
            }
        }

        private bool ExistsDir()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, ExpandPath);

            bool ret = false;

            try
            {
                if (Path != null)
                {
                    ret = Directory.Exists(ExpandPath);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "ExistsDir");
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, string.Format("{0}", ret));
            return ret;
        }

        /// <summary>
        /// ディレクトリー作成
        /// </summary>
        /// <returns></returns>
        public int Create()
        {
            // Returns 0 when the folder already exists or was created, and 1 when creation failed;
            // the exception goes to the log.
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, ExpandPath);

            try
            {
                if (Path != null && Exists == false)
                {
                    Directory.CreateDirectory(ExpandPath);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "Create");
                ret = 1;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, ret);
            return ret;
        }

        /// <summary>
        /// ディレクトリー作成(エラー詳細有り)
        /// </summary>
        /// <param name="errReason">エラー詳細（out)</param>
        /// <returns></returns>
        public int Create(ref string errReason)
        {
            // Same result codes as Create(), but the failure message is handed back in errReason
            // instead of being logged; errReason is left untouched on success.
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, ExpandPath);

            try
            {
                if (Path != null && Exists == false)
                {
                    Directory.CreateDirectory(ExpandPath);
                }
            }
            catch (Exception e)
            {
                ret = 1;
                errReason = e.Message;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, ret);
            return ret;
        }

        /// <summary>
        /// 作成日時の取得
        /// </summary>
        /// <returns></returns>
        private DateTime GetCreationTime()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);

            // MinValue is returned when the folder does not exist or the lookup fails.
            DateTime ret = DateTime.MinValue;

            try
            {
                if (Exists)
                {
                    ret = Directory.GetCreationTime(ExpandPathWithoutBackslash);
                }

            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "GetCreationTime");
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, ret.ToString());
            return ret;
        }

        /// <summary>
        /// Conversion yields the expanded path with its trailing backslash, whereas ToString
        /// returns the unexpanded Path.
        /// </summary>
        public static implicit operator string(XDir d)
        {
            return d.ExpandPath;
        }

        public override string ToString()
        {
            return Path;
        }
    }

    [Serializable()]
    public class XFile
    {
        public string Path { get; private set; }
        public string ExpandPath { get; private set; }
        public XDir DirPath { get; set; }

        public bool Exists { get { return ExistsFile(); } }

        /// <summary>
        /// Unlike XDir, the file path gets no trailing-backslash handling, and DirPath is built
        /// from the unexpanded path so it is expanded separately.
        /// </summary>
        public XFile(string filePath)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, filePath, "XFile");
            try
            {
                if (filePath != null)
                {

                    Path = filePath;
                    ExpandPath = Environment.ExpandEnvironmentVariables(Path);
                    DirPath = new XDir(System.IO.Path.GetDirectoryName(filePath));
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, ".ctor");
                Path = null;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "XFile");
        }

        private bool ExistsFile()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "Path:" + ExpandPath);

            bool ret = false;

            try
            {
                // File.Exists returns false rather than throwing for a null path, so a file built
                // from null reads as missing.
                ret = File.Exists(ExpandPath);
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "ExistsFile");
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, string.Format("{0}", ret));
            return ret;
        }

        public static implicit operator string(XFile f)
        {
            return f.ExpandPath;
        }

        public override string ToString()
        {
            return Path;
        }
    }

    [Serializable()]
    public class MigrateUserShellFolder
    {
        /// <summary>
        /// Source folder; ToString shows both folders in their unexpanded form.
        /// </summary>
        public XDir From { get; set; }
        public XDir To { get; set; }

        public override string ToString()
        {
            return string.Format("From:{0}, To:{1}", From, To);
        }
    }
}
