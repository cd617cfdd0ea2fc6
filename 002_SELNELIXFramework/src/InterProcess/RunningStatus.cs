using System.ServiceModel;

// This file is to deploy on all project.
namespace SELNELIXFramework.InterProcess
{
    // システムのステータス
    public enum RunningStatus
    {
        /// <summary>
        /// Values are explicit, so reordering the members keeps Running at 3.
        /// </summary>
        Stopped         = 0x00,
        Startup         = 0x01,
        StopPendig      = 0x02,
        Running         = 0x03,
    };
}
