/*
 * Base contract for the service interfaces: TransactionBegin returns a transaction ID, which
 * Commit or Abort then take.
 */
using System.ServiceModel;

namespace SELNELIXFramework.Interface
{
    [ServiceContract]            // Not used for Callback.
    public interface ISettingTransaction
    {
        // トランザクション開始
        [OperationContract]
        int TransactionBegin(uint appId);

        // トランザクションコミット
        [OperationContract]                 
        void TransactionCommit(int transId);

        // トランザクションアボート
        [OperationContract]
        void TransactionAbort(int transId);
    }
}
