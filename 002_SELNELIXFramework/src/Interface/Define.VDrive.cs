using System.ServiceModel;
using SELNELIXFramework.InterProcess;



namespace SELNELIXFramework.Interface
{
    /// <summary>
    /// 仮想ドライブ制御サービスインターフェイス
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IVDriveCtrlCallback))]
    public interface IVDriveCtrl
    {
        /// <summary>
        /// 仮想ドライブのフォーマット状態を取得する
        /// </summary>
        /// <returns>フォーマット状態</returns>
        [OperationContract]
        FormatResult GetFormatState();

        /// <summary>
        /// マウント設定を取得する
        /// </summary>
        /// <returns>マウント設定</returns>
        [OperationContract]
        MountSettingData GetMountSettings();

        /// <summary>
        /// フォーマットコールバック関数を登録する
        /// </summary>
        /// <param name="callbackHandler">コールバック</param>
        [OperationContract]
        void SetFormatCompletedCallback(FormatCompletedEvent callbackHandler);

        /// <summary>
        /// マウント設定を更新する
        /// </summary>
        /// <remarks>ディスクフォーマットは実行しない</remarks>
        [OperationContract(IsOneWay = true)]
        void UpdateDefaultMountSettings(MountSettingData data);

        /// <summary>
        /// マウント設定を削除する
        /// </summary>
        /// <remarks>ディスクフォーマットは実行しない</remarks>
        [OperationContract(IsOneWay = true)]
        void DeleteDefaultMountSettings();
    }

    /// <summary>
    /// 仮想ドライブ制御サービスコールバックインターフェイス
    /// </summary>
    public interface IVDriveCtrlCallback
    {
        /// <summary>
        /// 仮想ドライブのフォーマット状態を通知する
        /// </summary>
        /// <param name="state">フォーマット状態を格納する</param>
        [OperationContract(IsOneWay = true)]
        void OnNotifyFormatState(FormatResult state);
    }
}
