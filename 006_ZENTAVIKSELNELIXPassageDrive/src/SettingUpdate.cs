namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// 設定ファイル(settings.ini)更新
    /// </summary>
    public partial class SettingUpdate : ISettingUpdate
    {
    }
}
