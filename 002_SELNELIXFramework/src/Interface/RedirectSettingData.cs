/*
 * Redirect rule: Path holds the source and RedirectPath the destination, with process ID and
 * priority from the base.
 */
using System;
using System.Runtime.Serialization;

namespace SELNELIXFramework.Interface
{
    [DataContract]
    public class RedirectSettingData : FWPFSettingData
    {
        /// <summary>
        /// リダイレクト先のパス
        /// 注：Pathに元のパスが格納される
        /// </summary>
        [DataMember]
        public string RedirectPath { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="srcPath">リダイレクト元のパス</param>
        /// <param name="redirectPath">リダイレクト先のパス</param>
        /// <param name="procId">対象プロセスのプロセスID</param>
        /// <param name="priority">優先度</param>
        public RedirectSettingData(string srcPath, string redirectPath, int procId, uint priority)
        {
            Path = srcPath;
            RedirectPath = redirectPath;
            ProcessId = procId;
            Priority = priority;
        }

        public override bool IsEqual(FWPFSettingData setting)
        {
            // Destinations compare ignoring case, then the base checks source path and process ID.
            // This RedirectPath must not be null; if setting is not a RedirectSettingData, the
            // target is null and the result is false.
            return this.RedirectPath.Equals((setting as RedirectSettingData)?.RedirectPath, StringComparison.OrdinalIgnoreCase) && base.IsEqual(setting);
        }
    }
}
