// Stand-in for the COM type library "Windows Script Host Object Model" (IWshRuntimeLibrary,
// wshom.ocx), which the installer (001 setup.exe) and the service (011 psgdsvc.exe) use to make
// .lnk shortcuts. Only the members those callers use are here: WshShell.CreateShortcut and
// IWshShortcut.TargetPath / Save (plus FullName, which the shortcut is created with).
// Save writes the shortcut's properties to the .lnk path as a plain text file
// ("FullName=..." and "TargetPath=..." lines), so a caller can see that and where it was made.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    /// <summary>The shortcut object's interface, as IWshShortcut of the type library.</summary>
    public interface IWshShortcut
    {
        string FullName { get; }

        string TargetPath { get; set; }

        void Save();
    }

    /// <summary>The coclass interface the type library names WshShortcut.</summary>
    public interface WshShortcut : IWshShortcut
    {
    }

    /// <summary>The shell object. CreateShortcut only prepares the object; Save writes the file.</summary>
    public class WshShell
    {
        public WshShortcut CreateShortcut(string PathLink)
        {
            return new WshShortcutFile(PathLink);
        }
    }

    internal class WshShortcutFile : WshShortcut
    {
        public WshShortcutFile(string pathLink)
        {
            FullName = Path.GetFullPath(pathLink);
        }

        public string FullName { get; private set; }

        public string TargetPath { get; set; } = "";

        public void Save()
        {
            File.WriteAllText(FullName, "FullName=" + FullName + "\r\nTargetPath=" + TargetPath + "\r\n", Encoding.UTF8);
        }
    }
}
