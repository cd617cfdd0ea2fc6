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
    /// The native result is cast unchecked, so unknown codes surface as undefined enum values.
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
    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
    {
        // Native resources are released only on explicit disposal, never when called with false.
        if (disposing)
        {
            this.ReleaseNativeResources();
        }
    }
    public void Dispose()
    {
        this.Dispose(true);
        // Dispose(true) has already released everything, so finalization is suppressed.
        System.GC.SuppressFinalize(this);
    }
}
