using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// UninstallMain.CloseEventHandler: the window fades out and closes.
    /// </summary>
    public class AppCloseEventHandlerArg : EventArgs
    {
        public int Dummy;
    }

    /// <summary>
    /// UninstallMain.NextPageHandler: one page forward.
    /// </summary>
    public class PageEventHandlerArg : EventArgs
    {
        public int Dummy;
    }
}
