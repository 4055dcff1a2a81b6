/*
 * Declares the Shell32 FolderItems collection for COM interop, with a count and an enumerator.
 * DispId -4 is the standard COM enumerator dispatch id, and the custom marshaler turns the
 * returned IEnumVARIANT into a .NET IEnumerator so foreach works.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [TypeIdentifier]
    [Guid("744129E0-CBE5-11CE-8350-444553540000")]
    [ComImport]
    public interface FolderItems : IEnumerable
    {
        [DispId(1610743808)]
        int Count
        {
            [DispId(1610743808)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }
}
