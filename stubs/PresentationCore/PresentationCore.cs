// Stand-in for WPF's PresentationCore.dll, for the tests under Mono only. Mono has no WPF, so a
// class whose fields are of PresentationCore types (psgdplate's CachedFile: Visibility, ImageSource)
// cannot even be loaded. This holds just those two types, so the tests can build CachedFile from
// a cache view entry and read its state; it draws nothing. It is copied into the tests' output only.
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
}
