/*
 * Contract for adding and removing process names in the service's no-start list, alongside the
 * inherited transaction operations.
 */
using System.ServiceModel;

namespace SELNELIXFramework.Interface
{
    [ServiceContract]
    public interface IProcessCtrl : ISettingTransaction
    {
        [OperationContract]
        void SetNoStartProcess(string procname);

        [OperationContract]
        void DeleteNoStartProcess(string procname);
    }
}
