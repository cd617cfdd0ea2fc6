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
    }
}
