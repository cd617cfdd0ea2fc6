using System;
using System.IO;
using System.Runtime.CompilerServices;

// The tests share one emulated registry and the product's fixed folders: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace PassageDrive.Tests
{
    /// <summary>
    /// Gives every test run its own emulated registry and Windows folders before any test touches them.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "psgdtests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Root);
            foreach (var name in new[] { "ProgramData", "SystemRoot", "ProgramFiles", "ProgramFiles(x86)", "windir" })
            {
                var dir = Path.Combine(Root, name.Replace("(", "").Replace(")", ""));
                Directory.CreateDirectory(dir);
                Environment.SetEnvironmentVariable(name, dir);
            }
            var registry = Path.Combine(Root, "registry");
            Directory.CreateDirectory(registry);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        /// <summary>A new empty folder under the run's root.</summary>
        public static string NewFolder()
        {
            var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Creates the current user's usersettings.ini. Mono's MemoryMappedFile (used by Utility's
        /// INI helpers) opens a path as written, backslashes included, while File applies
        /// MONO_IOMAP: a link makes both names one file.
        /// </summary>
        public static void CreateUserSettingsFile()
        {
            string windowsPath = ZENTAVIK.SELNELIX.PassageDrive.Env.CurrentUserDataDir.ExpandPathWithoutBackslash + @"\usersettings.ini";
            string mapped = windowsPath.Replace('\\', '/');
            if (File.Exists(mapped))
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(mapped));
            File.WriteAllText(mapped, "[Settings]\n");
            using (var ln = System.Diagnostics.Process.Start("ln", "-sf \"" + mapped + "\" \"" + windowsPath + "\""))
            {
                ln.WaitForExit();
            }
        }
    }
}
