/*
 * WCF contract through which a client asks the service for its current RunningStatus.
 */
using System.ServiceModel;

namespace SELNELIXFramework.InterProcess
{
    [ServiceContract]             // Not used for Callback.
    public interface IFWPFSvcCtrl
    {
        [OperationContract]
        RunningStatus GetRunningStatus();
    }
}
