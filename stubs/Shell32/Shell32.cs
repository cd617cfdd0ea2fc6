// Stand-in for the COM type library "Microsoft Shell Controls And Automation" (Shell32, shell32.dll),
// which the tray program (010 psgdplate.exe) uses to find the column of a folder's property in
// the shell's details view (Shell.NameSpace(dir).GetDetailsOf(null, column)) and to read a file's
// value in it (Folder.ParseName(name), GetDetailsOf(item, column)). Only those members are here.
// ShellClass.NameSpace opens an existing directory (null otherwise, as the shell does);
// Folder.ParseName gives the item of an existing file or folder in it (else null);
// Folder.GetDetailsOf(null, i) gives the header of the file system column i that every folder
// has (Name, Size, Item type, Date modified, Date created, Date accessed, Attributes) and an empty
// string for any other column; for an item it gives that file's value in the column.
using System;
using System.Globalization;
using System.IO;

namespace Shell32
{
    /// <summary>The shell automation object's interface, as Shell of the type library.</summary>
    public interface Shell
    {
        Folder NameSpace(object vDir);
    }

    /// <summary>A shell folder, as Folder of the type library.</summary>
    public interface Folder
    {
        string GetDetailsOf(object vItem, int iColumn);

        FolderItem ParseName(string bName);
    }

    /// <summary>A file or folder in a shell folder, as FolderItem of the type library.</summary>
    public interface FolderItem
    {
        string Name { get; }

        string Path { get; }
    }

    internal class FileSystemFolderItem : FolderItem
    {
        internal FileSystemFolderItem(string path)
        {
            Path = path;
        }

        public string Name { get { return System.IO.Path.GetFileName(Path); } }

        public string Path { get; private set; }
    }

    /// <summary>The creatable shell object (coclass Shell).</summary>
    public class ShellClass : Shell
    {
        public Folder NameSpace(object vDir)
        {
            string path = vDir as string;
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return null;
            }
            return new DirectoryFolder(path);
        }
    }

    internal class DirectoryFolder : Folder
    {
        private static readonly string[] ColumnNames =
        {
            "Name", "Size", "Item type", "Date modified", "Date created", "Date accessed", "Attributes",
        };

        private readonly string path;

        internal DirectoryFolder(string path)
        {
            this.path = path;
        }

        public FolderItem ParseName(string bName)
        {
            string itemPath = Path.Combine(path, bName);
            return (File.Exists(itemPath) || Directory.Exists(itemPath)) ? new FileSystemFolderItem(itemPath) : null;
        }

        public string GetDetailsOf(object vItem, int iColumn)
        {
            if (iColumn < 0 || iColumn >= ColumnNames.Length)
            {
                return "";
            }
            if (vItem == null)
            {
                return ColumnNames[iColumn];
            }

            string itemPath = vItem is FolderItem folderItem ? folderItem.Path : Path.Combine(path, vItem.ToString());
            FileSystemInfo info = Directory.Exists(itemPath) ? (FileSystemInfo)new DirectoryInfo(itemPath) : new FileInfo(itemPath);
            if (!info.Exists)
            {
                return "";
            }
            switch (iColumn)
            {
                case 0: return info.Name;
                case 1: return info is FileInfo fi ? fi.Length.ToString(CultureInfo.CurrentCulture) : "";
                case 2: return info is FileInfo ? info.Extension : "File folder";
                case 3: return info.LastWriteTime.ToString(CultureInfo.CurrentCulture);
                case 4: return info.CreationTime.ToString(CultureInfo.CurrentCulture);
                case 5: return info.LastAccessTime.ToString(CultureInfo.CurrentCulture);
                default: return info.Attributes.ToString();
            }
        }
    }
}
