/*
 * Shared definitions for the access-control service. They cover the flag values, the error codes
 * carried by FWPFException, and IAccessCtrl, which adds per-process path rules to the transaction
 * operations.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SELNELIXFramework.Interface
{
    // アクセス操作データ定義
    public enum AccessControlFlag
    {
        /// <summary>
        /// Permit is 0, ReadOnly 1 and AccessDeny 2; each E-prefixed alias reuses one of these
        /// values.
        /// </summary>
        Permit,
        ReadOnly,
        AccessDeny,
        EControlDisable = Permit,
        EWarningAccessFlag = ReadOnly,
        EControlEnable = AccessDeny,
    }

    // エラーコード定義
    [DataContract]
    public enum SELNELIXErrorCode
    {
        /// <summary>
        /// Numbered 0 to 7 in order. FWPFException copies this number into HResult, so Success
        /// gives 0.
        /// </summary>
        Success,
        Fail,
        Abnormal,
        Confiriction,
        NotExist,
        AlreadyComplete,
        InvalidParam,
        WCF_NOT_INITIALIZED,
        EInvalidStateException = Abnormal,
        EInvalidParameterException = InvalidParam,
        ETransAlreadyExistException = Confiriction,
    }

    [ServiceContract]        // Not used for Callback.
    public interface IAccessCtrl : ISettingTransaction
    {
        // アクセスコントロール設定命令
        [OperationContract]
        void SetReadOnlyPath(string path, uint priority, int procId); 

        [OperationContract]
        void SetAccessDenyPath(string path, uint priority, int procId);

        [OperationContract]
        void SetPermitPath(string path, uint priority, int procId);

        /// <summary>
        /// The list is returned through an out parameter, which WCF carries back in the reply.
        /// </summary>
        [OperationContract]
        void GetAccessSetting(int procId, out List<AccessSettingData> settings);
    }
}
