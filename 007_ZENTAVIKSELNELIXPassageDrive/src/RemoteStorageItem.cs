using ZENTAVIK.SELNELIX.PassageDrive;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Mapping of server identifiers and display names.
    /// </summary>
    public class RemoteStorageItem
    {
        public string Id { set; get; }
        public string DisplayName { set; get; }
        /// <summary>
        /// Both values are stored as given, with no null or empty check.
        /// </summary>
        public RemoteStorageItem(string _id, string _display)
        {
            Id = _id;
            DisplayName = _display;
        }
    }
}
