/// <summary>
/// Default mount settings of the native mount module. DiskType 1 is a RAM disk and 2 a virtual
/// disk file; sizes are in MB; UnmountType 0 unmounts when the service stops.
/// </summary>
public static class MountCtrlConst
{
    public const uint DISKTYPE_RAM = 1;
    public const uint DISKSIZE_1GBYTE = 1024;
    public const uint VOLATILE = 1;
    public const uint UNMOUNTTYPE_NONSYNC = 0;
    public const string DRIVELETTER_DEFAULT = "Z";
    public const string DISKFILEPATH_DEFAULT = "";
}
