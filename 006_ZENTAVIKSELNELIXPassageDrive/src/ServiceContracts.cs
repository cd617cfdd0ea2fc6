using System.ServiceModel;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// アクティベート操作(psgdsvc が net.pipe://localhost/psgdsvc/ActivateCtrl で公開し、psgdactivate が呼ぶ)
    /// </summary>
    [ServiceContract]
    public interface IActivateCtrl
    {
        [OperationContract]
        int Activation(string activateInfo, string language);

        [OperationContract]
        int Deactivation();
    }

    /// <summary>
    /// 更新操作(psgdsvc が net.pipe://localhost/psgdsvc/UpdateCtrl で公開し、psgdplate が呼ぶ)
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IUpdateCtrCallback))]
    public interface IUpdateCtrl
    {
        [OperationContract]
        void ExecuteModuleUpdateProcessing();

        [OperationContract]
        void ExecuteSettingsUpdateProcessing(string settingsFilePath);

        [OperationContract]
        (PsgdErr psgdErr, PsgdSettingUpdateStatus settingUpdateStatus) ExecuteSettingsUpdateProcessingSync(string settingsFilePath);

        /// <summary>
        /// 呼び出し元を更新状態の通知先として登録する
        /// </summary>
        [OperationContract]
        void CreateCallback();

        [OperationContract]
        void LicenseSatusChange(int licenseStatus);
    }

    /// <summary>
    /// 更新状態の通知(psgdsvc から psgdplate へ)
    /// </summary>
    public interface IUpdateCtrCallback
    {
        [OperationContract(IsOneWay = true)]
        void DisplayModuleUpdateStatus(PsgdSoftwareUpdateStatus softwareUpdateStatus, PsgdErr psgdErr);

        [OperationContract(IsOneWay = true)]
        void DisplaySettingUpdateStatus(PsgdSettingUpdateStatus settingUpdateStatus, PsgdErr psgdErr);
    }
}
