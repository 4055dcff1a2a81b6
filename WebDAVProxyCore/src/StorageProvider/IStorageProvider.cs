using System;
using System.Collections.Generic;
using System.IO;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.CommandHandler.Entity;

namespace WebDAVProxyCore.StorageProvider
{
    /// <summary>
    /// Storage behind the WebDAV handlers. Paths passed in are request paths ("/a/b.txt");
    /// items handed back carry server paths ("\a\b.txt") in ObjPath.
    /// </summary>
    public interface IStorageProvider
    {
        /// <summary>
        /// null when the path does not exist (404); with checkParent also when its folder does
        /// not.
        /// </summary>
        ObjItem GetInfo(string path, bool checkParent);

        CustFileInfo GetCacheFileInfo(ObjItem obj);

        /// <summary>
        /// The bytes start .. start + length - 1 (length 0 = whole file); Length of the stream is
        /// the number of bytes it gives. null when the file cannot be read.
        /// </summary>
        Stream Get(ObjItem obj, long start, long length);

        /// <summary>
        /// Server path with backslashes, share prefixes reduced ("\\owner\share\...").
        /// </summary>
        string GetFullPath(string path);

        /// <summary>
        /// Server path with backslashes as the drive shows it (may start with a share root
        /// prefix that GetFullPath reduces).
        /// </summary>
        string GetCloudFullPath(string path);

        bool Put(string path, Stream body, object option);

        /// <summary>
        /// DateTime.MinValue leaves that time unchanged.
        /// </summary>
        void UpdateFile(string path, DateTime created, DateTime modified, bool hidden);

        void UnLock(string path, string token);

        LockInfo GetLock(string path, bool lockdiscovery);

        /// <summary>
        /// False when the cloud refuses the lock (e.g. locked by someone else).
        /// </summary>
        bool TrytoLockfileByPath(string path, LockInfo lockInfo);

        int GetFileFolderCount(string path);

        /// <summary>
        /// pageSize 0 = every child.
        /// </summary>
        List<ObjItem> GetSubFileFolderList(string path, bool virtualGroup, int pageSize, int offset);
    }
}
