/*
 * Collects directory listings for troubleshooting. Initialize queues five fixed jobs, and Export
 * runs each through "cmd.exe /c dir", appending standard output and standard error to a text file
 * under ExportTempPath. Initialize has to run before Export, since Export only walks ExportDirs.
 * Each Initialize call adds all five jobs again, so calling it twice lists every folder twice into
 * the same files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// dirの一覧を取得する
    /// </summary>
    /// <remarks>
    /// [Class:SupportDirInfo]
    /// </remarks>
    public class SupportDirInfo : SupportComponentBase
    {
        /// <summary>調査したいパスと、出力したい先の情報を格納する</summary>
        public List<SupportCommandInfo> ExportDirs { get; private set; } = new List<SupportCommandInfo>();
        #region 初期化
        /// <summary>
        /// [Method:Initialize]
        /// </summary>
        /// <returns></returns>
        public override PsgdErr Initialize()
        {
            int ret = 0;
            // The %ProgramData% and %systemdrive% references are expanded by cmd when it parses
            // the command line. "/A /S" lists all entries recursively, while "/B" gives bare names
            // of the top level only.
            ExportDirs.Add(new SupportCommandInfo(@"%ProgramData%\ZENTAVIK\Flex Work Place\PassageDrive", @"DIR結果\ProgramData_PassageDrive_DIR.txt", "/A /S"));
            ExportDirs.Add(new SupportCommandInfo(@"%ProgramData%\ZENTAVIK\Flex Work Place\SELNELIXFramework", @"DIR結果\ProgramData_SELNELIXFramework_DIR.txt", "/A /S"));
            ExportDirs.Add(new SupportCommandInfo(@"C:\Program Files\ZENTAVIK\Flex Work Place\PassageDrive\", @"DIR結果\C_ProgramFiles_PassageDrive_DIR.txt", "/A /S"));
            ExportDirs.Add(new SupportCommandInfo(@"C:\Program Files\", @"DIR結果\C_ProgramFiles_DIR.txt", "/B"));
            ExportDirs.Add(new SupportCommandInfo(@"%systemdrive%\Users", @"DIR結果\Users.txt", "/B"));
            return (PsgdErr)ret;
        }
        #endregion
        /// <summary>
        /// [Method:Export]
        /// </summary>
        /// <returns></returns>
        public override PsgdErr Export()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
            PsgdErr ret = PsgdErr.Success_Start;
            // A missing export folder is not created here; Export then returns ExportPathCreate
            // without running any job.
            if (!ExportTempPath.Exists)
            {
                ret = PsgdErr.ExportPathCreate;
            }
            else
            {
                // The result of each job is only logged inside ExportDirInfo, so Export returns
                // Success_Start even when some listings failed.
                foreach (var info in ExportDirs)
                {
                    ExportDirInfo(info);
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret);
            return ret;
        }
        /// <summary>
        /// [Method:ExportDirInfo]
        /// </summary>
        /// <returns></returns>
        private PsgdErr ExportDirInfo(SupportCommandInfo info)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
            PsgdErr ret = PsgdErr.Success_Start;
            // The whole argument string is parsed by cmd, so a quote in Source could end the
            // quoted path, and a quote or a cmd operator character in Option could start another
            // command. Such jobs are refused before any process starts.
            if ((info.Source != null && info.Source.IndexOf('"') >= 0)
                || (info.Option != null && info.Option.IndexOfAny(new[] { '&', '|', '<', '>', '^', '"' }) >= 0))
            {
                ret = PsgdErr.SupportExecuteFailed;
                Log.Write(LogLevels.Debug, LogTypes.Exit, ret);
                return ret;
            }
            string filePath = "cmd.exe";
            // For example, Source "%systemdrive%\Users" with Option "/B" gives: /c dir
            // "%systemdrive%\Users" /B.
            string arguments = "/c dir \"" + info.Source + "\"";
            if (!string.IsNullOrWhiteSpace(info.Option))
            {
                arguments += " " + info.Option;
            }
            // UseShellExecute has to be false for output and error to be redirected; Hidden keeps
            // the console window out of sight.
            ProcessStartInfo startInfo = new ProcessStartInfo(filePath, arguments)
            {
                CreateNoWindow = false,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            try
            {
                Process p = Process.Start(startInfo);
                if (p is null)
                {
                    ret = PsgdErr.SupportExecuteFailed;
                }
                else
                {
                    //プロセスから出力された標準出力からの文字列を標準出力ストリームから読み込む
                    StreamReader output = p.StandardOutput;
                    //プロセスから出力された標準エラー出力からの文字列を標準エラー出力ストリームから読み込む
                    StreamReader errorOutput = p.StandardError;

                    //文字列を読み込む
                    string outData = output.ReadToEnd();
                    // Both streams are read to the end before waiting, so WaitForExit returns once
                    // cmd has finished writing. The exit code is only logged.
                    string errOutData = errorOutput.ReadToEnd();

                    //実行終了まで待つ
                    p.WaitForExit();

                    //プロセスの終了コードを取得
                    int ec = p.ExitCode;
                    p.Close();

                    // For example, an ExportTempPath of "D:\tmp" and "DIR結果\Users.txt" give
                    // "D:\tmp\DIR結果\Users.txt".
                    var file = Path.Combine((string)ExportTempPath, info.ExportPath);
                    Log.Write(LogLevels.Normal, LogTypes.Information, ec, "Export " + info.Source + " to " + file);
                    // On first use, the DIR結果 folder and an empty file are created. An existing
                    // file is kept and appended to, so repeated exports accumulate in it.
                    if (!File.Exists(file))
                    {
                        XDir dir = new XDir(Path.GetDirectoryName(file));
                        if (!dir.Exists)
                        {
                            dir.Create();
                        }
                        File.Create(file).Close();
                    }
                    // Standard output is written first, then standard error. When both are empty,
                    // the file is left empty but still exists.
                    if (!string.IsNullOrEmpty(outData))
                    {
                        File.AppendAllText(file, outData);
                    }
                    if (!string.IsNullOrEmpty(errOutData))
                    {
                        File.AppendAllText(file, errOutData);
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteException(err.HResult, err);
                // Any exception while starting cmd or writing the file ends this job with
                // Start_SupportError; the remaining jobs still run.
                ret = PsgdErr.Start_SupportError;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, ret);
            return ret;
        }
    }
}
