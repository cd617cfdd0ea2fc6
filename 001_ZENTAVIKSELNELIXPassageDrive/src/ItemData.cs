/*
 * Five name/value pairs used as combo box entries: Name is the text shown and Value is the setting
 * the code takes. The first three carry an int value, and the two drive-letter types carry a
 * string. Each is a plain settable holder with no checks, so any name or value, null included, is
 * stored as given.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// List entries of the page-3 combo boxes: Name is shown, Value is what the code reads.
    /// </summary>
    public class WorkspaceTypeItemData
    {
        public WorkspaceTypeItemData(string _name, int _value)
        {
            Name = _name;
            Value = _value;
        }

        public string Name { get; set; }
        public int Value { get; set; }
    }

    public class WorkspaceModeTypeItemData
    {
        public WorkspaceModeTypeItemData(string _name, int _value)
        {
            Name = _name;
            Value = _value;
        }

        public string Name { get; set; }
        public int Value { get; set; }
    }

    public class WorkspaceLocationItemData
    {
        public WorkspaceLocationItemData(string _name, int _value)
        {
            Name = _name;
            Value = _value;
        }

        public string Name { get; set; }
        public int Value { get; set; }
    }

    /// <summary>
    /// The value is a string, so the drive letter is kept as text rather than as a number.
    /// </summary>
    public class ODRAMDrvLetterItemData
    {
        public ODRAMDrvLetterItemData(string _name, string _value)
        {
            Name = _name;
            Value = _value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class DestinationDriveLetterItemData
    {
        public DestinationDriveLetterItemData(string _name, string _value)
        {
            Name = _name;
            Value = _value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
}
