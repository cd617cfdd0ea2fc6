/// <summary>
/// Error codes of the native mount module, returned as int by its functions and cast here.
/// </summary>
public enum FwpfCommonError
{
    SUCCESS = 0,
    FAILED = 1,
    BITLOCKER = 2,
}
