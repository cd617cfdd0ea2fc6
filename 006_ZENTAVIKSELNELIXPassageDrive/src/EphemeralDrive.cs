namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// 一時ドライブ(RAMディスク/仮想ディスク)の情報。psgdsvc がアクティベート時に設定する。
    /// </summary>
    public static partial class EphemeralDrive
    {
        /// <summary>
        /// ドライブレター(例 "R:")
        /// </summary>
        public static string DriveLetter { get; set; }
    }
}
