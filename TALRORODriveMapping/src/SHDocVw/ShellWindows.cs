using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace SHDocVw
{
    /// <summary>
    /// Local interop declarations of the shell's open windows collection (ShellWindows) and of
    /// an Explorer window (InternetExplorer, IWebBrowser2), late bound by dispatch id.
    /// </summary>
    [ComImport]
    [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IShellWindows : IEnumerable
    {
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    [ComImport]
    [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
    [CoClass(typeof(ShellWindowsClass))]
    public interface ShellWindows : IShellWindows
    {
    }

    [ComImport]
    [Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ShellWindowsClass
    {
    }

    [ComImport]
    [Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface InternetExplorer
    {
        [DispId(203)]
        object Document { get; }

        [DispId(211)]
        string LocationURL { get; }

        [DispId(-515)]
        int HWND { get; }
    }
}
