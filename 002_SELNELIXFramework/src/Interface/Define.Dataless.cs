/*
 * WCF contract for the dataless service. It sets or clears the target user, and sets exclusion and
 * redirect lists, path access rules and excluded process IDs. It inherits transaction begin,
 * commit and abort from ISettingTransaction.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace SELNELIXFramework.Interface
{
    [ServiceContract]        // Not used for Callback.
    public interface IDatalessCtrl : ISettingTransaction
    {
        /// <summary>
        /// 対象ユーザを設定
        /// </summary>
        /// <param name="userSid">対象ユーザのSID</param>
        [OperationContract]
        void SetTargetUserSid(string userSid);

        /// <summary>
        /// 対象ユーザをクリア
        /// 設定されたユーザがログアウトした時に、このコマンドが発行される
        /// </summary>
        [OperationContract]
        void ClearTargetUserSid();

        /// <summary>
        /// Dataless除外リストの設定
        /// </summary>
        /// <param name="settings">除外リスト</param>
        [OperationContract]
        void SetExcludeRedirectPath(List<FWPFSettingData> settings);

        /// <summary>
        /// Datalessリダイレクトの設定
        /// </summary>
        /// <param name="settings">リダイレクト設定リスト</param>
        /// <param name="priority">優先度</param>
        [OperationContract]
        void SetUserProfileRedirect(List<RedirectSettingData> settings, uint priority);

        /// <summary>
        /// Unlike IAccessCtrl, these path rules take no process ID.
        /// </summary>
        [OperationContract]
        void SetReadOnlyPath(string path, uint priority);

        [OperationContract]
        void SetPermitPath(string path, uint priority);

        [OperationContract]
        void DeleteFileAccess(string path);
		
        /// <summary>
        /// Process exclusions are added and removed one ID at a time.
        /// </summary>
        [OperationContract]
        void SetExcludeRedirectPid(int procId);
        
        [OperationContract]
        void DeleteExcludeRedirectPid(int procId);
    }
}
