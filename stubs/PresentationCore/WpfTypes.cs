// Run-time-only stand-in for WPF's PresentationCore (Mono has no WPF), used only to run the proxy
// service and the tests under Mono; nothing compiles against it and the WPF app never ships it.
// Holds just the types 008's ObjItemBase and ObjItem touch, with the real names and values.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public enum Visibility
    {
        Visible = 0,
        Collapsed = 2
    }
}

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>
    /// ObjItem.ObjIcon hands out a new empty one while no icon is set.
    /// </summary>
    public sealed class BitmapImage : System.Windows.Media.ImageSource
    {
    }
}
