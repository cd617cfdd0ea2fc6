// Stand-in for the native mount module behind EphemeralDriveMount (003): the mixed-mode part that
// creates, formats, mounts and unmounts the RAM disk / virtual disk of the ephemeral drive and keeps
// its default mount setting. The device cannot be had here, so this class keeps everything in memory
// for the life of the process: the stored (default) mount setting, the setting loaded for mounting,
// whether the volume is prepared and mounted, and the format state. Mounting starts a format that
// finishes on a pool thread. ajn/ajf/ajh/aji/ajp are the names the managed face calls; the others
// serve the settings and format-state members of EphemeralDriveMount.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal static unsafe class Module1
{
    /// <summary>
    /// Smallest disk (MB) the module formats; a smaller one mounts unformatted.
    /// </summary>
    private const uint REQUIRED_DISKSIZE = 16;

    /// <summary>
    /// Time the stand-in takes to format a freshly mounted volume.
    /// </summary>
    private const int FORMAT_MILLISECONDS = 200;

    private static readonly object sync = new object();
    private static IntPtr instance = IntPtr.Zero;

    private sealed class MountSetting
    {
        public uint DiskType = MountCtrlConst.DISKTYPE_RAM;
        public uint DiskSize = MountCtrlConst.DISKSIZE_1GBYTE;
        public string DriveLetter = MountCtrlConst.DRIVELETTER_DEFAULT;
        public string DiskFilePath = MountCtrlConst.DISKFILEPATH_DEFAULT;
        public uint UnmountType = MountCtrlConst.UNMOUNTTYPE_NONSYNC;
        public uint VolatileType = MountCtrlConst.VOLATILE;
        public uint MountStartType = 0;

        public MountSetting Copy()
        {
            return (MountSetting)MemberwiseClone();
        }
    }

    private static MountSetting storedSetting = null;
    private static MountSetting loadedSetting = new MountSetting();
    private static bool prepared = false;
    private static bool mounted = false;
    private static int formatGeneration = 0;
    private static FwpfFormatStatus formatStatus = FwpfFormatStatus.READY;

    /// <summary>
    /// Returns the module instance, created on first use.
    /// </summary>
    public static void* ajn()
    {
        lock (sync)
        {
            if (instance == IntPtr.Zero)
            {
                instance = Marshal.AllocHGlobal(IntPtr.Size);
            }
            return (void*)instance;
        }
    }

    private static bool IsInstance(void* p)
    {
        return p != null && (IntPtr)p == instance;
    }

    /// <summary>
    /// Mounts the volume with the loaded setting and starts its format.
    /// </summary>
    public static int ajf(void* p)
    {
        lock (sync)
        {
            if (!IsInstance(p) || !prepared || mounted || loadedSetting.DiskType == 0
                || string.IsNullOrEmpty(loadedSetting.DriveLetter))
            {
                return (int)FwpfCommonError.FAILED;
            }
            mounted = true;
            formatStatus = FwpfFormatStatus.FORMAT_RUNNING;
            int generation = ++formatGeneration;
            MountSetting setting = loadedSetting.Copy();
            Task.Run(() =>
            {
                Thread.Sleep(FORMAT_MILLISECONDS);
                lock (sync)
                {
                    if (generation == formatGeneration && mounted)
                    {
                        formatStatus = FormatResultOf(setting);
                    }
                }
            });
            return (int)FwpfCommonError.SUCCESS;
        }
    }

    private static FwpfFormatStatus FormatResultOf(MountSetting setting)
    {
        if (setting.DiskType != MountCtrlConst.DISKTYPE_RAM && setting.DiskType != 2)
        {
            return FwpfFormatStatus.SUCCESS_NOT_SUPPORTED_VDISK;
        }
        if (setting.DiskSize < REQUIRED_DISKSIZE)
        {
            return FwpfFormatStatus.SUCCESS_LESS_REQUIRED_SIZE;
        }
        if (setting.DiskType == 2 && string.IsNullOrEmpty(setting.DiskFilePath))
        {
            return FwpfFormatStatus.FORMAT_FAILED;
        }
        // A fresh volume had no file system and has just been formatted.
        return FwpfFormatStatus.SUCCESS_NONFORMATTED;
    }

    /// <summary>
    /// Unmounts the volume.
    /// </summary>
    public static int ajh(void* p)
    {
        lock (sync)
        {
            if (!IsInstance(p) || !mounted)
            {
                return (int)FwpfCommonError.FAILED;
            }
            mounted = false;
            ++formatGeneration;
            formatStatus = FwpfFormatStatus.READY;
            return (int)FwpfCommonError.SUCCESS;
        }
    }

    /// <summary>
    /// Prepares the volume for the loaded setting (nothing to prepare when no disk is used).
    /// </summary>
    public static int aji(void* p)
    {
        lock (sync)
        {
            if (!IsInstance(p))
            {
                return (int)FwpfCommonError.FAILED;
            }
            prepared = loadedSetting.DiskType != 0;
            if (!mounted)
            {
                formatStatus = FwpfFormatStatus.READY;
            }
            return (int)FwpfCommonError.SUCCESS;
        }
    }

    /// <summary>
    /// Deletes the stored default mount setting; without it, loading gives the defaults.
    /// </summary>
    public static int ajp(void* p, bool defaultSetting)
    {
        lock (sync)
        {
            if (!IsInstance(p) || (defaultSetting && storedSetting == null))
            {
                return (int)FwpfCommonError.FAILED;
            }
            if (defaultSetting)
            {
                storedSetting = null;
            }
            return (int)FwpfCommonError.SUCCESS;
        }
    }

    /// <summary>
    /// Loads the stored setting for mounting. With none stored, the defaults are loaded and FAILED
    /// is returned.
    /// </summary>
    public static int LoadMountSetting(void* p, out uint diskType, out uint diskSize, out string driveLetter,
        out string diskFilePath, out uint unmountType, out uint volatileType, out uint mountStartType)
    {
        lock (sync)
        {
            int result = (int)FwpfCommonError.FAILED;
            if (IsInstance(p))
            {
                loadedSetting = storedSetting?.Copy() ?? new MountSetting();
                if (storedSetting != null)
                {
                    result = (int)FwpfCommonError.SUCCESS;
                }
            }
            Read(loadedSetting, out diskType, out diskSize, out driveLetter, out diskFilePath,
                out unmountType, out volatileType, out mountStartType);
            return result;
        }
    }

    /// <summary>
    /// Reads the stored setting. With none stored, the defaults are given and FAILED is returned.
    /// </summary>
    public static int GetMountSetting(void* p, out uint diskType, out uint diskSize, out string driveLetter,
        out string diskFilePath, out uint unmountType, out uint volatileType, out uint mountStartType)
    {
        lock (sync)
        {
            Read(storedSetting ?? new MountSetting(), out diskType, out diskSize, out driveLetter,
                out diskFilePath, out unmountType, out volatileType, out mountStartType);
            return (IsInstance(p) && storedSetting != null) ? (int)FwpfCommonError.SUCCESS : (int)FwpfCommonError.FAILED;
        }
    }

    /// <summary>
    /// Stores the default mount setting; the mounted volume is not touched.
    /// </summary>
    public static int UpdateMountSetting(void* p, uint diskType, uint diskSize, string driveLetter,
        string diskFilePath, uint unmountType, uint volatileType, uint mountStartType)
    {
        lock (sync)
        {
            if (!IsInstance(p) || diskType > 2 || (diskType != 0
                && (string.IsNullOrEmpty(driveLetter) || !char.IsLetter(driveLetter[0]))))
            {
                return (int)FwpfCommonError.FAILED;
            }
            storedSetting = new MountSetting
            {
                DiskType = diskType,
                DiskSize = diskSize,
                DriveLetter = driveLetter,
                DiskFilePath = diskFilePath ?? "",
                UnmountType = unmountType,
                VolatileType = volatileType,
                MountStartType = mountStartType,
            };
            return (int)FwpfCommonError.SUCCESS;
        }
    }

    /// <summary>
    /// Reads the format state of the volume.
    /// </summary>
    public static int GetFormatStatus(void* p, out int status)
    {
        lock (sync)
        {
            status = (int)formatStatus;
            return IsInstance(p) ? (int)FwpfCommonError.SUCCESS : (int)FwpfCommonError.FAILED;
        }
    }

    private static void Read(MountSetting setting, out uint diskType, out uint diskSize, out string driveLetter,
        out string diskFilePath, out uint unmountType, out uint volatileType, out uint mountStartType)
    {
        diskType = setting.DiskType;
        diskSize = setting.DiskSize;
        driveLetter = setting.DriveLetter;
        diskFilePath = setting.DiskFilePath;
        unmountType = setting.UnmountType;
        volatileType = setting.VolatileType;
        mountStartType = setting.MountStartType;
    }
}
