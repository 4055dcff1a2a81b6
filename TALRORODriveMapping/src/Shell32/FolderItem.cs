/*
 * Declares a COM interop view of the Shell32 FolderItem interface with a readable and writable
 * display name, a path and a folder flag. TypeIdentifier together with the Guid makes the runtime
 * treat it as equivalent to the same interface declared in other assemblies. Each string crosses
 * COM as a BSTR.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [TypeIdentifier]
    [DefaultMember("Name")]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    [ComImport]
    public interface FolderItem
    {
        [DispId(0)]
        string Name
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(1610743812)]
        string Path
        {
            [DispId(1610743812)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(1610743816)]
        bool IsFolder
        {
            [DispId(1610743816)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
}
