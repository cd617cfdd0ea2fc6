/*
 * Declares a WCF duplex contract for reading format state and managing default mount settings; the
 * callback contract lets the service push format results to the client over a required session.
 */
using SELNELIXFramework.InterProcess;
using System.ServiceModel;

namespace SELNELIXFramework.Interface
{
    [ServiceContract(CallbackContract = typeof(IVDriveCtrlCallback), SessionMode = SessionMode.Required)]
    public interface IVDriveCtrl
    {
        //--------------------
        // フォーマット関連
        //------------------
        [OperationContract]
        FormatResult GetFormatState();

        /// <summary>
        /// One-way, so the client gets no reply and service-side errors are not reported back.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SetFormatCompletedCallback(FormatCompletedEvent callbackHandler);

        //--------------------
        // マウント設定関連
        //------------------
        [OperationContract()]
        MountSettingData GetMountSettings();

        [OperationContract()]
        void UpdateDefaultMountSettings(MountSettingData data);

        [OperationContract()]
        void DeleteDefaultMountSettings();
    }



    [ServiceContract]
    public interface IVDriveCtrlCallback
    {
        /// <summary>
        /// One-way, so the service does not wait for the client to handle the result.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotifyFormatState(FormatResult result);
    }
}
