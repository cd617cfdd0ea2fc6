// Stand-in for WPF's PresentationFramework.dll, for the tests under Mono only. Mono has no WPF,
// so a class deriving from System.Windows.Application (each WPF exe's App) cannot even be loaded,
// and with it none of the App statics (logger, Params, ...) that the exe's non-WPF classes use.
// This holds just the base class and the one virtual App overrides, so the tests can load App's
// statics; it starts nothing and draws nothing. It is copied into the tests' output only.
namespace System.Windows
{
    public class StartupEventArgs : EventArgs
    {
        public StartupEventArgs(string[] args)
        {
            Args = args ?? new string[0];
        }

        public string[] Args { get; private set; }
    }

    /// <summary>Only so that classes with a window-typed field (UninstallMain's parent) load.</summary>
    public class Window
    {
    }

    public class Application
    {
        protected virtual void OnStartup(StartupEventArgs e)
        {
        }
    }
}
