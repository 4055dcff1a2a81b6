using System.Runtime.InteropServices;

namespace mshtml
{
    /// <summary>
    /// Local interop declaration of the MSHTML event object handed to document event handlers;
    /// the app only passes it on, so no members are declared.
    /// </summary>
    [ComImport]
    [Guid("3050F32D-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLEventObj
    {
    }
}
