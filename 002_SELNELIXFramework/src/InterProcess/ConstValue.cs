/*
 * Named-pipe addresses for the framework's WCF services. Each endpoint is the shared base URI plus
 * a service name; VDriveControlClient.Connect dials VDriveCtrlEndPoint.
 */
namespace SELNELIXFramework.InterProcess
{
    /// <summary>
    /// 定数定義
    /// </summary>
    public static class ConstValue
    {
        /// <summary>
        /// エンドポイントの定義(ユーザーアプリ from UI)
        /// </summary>
        public static readonly string BaseUri = @"net.pipe://localhost/SELNELIXFramework/";
        /// <summary>
        /// Static initialisers run in declaration order, so BaseUri must stay above these lines or
        /// they would concatenate a null base.
        /// </summary>
        public static readonly string SvcCtrlEndPoint = BaseUri + @"FWPFSvcCtrl";
        public static readonly string AccessCtrlEndPoint = BaseUri + @"AccessCtrl";
        public static readonly string ProcessCtrlEndPoint = BaseUri + @"ProcessCtrl";
        public static readonly string DatalessCtrlEndPoint = BaseUri + @"DatalessCtrl";
        public static readonly string VDriveCtrlEndPoint = BaseUri + @"VDriveCtrl";
    }
}
