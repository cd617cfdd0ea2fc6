using System;

public class EphemeralDriveMount : IDisposable
{
    public EphemeralDriveMount()
    {
    }
    private void ReleaseNativeResources()
    {
    }
    /// <summary>
    /// Each native call takes the value from Module1.ajn() as its first argument, and its integer
    /// result is cast straight to FwpfCommonError with no checking or exceptions, so callers must
    /// inspect the returned code.
    /// </summary>
    public unsafe FwpfCommonError MountVolume()
    {
        return (FwpfCommonError)Module1.ajf(Module1.ajn());
    }
    public unsafe FwpfCommonError UnmountVolume()
    {
        return (FwpfCommonError)Module1.ajh(Module1.ajn());
    }
    public unsafe FwpfCommonError PrepareVolume()
    {
        return (FwpfCommonError)Module1.aji(Module1.ajn());
    }
    public unsafe FwpfCommonError DeleteDefaultMountSetting()
    {
        return (FwpfCommonError)Module1.ajp(Module1.ajn(), true);
    }
    public unsafe FwpfCommonError LoadSettings(out uint diskType, out uint diskSize, out string driveLetter, out string diskFilePath, out uint unmountType, out uint volatileType, out uint mountStartType)
    {
        return (FwpfCommonError)Module1.LoadMountSetting(Module1.ajn(), out diskType, out diskSize, out driveLetter, out diskFilePath, out unmountType, out volatileType, out mountStartType);
    }
    /// <summary>
    /// This public signature lists volatileType second, unlike LoadSettings, but the out arguments
    /// are forwarded to GetMountSetting in that call's own order, so callers should bind by name
    /// rather than by position.
    /// </summary>
    public unsafe FwpfCommonError GetSettings(out uint diskType, out uint volatileType, out uint diskSize, out string driveLetter, out string diskFilePath, out uint unmountType, out uint mountStartType)
    {
        return (FwpfCommonError)Module1.GetMountSetting(Module1.ajn(), out diskType, out diskSize, out driveLetter, out diskFilePath, out unmountType, out volatileType, out mountStartType);
    }
    public unsafe FwpfCommonError GetFormatState(out FwpfFormatStatus status)
    {
        int nativeStatus;
        // The native layer reports the status as an int, so it is read into a local first and then
        // converted.
        FwpfCommonError result = (FwpfCommonError)Module1.GetFormatStatus(Module1.ajn(), out nativeStatus);
        // A C# enum cast does not validate, so a value with no matching FwpfFormatStatus member
        // passes through unchanged.
        status = (FwpfFormatStatus)nativeStatus;
        return result;
    }
    public unsafe FwpfCommonError UpdateSetting(uint diskType, uint diskSize, string driveLetter, string diskFilePath, uint unmountType, uint volatileType, uint mountStartType)
    {
        return (FwpfCommonError)Module1.UpdateMountSetting(Module1.ajn(), diskType, diskSize, driveLetter, diskFilePath, unmountType, volatileType, mountStartType);
    }
    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
    {
        // Cleanup runs only on an explicit Dispose; a call with disposing false does nothing.
        if (disposing)
        {
            this.ReleaseNativeResources();
        }
    }
    public void Dispose()
    {
        this.Dispose(true);
        // Finalization is suppressed because cleanup has already run through Dispose(true).
        System.GC.SuppressFinalize(this);
    }
}
