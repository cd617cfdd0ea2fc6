namespace ZENTAVIK.SELNELIX.Library.Entity
{
    /// <summary>
    /// 処理結果コード(XDir.Create などの int 戻り値)
    /// </summary>
    public static partial class Result
    {
        public const int Success = 0;
    }
}
