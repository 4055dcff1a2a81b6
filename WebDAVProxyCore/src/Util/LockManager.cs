/*
 * Keeps an in-memory table of file locks for each customer, plus two process-wide path sets: files
 * opened by a process and files marked read-only. Every LockManager built for the same customer ID
 * shares one inner dictionary taken from the static sdLockInfo, keyed by a normalised path. Every
 * change to these lock tables goes through one static lock object, so operations run one at a time
 * even across different customers. Lookups can drop expired locks or ask the storage provider to
 * refresh them. Logoff code reads the self-owned keys with GetSelfLockedPaths and then empties
 * everything with ClearAllForLogoff.
 */
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.StorageProvider;

namespace WebDAVProxyCore.Util
{
    public class LockManager
    {
        /// <summary>
        /// Maps a customer ID to that customer's table of normalised path key to LockInfo. It is
        /// static, so it outlives any single LockManager instance.
        /// </summary>
        private static ConcurrentDictionary<long, ConcurrentDictionary<string, LockInfo>> sdLockInfo = new ConcurrentDictionary<long, ConcurrentDictionary<string, LockInfo>>();
        /// <summary>
        /// Keyed by the string hash code of the exact path passed in, with the process name as the
        /// value. Unlike the lock table, these keys are not normalised, so "/A" and "\a" are
        /// separate entries.
        /// </summary>
        private static ConcurrentDictionary<int, string> lockOpeningIODict = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// Uses the same hash-code keying as lockOpeningIODict and stores the path itself as the
        /// value.
        /// </summary>
        private static ConcurrentDictionary<int, string> readOnlyDict = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// The inner dictionary for custID, shared by reference with sdLockInfo and with every
        /// other instance for the same customer.
        /// </summary>
        private ConcurrentDictionary<string, LockInfo> dictLockPaths;
        public long custID { get; set; }
        public LockManager(long _custID)
        {
            custID = _custID;
            // Reuses the customer's existing table when there is one, so locks recorded through
            // one instance are visible through another; otherwise a fresh empty table is
            // registered.
            if (!sdLockInfo.TryGetValue(_custID, out dictLockPaths))
            {
                dictLockPaths = new ConcurrentDictionary<string, LockInfo>();
                sdLockInfo.TryAdd(_custID, dictLockPaths);
            }
        }

        /// <summary>
        /// One static lock for every instance and every customer. Remove is called while
        /// RemoveByParent already holds it, which works because a C# lock is re-entrant on the same
        /// thread.
        /// </summary>
        private static readonly object lockInLockManagerObj = new object();
        private string pathTokey(string filePath)
        {
            // Normalises a path to a key: "/Docs/A.txt" becomes "\docs\a.txt", so slash style and
            // letter case do not create separate entries. A null path throws here.
            return filePath.Replace("/", "\\").ToLower();
        }

        public LockInfo GetLockByFilePath(string filePath, bool autoExtend)
        {
            lock (lockInLockManagerObj)
            {
                try
                {
                    string key = pathTokey(filePath);
                    LockInfo lockInfo = null;
                    // There are four outcomes. No entry returns null. A live entry is returned as
                    // stored. An expired entry with autoExtend false returns null but stays in the
                    // table. An expired entry with autoExtend true triggers the refresh attempt
                    // below.
                    if (dictLockPaths.TryGetValue(key, out lockInfo) && lockInfo.IsExpired)
                    {
                        if (!autoExtend)
                        {
                            LogUtil.LogInfo(String.Format("Lock path={0} is Expired at {1}, lockowner={2}", filePath, DateTime.Now, lockInfo.LockOwner));
                            lockInfo = null;
                        }
                        else
                        {
                            //try to refresh the lock status
                            CloudStorageProvider svcClient = new CloudStorageProvider(custID);
                            // A fresh LockInfo with zero ExpirationInSecond is what gets passed to
                            // the provider. The global lock stays held during this call, so every
                            // other LockManager operation waits for it to finish.
                            LockInfo lockInfoRefresh = new LockInfo();
                            lockInfoRefresh.ExpirationInSecond = 0;
                            svcClient.TrytoLockfileByPath(filePath, lockInfoRefresh);
                            // The table is read again after the provider call, so whatever it
                            // holds now decides the result. An entry that is still expired is
                            // removed here, and a missing entry yields null.
                            if (dictLockPaths.TryGetValue(key, out lockInfo))
                            {
                                if (lockInfo.IsExpired)
                                {
                                    dictLockPaths.TryRemove(key, out lockInfo);
                                    lockInfo = null;
                                }
                            }
                        }
                    }
                    return lockInfo;
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the provider call, is logged, and the
                    // method returns null as if no lock existed.
                    LogUtil.LogError(ex);
                }
                return null;
            }
        }

        public void Remove(string filePath)
        {
            lock (lockInLockManagerObj)
            {
                string key = pathTokey(filePath);
                LogUtil.LogInfo("Lock path=" + filePath + ", key=" + key + ", try to remove");
                LockInfo lockInfo = null;
                // Removing a key that is not present does nothing.
                dictLockPaths.TryRemove(key, out lockInfo);
            }
        }

        public void RemoveByParent(string parent)
        {
            lock (lockInLockManagerObj)
            {
                List<string> removeList = new List<string>();
                foreach (KeyValuePair<string, LockInfo> kvpair in dictLockPaths)
                {
                    // Both the key's parent and the given parent are normalised the same way as
                    // keys, then compared ignoring case.
                    string keyParent = Utility.GetParentPath(kvpair.Key).Replace("/", "\\").ToLower();
                    if (string.Compare(parent.Replace("/", "\\").ToLower(), keyParent, true) == 0)
                    {
                        // Matching keys are collected first and removed after the scan. Remove
                        // normalises them again, which leaves an already normalised key unchanged.
                        removeList.Add(kvpair.Key);
                    }
                }
                foreach (string fp in removeList)
                {
                    Remove(fp);
                }
            }
        }

