/*
 * Plain data holder for one workspace that pairs an identifier with a display name and a
 * description; the constructor sets all three, and they remain writable afterwards.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class WorkspaceItem
    {
        /// <summary>
        /// 識別子（名称をキーとした比較は禁止）.
        /// </summary>
        public string Id { set; get; }

        /// <summary>
        /// 表示名.
        /// </summary>
        public string DisplayName { set; get; }

        /// <summary>
        /// 識別用説明.
        /// これは表示すべきではない.
        /// </summary>
        public string Description { set; get; }

        /// <summary>
        /// Stores the arguments exactly as given, without null or length checks.
        /// </summary>
        public WorkspaceItem(string _id, string _display, string _description)
        {
            Id = _id;
            DisplayName = _display;
            Description = _description;
        }
    }
}
