/*
 * Bit flags for opening a SQLite database, meant to be combined with bitwise OR into a single
 * value.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace SQLite
{
    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadOnly = 1, ReadWrite = 2, Create = 4, 
        NoMutex = 0x8000, FullMutex = 0x10000,
        SharedCache = 0x20000, PrivateCache = 0x40000,
		ProtectionComplete = 0x00100000,
		ProtectionCompleteUnlessOpen = 0x00200000,
		/// <summary>
		/// This value is not a bit of its own: 0x00300000 is ProtectionComplete OR
		/// ProtectionCompleteUnlessOpen.
		/// </summary>
		ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
		ProtectionNone = 0x00400000
    }
}
