/*
 * Contract for redirect and exclusion rules, each given singly or as a list.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace SELNELIXFramework.Interface
{
    [ServiceContract]             // Not used for Callback.
    public interface IRedirectCtrl : ISettingTransaction
    {
        [OperationContract]
        void AddRedirectPath(string srcPath, string redirectPath, int procId, uint priority);

        /// <summary>
        /// Overloads need distinct WCF operation names, so the list form is exposed as
        /// AddRedirectPaths; ExcludeRedirectPaths follows the same rule.
        /// </summary>
        [OperationContract(Name = "AddRedirectPaths")]
        void AddRedirectPath(List<RedirectSettingData> settings, int procId);

        [OperationContract]
        void ExcludeRedirectPath(string srcPath, int procId, uint priority);

        [OperationContract(Name = "ExcludeRedirectPaths")]
        void ExcludeRedirectPath(List<FWPFSettingData> settings, int procId);
    }
}
