/*
 * Builds the support package. ExportSupportInfo, exposed as a WCF operation through
 * ISupportUtility, prepares an empty temporary folder and lets each support component copy its
 * data into it. It then zips the folder into the requested file and removes the folder. The target
 * is the exportFileName argument or, if that is empty, the ExporFileName property. ExportTempPath
 * is created on first use from the system temp path and the date, and stays on the instance for
 * later calls.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    using ZENTAVIK.SELNELIX.PassageDrive;

    /// <summary>
    /// サポート情報インタフェース
    /// </summary>
    [System.ServiceModel.ServiceContract]
    public interface ISupportUtility
    {
        /// <summary>
        /// サポート情報出力
        /// </summary>
        /// <param name="exportFileName">出力ファイル名</param>
        /// <returns>処理結果</returns>
        [System.ServiceModel.OperationContract]
        PsgdErr ExportSupportInfo(string exportFileName);
    }

    /// <summary>
    /// サポート情報ユーティリティクラス
    /// </summary>
    public class SupportUtility : ISupportUtility
    {
        /// <summary>
        /// エクスポート用一時ディレクトリパス
        /// </summary>
        public XDir ExportTempPath { get; set; }

        //出力先ファイル名
        public string ExporFileName { get; set; }

        /// <summary>
        /// サポート情報の出力
        /// </summary>
        /// <param name="exportFileName">出力ファイル名（フルパスで）</param>
        /// <returns>処理結果</returns>
        public PsgdErr ExportSupportInfo(string exportFileName)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0);
            var err = PsgdErr.Success_Start;
            try
            {
                //出力ファイルパス
                if (string.IsNullOrEmpty(ExporFileName) && string.IsNullOrEmpty(exportFileName))
                {
                    // With both names empty, nothing is created and the call returns
                    // ExportInvalidFileName.
                    err = PsgdErr.ExportInvalidFileName;
                }
                else
                {
                    if (string.IsNullOrEmpty(exportFileName))
                    {
                        exportFileName = ExporFileName;
                    }

                    //エクスポート用のパスをセット
                    if (ExportTempPath == null || string.IsNullOrEmpty(ExportTempPath))
                    {
                        //存在しなければ作る
                        var exportDir = Path.GetTempPath() + "psgd_log_" + DateTime.Now.ToString("yyyyMMdd");
                        // Path.GetTempPath ends with a separator, so the folder is named
                        // "psgd_log_" followed by an eight-digit year-month-day value directly
                        // under the temp path.
                        ExportTempPath = new XDir(exportDir);
                    }

                    //エクスポートディレクトリ（一時）作成
                    if (ExportTempPath.Exists)
                    {
                        Log.Write(LogLevels.Normal, LogTypes.Information, 0, string.Format("[{0}] is Already", ExportTempPath));
                        // An existing folder is deleted along with its contents so that files from
                        // an earlier run are not packaged.
                        Directory.Delete(ExportTempPath, true);
                    }
                    ExportTempPath.Create();                //存在しなければ作る
                    if (!ExportTempPath.Exists)
                    {
                        err = PsgdErr.ExportPathCreate;
                    }
                    else
                    {
                        //出力対象の取得
                        var targetComponents = new SupportComponentBase[]
                        {
                            new SupportFiles(),
                            new SupportDirInfo(),
                        };

                        foreach(var item in targetComponents)
                        {
                            // Initialize runs first, and ExportTempPath is then handed to the
                            // component, because SupportFiles.Export checks that folder before
                            // copying.
                            item.Initialize();
                            item.ExportTempPath = ExportTempPath;
                            item.Export();
                        }

                        //ファイルに圧縮
                        try
                        {
                            //親ディレクトリがなければ作る
                            var parent = Path.GetDirectoryName(exportFileName);
                            // A bare file name has an empty directory part, and
                            // Directory.CreateDirectory("") throws, so such a call returns
                            // ExportFileArchiveFailed.
                            if (!Directory.Exists(parent))
                            {
                                Directory.CreateDirectory(parent);
                            }

                            //出力処理
                            if (File.Exists(exportFileName))
                            {
                                //上書きするので一度削除
                                File.Delete(exportFileName);
                            }
                            // ZipFile.CreateFromDirectory throws if the archive already exists,
                            // which is why it was deleted above. Passing true places every entry
                            // under the temp folder's own name.
                            ZipFile.CreateFromDirectory(ExportTempPath, exportFileName, System.IO.Compression.CompressionLevel.Optimal, true);
                            err = PsgdErr.Success_Start;
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex);
                            err = PsgdErr.ExportFileArchiveFailed;
                        }

                        //テンポラリディレクトリ削除
                        try
                        {
                            // The temp folder is removed whether or not archiving succeeded; a
                            // failure here is only logged.
                            Directory.Delete(ExportTempPath, true);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex);
                            //無視して進める
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                // Errors outside the archive step, such as failing to delete a stale temp folder,
                // return Start_Export.
                err = PsgdErr.Start_Export;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, err);
            return err;
        }

    }
}
