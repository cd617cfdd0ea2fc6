/// <summary>
/// Format state of the ephemeral drive as the native mount module reports it.
/// </summary>
public enum FwpfFormatStatus
{
    READY = 0,
    SUCCESS_NONFORMATTED = 1,
    SUCCESS_NOT_SUPPORTED_FS = 2,
    SUCCESS_NOT_SUPPORTED_VDISK = 3,
    SUCCESS_LESS_REQUIRED_SIZE = 4,
    FORMAT_FAILED = 5,
    FORMAT_RUNNING = 6,
}
