namespace ZENTAVIK.SELNELIX.PassageDrive.PsgdCmn
{
    public static class Psgd
    {
        /// <summary>
        /// Names of the user environment variables for the logon scripts (psgdsvc and the
        /// uninstaller delete the same names).
        /// </summary>
        public static class XmlTag
        {
            public const string ENV_NAME_SWITCHSTATUS = "SwitchStatus";
            public const string ENV_NAME_WSNAME = "WorkspaceName";
            public const string ENV_NAME_WSROOT = "WorkspaceFolderRoot";
        }
    }
}
