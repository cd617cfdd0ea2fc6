namespace ZENTAVIK.SELNELIX.PassageDrive.Properties
{
    /// <summary>
    /// Strongly typed access to Resources_ja_JP.resx (keys as public static properties, read by
    /// ResourcesControl through reflection).
    /// </summary>
    public partial class Resources_ja_JP
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources_ja_JP()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources_ja_JP", typeof(Resources_ja_JP).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string STR_ONEDRIVE
        {
            get { return ResourceManager.GetString("STR_ONEDRIVE", resourceCulture); }
        }

        public static string STR_WORKFOLDER
        {
            get { return ResourceManager.GetString("STR_WORKFOLDER", resourceCulture); }
        }

        public static string STR_BOXDRIVE
        {
            get { return ResourceManager.GetString("STR_BOXDRIVE", resourceCulture); }
        }

        public static string LicenseInvalid
        {
            get { return ResourceManager.GetString("LicenseInvalid", resourceCulture); }
        }

        public static string AbnormalCondition
        {
            get { return ResourceManager.GetString("AbnormalCondition", resourceCulture); }
        }
        public static string STR_CANCELBTN
        {
            get { return ResourceManager.GetString("STR_CANCELBTN", resourceCulture); }
        }

        public static string STR_ACTIVATEBTN
        {
            get { return ResourceManager.GetString("STR_ACTIVATEBTN", resourceCulture); }
        }

        public static string STR_DEACTIVATEBTN
        {
            get { return ResourceManager.GetString("STR_DEACTIVATEBTN", resourceCulture); }
        }

        public static string STR_FILEPATH
        {
            get { return ResourceManager.GetString("STR_FILEPATH", resourceCulture); }
        }

        public static string STR_PASSWORD
        {
            get { return ResourceManager.GetString("STR_PASSWORD", resourceCulture); }
        }

        public static string STR_BROWSE
        {
            get { return ResourceManager.GetString("STR_BROWSE", resourceCulture); }
        }

        public static string STR_ERROR_PASSWORD
        {
            get { return ResourceManager.GetString("STR_ERROR_PASSWORD", resourceCulture); }
        }

        public static string STR_ERROR_ACTIVATEFILE
        {
            get { return ResourceManager.GetString("STR_ERROR_ACTIVATEFILE", resourceCulture); }
        }

        public static string STR_ERROR_INVALIDLICENSE
        {
            get { return ResourceManager.GetString("STR_ERROR_INVALIDLICENSE", resourceCulture); }
        }

        public static string STR_ERROR_SERVER
        {
            get { return ResourceManager.GetString("STR_ERROR_SERVER", resourceCulture); }
        }

        public static string STR_ERROR_NETWORK
        {
            get { return ResourceManager.GetString("STR_ERROR_NETWORK", resourceCulture); }
        }

        public static string STR_ERROR_SERVICE
        {
            get { return ResourceManager.GetString("STR_ERROR_SERVICE", resourceCulture); }
        }

        public static string STR_ERROR_ACTIVATE
        {
            get { return ResourceManager.GetString("STR_ERROR_ACTIVATE", resourceCulture); }
        }

        public static string STR_ERROR_DEACTIVATE
        {
            get { return ResourceManager.GetString("STR_ERROR_DEACTIVATE", resourceCulture); }
        }

        public static string STR_SUCCESS_ACTIVATE
        {
            get { return ResourceManager.GetString("STR_SUCCESS_ACTIVATE", resourceCulture); }
        }

        public static string STR_SUCCESS_DEACTIVATE
        {
            get { return ResourceManager.GetString("STR_SUCCESS_DEACTIVATE", resourceCulture); }
        }

        public static string CanNotConfirmLicense
        {
            get { return ResourceManager.GetString("CanNotConfirmLicense", resourceCulture); }
        }

        public static string BrowseSettingFileTitle
        {
            get { return ResourceManager.GetString("BrowseSettingFileTitle", resourceCulture); }
        }

        public static string SettingsUpdating
        {
            get { return ResourceManager.GetString("SettingsUpdating", resourceCulture); }
        }

        public static string SettingsUpdateSuccess
        {
            get { return ResourceManager.GetString("SettingsUpdateSuccess", resourceCulture); }
        }

        public static string SettingsUpdateSuccessReboot
        {
            get { return ResourceManager.GetString("SettingsUpdateSuccessReboot", resourceCulture); }
        }

        public static string SettingsUpdateSuccessResignin
        {
            get { return ResourceManager.GetString("SettingsUpdateSuccessResignin", resourceCulture); }
        }

        public static string Exception_SettingUpdate
        {
            get { return ResourceManager.GetString("Exception_SettingUpdate", resourceCulture); }
        }

        public static string ModuleConfirming
        {
            get { return ResourceManager.GetString("ModuleConfirming", resourceCulture); }
        }

        public static string ModuleUpdating
        {
            get { return ResourceManager.GetString("ModuleUpdating", resourceCulture); }
        }

        public static string ModuleUpdateInstallerReady
        {
            get { return ResourceManager.GetString("ModuleUpdateInstallerReady", resourceCulture); }
        }

        public static string ModuleUpdateSuccess
        {
            get { return ResourceManager.GetString("ModuleUpdateSuccess", resourceCulture); }
        }

        public static string MUI_isNotExist
        {
            get { return ResourceManager.GetString("MUI_isNotExist", resourceCulture); }
        }

        public static string AE_Package_Setup
        {
            get { return ResourceManager.GetString("AE_Package_Setup", resourceCulture); }
        }

        public static string Access_File
        {
            get { return ResourceManager.GetString("Access_File", resourceCulture); }
        }

        public static string Create_Mutex
        {
            get { return ResourceManager.GetString("Create_Mutex", resourceCulture); }
        }

        public static string Dir_is_Not_Exist
        {
            get { return ResourceManager.GetString("Dir_is_Not_Exist", resourceCulture); }
        }

        public static string File_is_Not_Exist
        {
            get { return ResourceManager.GetString("File_is_Not_Exist", resourceCulture); }
        }

        public static string URL_is_Not_Exist
        {
            get { return ResourceManager.GetString("URL_is_Not_Exist", resourceCulture); }
        }

        public static string No_Echo
        {
            get { return ResourceManager.GetString("No_Echo", resourceCulture); }
        }

        public static string Non_Echo
        {
            get { return ResourceManager.GetString("Non_Echo", resourceCulture); }
        }

        public static string NotExistPsgdsvcService
        {
            get { return ResourceManager.GetString("NotExistPsgdsvcService", resourceCulture); }
        }

        public static string PasswordWrong
        {
            get { return ResourceManager.GetString("PasswordWrong", resourceCulture); }
        }

        public static string Settings_NotUpdateTarget
        {
            get { return ResourceManager.GetString("Settings_NotUpdateTarget", resourceCulture); }
        }
    }
}
