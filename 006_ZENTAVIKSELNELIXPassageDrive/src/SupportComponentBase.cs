using ZENTAVIK.SELNELIX.PassageDrive;
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// [Class:SupportComponentBase]
    /// </summary>
    public abstract class SupportComponentBase
    {
        /// <summary>初期化処理</summary>
        /// <returns>エラーコード</returns>
        public abstract PsgdErr Initialize();
        /// <summary>取得処理</summary>
        /// <returns>エラーコード</returns>
        public abstract PsgdErr Export();

        /// <summary>Exportの取得後に書きだす先の場所</summary>
        public XDir ExportTempPath { get; set; }
    }
}
