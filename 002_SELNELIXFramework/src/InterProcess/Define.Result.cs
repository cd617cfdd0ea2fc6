using System.Runtime.Serialization;

namespace SELNELIXFramework.InterProcess
{
    /// <summary>
    /// フォーマット完了状態
    /// </summary>
    [DataContract]
    public enum FormatResult
    {
        /// <summary>
        /// Serialised by name. The numeric value, 0 to 6, is what GetFormatState logs as the
        /// status.
        /// </summary>
        [EnumMember]
        Unknown,        // 未完了
        [EnumMember]
        NoDisk,         // メディア情報の取得に失敗
        [EnumMember]
        Formating,      // フォーマット中
        [EnumMember]
        FormatSuccess,  // フォーマット成功
        [EnumMember]
        FormatFail,     // フォーマット失敗
        [EnumMember]
        TimeOut,        // フォーマットタイムアウト
        [EnumMember]
        RetryProcess,   // FormatOnActivationの実行中止。 他プロセスによるフォーマット実施
        [EnumMember]
        NORMAL = Unknown,
        [EnumMember]
        RUNNING = Formating,
        [EnumMember]
        NONFORMATTED = FormatSuccess,
        [EnumMember]
        FAILED = FormatFail,
        [EnumMember]
        TIMEOUT = TimeOut,
        // psgdinit's names: NotStarted is the state before any format could start (no media yet).
        [EnumMember]
        NotStarted = NoDisk,
        [EnumMember]
        Started = Formating,
        [EnumMember]
        Success = FormatSuccess,
        [EnumMember]
        Failed = FormatFail,
        [EnumMember]
        Timeout = TimeOut,
        [EnumMember]
        OTHER_SUCCESS = 7,
    }
}

namespace SELNELIXFramework.Interface
{
    /// <summary>
    /// 仮想ドライブのフォーマット完了コールバック
    /// </summary>
    /// <param name="state">フォーマット結果</param>
    public delegate void FormatCompletedEvent(SELNELIXFramework.InterProcess.FormatResult state);
}
