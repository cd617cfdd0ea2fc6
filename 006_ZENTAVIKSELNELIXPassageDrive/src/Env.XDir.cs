/*
 * Pairs a drive value with its device path; DeviceId starts as an empty string and can be set
 * afterwards.
 */
using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    [Serializable()]
    public class DriveDevice
    {
        public DriveBits Drive { get; private set; }
        public string Device { get; private set; }
        public string DeviceId { get; set; }

        public DriveDevice(DriveBits drive, string devicePath)
        {
            Drive = drive;
            Device = devicePath;
            DeviceId = string.Empty;
        }
    }
}
