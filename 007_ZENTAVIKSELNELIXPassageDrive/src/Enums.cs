namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Page numbers of the main window (SetInitResult stores them as OnetimeErrorPage: 0-4 or 100).
    /// </summary>
    public enum PsgdInitPageNo
    {
        Title = 0,
        InputWS = 1,
        CreateWS = 2,
        SelectWS = 3,
        ChangeWS = 4,
        ChangeOnetimeEnv = 100,
    }

    /// <summary>
    /// Workspace switch state handed to the logon scripts (environment variable SwitchStatus, by name).
    /// </summary>
    public enum SwitchStatus
    {
        UnSet = 0,
        Set = 1,
        Changed = 2,
        OneTime = 3,
        Fail = 4,
        End = 5,
    }

    /// <summary>
    /// HKCU DisableControl, written by psgdplate (0 = control disabled for the next sign-in).
    /// </summary>
    public enum ControlUserMode
    {
        DISABLE = 0,
        ENABLE = 1,
        Cancel = 2,
    }
}
