using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// InstallMain.CloseEventHandler: the window fades out and closes.
    /// </summary>
    public class AppCloseEventHandlerArg : EventArgs
    {
        public int Dummy;
    }

    /// <summary>
    /// InstallMain.NextPageHandler / PreviousPageHandler: Num pages forward (negative: back).
    /// </summary>
    public class PageEventHandlerArg : EventArgs
    {
        public int Num;
    }
}
