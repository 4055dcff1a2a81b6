using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>
    /// Local interop declaration of the shell folder view (the Document of an Explorer window),
    /// base of IShellFolderViewDual2. Dispatch ids as in the shell's type library.
    /// </summary>
    [Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface IShellFolderViewDual
    {
        [DispId(1610743810)]
        Folder Folder
        {
            [DispId(1610743810)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(1610743813)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SelectItem([In][MarshalAs(UnmanagedType.Struct)] ref object pvfi, [In] int dwFlags);
    }

    /// <summary>
    /// The folder view object as PreviewDlg casts an Explorer window's Document to it.
    /// </summary>
    [Guid("31C147B6-0ADE-4A3C-B514-DDF932EF6D17")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface ShellFolderView : IShellFolderViewDual2
    {
    }
}
