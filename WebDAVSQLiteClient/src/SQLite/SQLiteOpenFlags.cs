using System;

namespace SQLite
{
    /// <summary>
    /// Open flags for Open/Create SQLite.
    /// </summary>
    /// Refer to: http://www.sqlite.org/c3ref/open.html
    [Flags]
    public enum SQLiteOpenFlags
    {
        /// <summary>
        /// The database is opened in read-only mode.  If the database does not already
        /// exist or is locked against writing, the call to Open fails.
        /// </summary>
        ReadOnly = 1,
        /// <summary>
        /// The database is opened for reading and writing if possible, or reading only if the
        /// file is write protected or device is not support write operation by OS. (default)
        /// In either case the database must already exist, otherwise an error is
        /// returned.
        /// </summary>
        ReadWrite = 2,
        /// <summary>
        /// If the database does not already exist, it is created in addition to open.
        /// </summary>
        Create = 4,        
        /// <summary>
        /// Single Threaded: The new database connection will use multi-thread mode, 
        /// but SQLite object access not allowed from multi-thread(single thread only).
        /// </summary>
        NoMutex = 0x00008000,
        /// <summary>
        /// Multi Threaded: The new database connection will use full-mutex mode, 
        /// SQLite object can be operating at each thread simultaneously(multi thread).
        /// </summary>
        FullMutex = 0x00010000,        
        /// <summary>
        /// Shared Cache Disable/Enable.
        /// </summary>
        SharedCache = 0x00020000,
        /// <summary>
        /// Private Cache Disable/Enable.
        /// </summary>
        PrivateCache = 0x00040000,
        /// <summary>
        /// File Protection on iOS.
        /// </summary>
        ProtectionComplete = 0x00100000,
        /// <summary>
        /// The protection values are not single bits. 0x00300000 is the OR of the two values above,
        /// so test them by masking and comparing for equality, not with HasFlag.
        /// </summary>
        ProtectionCompleteUnlessOpen = 0x00200000,
        ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
        ProtectionNone = 0x00400000
    }
}
