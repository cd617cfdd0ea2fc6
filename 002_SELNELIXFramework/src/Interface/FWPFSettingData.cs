/*
 * Base data contract for path rules, holding path, priority and process ID, with an IsEqual test
 * that subclasses extend.
 */
using System;
using System.Runtime.Serialization;

namespace SELNELIXFramework.Interface
{
    [DataContract]
    public class FWPFSettingData
    {
        /// <summary>
        /// 対象パスの属性
        /// </summary>
        [DataMember]
        public string Path { get; set; }

        /// <summary>
        /// 優先度
        /// </summary>
        [DataMember]
        public uint Priority { get; set; }

        /// <summary>
        /// 対象プロセスのプロセスID
        /// </summary>
        [DataMember]
        public int ProcessId { get; set; }

        public virtual bool IsEqual(FWPFSettingData setting)
        {
            // Paths compare ignoring case and process IDs must match; Priority is ignored. This
            // Path and setting must not be null, while a null setting.Path simply compares
            // unequal.
            return Path.Equals(setting.Path, StringComparison.OrdinalIgnoreCase) && ProcessId == setting.ProcessId;
        }
    }
}
