/*
 * Access rule record: FWPFSettingData's path, process ID and priority plus an AccessControlFlag,
 * sent over WCF and compared by IsEqual.
 */
using System.Runtime.Serialization;

namespace SELNELIXFramework.Interface
{
    /// <summary>
    /// The flag is serialized through the private field, which carries DataMember; the ControlFlag
    /// property only wraps it.
    /// </summary>
    [DataContract]
    public class AccessSettingData : FWPFSettingData
    {
        /// <summary>
        /// アクセス制御フラグ
        /// </summary>
        [DataMember]
        private AccessControlFlag controlFlag;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="path">対象パス</param>
        /// <param name="controlFlag">制御フラグ</param>
        /// <param name="procId">対象プロセスのプロセスID</param>
        /// <param name="priority">優先度</param>
        public AccessSettingData(string path, AccessControlFlag controlFlag, int procId, uint priority)
        {
            Path = path;
            ControlFlag = controlFlag;
            ProcessId = procId;
            Priority = priority;
        }

        /// <summary>
        /// 制御フラグ属性
        /// </summary>
        public AccessControlFlag ControlFlag
        {
            get
            {
                return controlFlag;
            }
            set
            {
                controlFlag = value;
            }
        }

        public override bool IsEqual(FWPFSettingData setting)
        {
            // Equal only when the other object is an AccessSettingData with the same flag and the
            // base test passes; priority is ignored. For null or another type, the lifted
            // comparison is false and the base test is skipped.
            return this.ControlFlag == (setting as AccessSettingData)?.ControlFlag && base.IsEqual(setting);
        }
    }
}
