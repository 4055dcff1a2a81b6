/*
 * Extends IShellFolderViewDual for COM interop. It redeclares the Folder property with new so the
 * shell view's folder marshals as a Folder interface.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [TypeIdentifier]
    [Guid("31C147B6-0ADE-4A3C-B514-DDF932EF6D17")]
    [ComImport]
    public interface IShellFolderViewDual2 : IShellFolderViewDual
    {
        [DispId(1610743810)]
        new Folder Folder
        {
            [DispId(1610743810)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
