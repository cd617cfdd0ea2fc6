// Stand-in for fwpfsetup.exe, the filter-driver framework's own setup program (it installs, updates and
// removes the driver and its virtual disk: a device's installer, which cannot be had here). It does no
// driver work: it takes the switches that setup (Utilities.InstallFWPF / UpdateFWPF) and uninstall
// (UninstallFWPF) pass, writes the switches it got to the /LogFile: path when one is given, and exits 0.
using System;
using System.IO;

namespace FwpfSetupStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith("/LogFile:", StringComparison.OrdinalIgnoreCase))
                {
                    string logFile = arg.Substring("/LogFile:".Length);
                    string dir = Path.GetDirectoryName(logFile);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.AppendAllText(logFile, string.Join(Environment.NewLine, args) + Environment.NewLine);
                }
            }
            return 0;
        }
    }
}
