/*
 * Data contract carrying virtual-drive mount settings between the VDriveCtrl service and its
 * clients, with the drive's type, size, letter, file location, unmount and volatility codes, and
 * start type.
 */
using System.Runtime.Serialization;



namespace SELNELIXFramework.InterProcess
{
    /// <summary>
    /// マウント開始の種類
    /// </summary>
    [DataContract]
    public enum MountStartType
    {
        /// <summary>
        /// Members have the implicit values 0, 1 and 2. DataContract serialization sends enums by
        /// name, so renaming a member changes what crosses the pipe.
        /// </summary>
        [EnumMember]
        Boot,
        [EnumMember]
        Service,
        [EnumMember]
        CUSTOM,
    }

    /// <summary>
    /// Only members marked DataMember are serialized, so a new property needs the attribute to be
    /// sent.
    /// </summary>
    [DataContract]
    public class MountSettingData
    {
        /// <summary>
        /// ディスクの種類
        /// </summary>
        [DataMember]
        public int DiskType { get; set; }

        /// <summary>
        /// ディスクのサイズ
        /// </summary>
        [DataMember]
        public int DiskSize { get; set; }

        /// <summary>
        /// ドライブ名
        /// </summary>
        [DataMember]
        public string DriveLetter { get; set; }

        /// <summary>
        /// ディスクファイルの場所
        /// </summary>
        [DataMember]
        public string DiskFilePath { get; set; }

        /// <summary>
        /// アンマウント条件
        /// </summary>
        [DataMember]
        public int UnmountType { get; set; }

        /// <summary>
        /// 揮発性
        /// </summary>
        [DataMember]
        public int VolatileType { get; set; }

        [DataMember]
        public MountStartType MountStartType { get; set; }

        /// <summary>
        /// 文字列化
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // VolatileType and MountStartType are not included. A null DriveLetter or DiskFilePath
            // prints as empty text.
            return string.Format("DiskType:{0}, DiskSize:{1}, DriveLetter:{2}, DiskFilePath:{3}, UnmountType:{4}",
                DiskType, DiskSize, DriveLetter, DiskFilePath, UnmountType);
        }
    }
}