        public bool Add(string filePath, LockInfo lockInfo)
        {
            return AddorUpdate(filePath, lockInfo);
        }

        public void ReplacePath(string oldPath, string dest)
        {
            // autoExtend is false, so an expired lock is not moved and is left under oldPath.
            LockInfo lockInfo = this.GetLockByFilePath(oldPath, false);
            if (lockInfo != null)
            {
                // The same LockInfo object is re-registered under the new key; nothing is copied.
                Remove(oldPath);
                Add(dest, lockInfo);
            }
        }

        public bool AddorUpdate(string filePath, LockInfo lockInfo)
        {
            lock (lockInLockManagerObj)
            {
                string key = pathTokey(filePath);
                // Reads lockInfo.LockOwner for logging, so a null lockInfo throws before anything
                // is stored.
                LogUtil.LogInfo("Lock path=" + filePath + ", key=" + key + ", try to add, lockowner=" + lockInfo.LockOwner);
                ConstructDataSet currentDataSet = ConstructDataSet.GetDataSetByCustomerID(0);
                string userName = string.Empty;
                if (WellaNoSystem.Instance.Customer != null)
                {
                    userName = WellaNoSystem.Instance.Customer.Username;
                }
                if (currentDataSet != null && currentDataSet.Customer != null)
                {
                    userName = currentDataSet.Customer.Username;
                }
                // An existing entry for the key is overwritten, so the latest LockInfo wins. A new
                // key returns TryAdd's result, and an overwrite returns true.
                if (!dictLockPaths.ContainsKey(key))
                {
                    return this.dictLockPaths.TryAdd(key, lockInfo);
                }
                else
                {
                    dictLockPaths[key] = lockInfo;
                    return true;
                }
            }
        }

        public static bool FindLockOpeningIO(string path)
        {
            string processName;
            // A presence check only; the stored process name is discarded.
            return lockOpeningIODict.TryGetValue(path.GetHashCode(), out processName);
        }

        public static bool AddLockOpeningIO(string path, string processName)
        {
            // Returns false and keeps the earlier process name when the same path is already
            // recorded.
            return lockOpeningIODict.TryAdd(path.GetHashCode(), processName);
        }

        public static bool RemoveLockOpeningIO(string path)
        {
            string processName;
            return lockOpeningIODict.TryRemove(path.GetHashCode(), out processName);
        }

        public static bool FindReadOnlyFile(string path)
        {
            string filePath;
            return readOnlyDict.TryGetValue(path.GetHashCode(), out filePath);
        }

        public static bool AddReadOnlyFile(string path)
        {
            // Returns false when the path is already recorded.
            return readOnlyDict.TryAdd(path.GetHashCode(), path);
        }

        public static bool RemoveReadOnlyFile(string path)
        {
            string filePath;
            return readOnlyDict.TryRemove(path.GetHashCode(), out filePath);
        }

        public static ConcurrentDictionary<int, string> GetAll()
        {
            // Returns the live dictionary itself, so callers see later changes and can modify its
            // contents directly.
            return readOnlyDict;
        }

        public void Clear()
        {
            lock (lockInLockManagerObj)
            {
                // Empties only this customer's table. The table stays registered in sdLockInfo, so
                // other instances for the same customer also see it empty.
                dictLockPaths.Clear();
            }
        }


        public static void ClearAll()
        {
            lock (lockInLockManagerObj)
            {
                // Each inner table is emptied before sdLockInfo drops it. Existing instances keep
                // a reference in dictLockPaths and would otherwise still see their old entries.
                foreach (KeyValuePair<long, ConcurrentDictionary<string, LockInfo>> kvpair in sdLockInfo)
                {
                    kvpair.Value.Clear();
                }
                sdLockInfo.Clear();
            }
        }

        public static List<string> GetSelfLockedPaths(long custID, string owner)
        {
            List<string> selfLocked = new List<string>();
            // A null or empty owner returns an empty list without taking the lock.
            if (string.IsNullOrEmpty(owner))
            {
                return selfLocked;
            }
            lock (lockInLockManagerObj)
            {
                ConcurrentDictionary<string, LockInfo> dict;
                if (sdLockInfo.TryGetValue(custID, out dict))
                {
                    foreach (KeyValuePair<string, LockInfo> kvpair in dict)
                    {
                        // Owner names are matched ignoring case. The returned strings are the
                        // normalised keys (lower case, backslashes), not the paths originally
                        // passed in.
                        if (kvpair.Value != null && string.Compare(kvpair.Value.LockOwner, owner, true) == 0)
                        {
                            selfLocked.Add(kvpair.Key);
                        }
                    }
                }
            }
            return selfLocked;
        }

        public static void ClearAllForLogoff()
        {
            lock (lockInLockManagerObj)
            {
                // Clears the lock tables the same way as ClearAll, done inline under the same
                // lock.
                foreach (KeyValuePair<long, ConcurrentDictionary<string, LockInfo>> kvpair in sdLockInfo)
                {
                    kvpair.Value.Clear();
                }
                sdLockInfo.Clear();

                // still need to remove all the opened file when logoff
                // because it may prevent user to update the opened file from folder
                lockOpeningIODict.Clear();
                readOnlyDict.Clear();
            }
        }
    }
}
