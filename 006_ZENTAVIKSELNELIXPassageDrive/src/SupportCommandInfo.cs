/*
 * Describes one directory listing job: Source is the path given to dir, ExportPath is the output
 * text file combined with the export folder, and Option holds extra dir switches, where null adds
 * none.
 */
using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// サポートツールで実行するコマンド情報
    /// [Type:SupportCommandInfo]
    /// </summary>
    public struct SupportCommandInfo
    {
        public string Source;
        public string ExportPath;
        public string Option;

        /// <summary>
        /// [Method:Constructor]
        /// </summary>
        /// <param name="source">調査したいパス</param>
        /// <param name="exportPath">出力先のテキストパス</param>
        /// <param name="option">コマンドに入力するオプション</param>
        public SupportCommandInfo(string source, string exportPath, string option = null)
        {
            Source = source;
            Option = option;
            ExportPath = exportPath;
        }
    }
}
