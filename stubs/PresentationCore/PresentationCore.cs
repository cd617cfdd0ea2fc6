// Stand-in for WPF's PresentationCore.dll, for the tests under Mono only. Mono has no WPF, so a
// class whose fields are of PresentationCore types (psgdplate's CachedFile: Visibility, ImageSource;
// uninstall's UninstallMain: Brush, Color) cannot even be loaded. This holds just those types, so the
// tests can load those classes; it draws nothing. It is copied into the tests' output only.
namespace System.Windows
{
    public enum Visibility : byte
    {
        Visible = 0,
        Hidden = 1,
        Collapsed = 2,
    }
}

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }

    /// <summary>Only so that classes with brush- or colour-typed fields (UninstallMain) load.</summary>
    public abstract class Brush
    {
    }

    public struct Color
    {
        public byte A, R, G, B;
    }
}
