/*
 * Runs actions one at a time per name. It hands out a shared lock object for each name from a
 * dictionary and drops that entry once no caller still refers to it. RunwithLock fetches or
 * creates the entry, holds a monitor on it while the action runs, logs and swallows any exception,
 * then releases its reference.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace TALRORO.Common.Util
{
    class LockResItem
    {
        public String LockName;
        public System.Threading.SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1,1);
        /// <summary>
        /// Number of callers beyond the first that currently refer to this entry; zero means only
        /// one.
        /// </summary>
        public Int64 Counter;
    }

    public class NamedLock
    {
        ConcurrentDictionary<String, LockResItem> dictLocks = new ConcurrentDictionary<string, LockResItem>();

        public void RunwithLock(String lockName, System.Action action)
        {
            LockResItem locker = GetLockItem(lockName);
            lock (locker)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }
                finally
                {
                    TrytoReleaseItem(locker);
                }
            }
        }
        LockResItem GetLockItem(String lockName)
        {
            lock (dictLocks)
            {
                // Holding the dictionary lock keeps this lookup-and-increment from interleaving
                // with removal, so an entry being removed is never handed out. The first caller
                // for a name gets Counter 0, and two more callers for that name raise it to 2.
                return dictLocks.AddOrUpdate(lockName, new LockResItem() { LockName = lockName, Counter = 0 },
                    (path, cflObject) =>
                    {
                        System.Threading.Interlocked.Increment(ref cflObject.Counter);
                        return cflObject;
                    });
            }
        }
        void TrytoReleaseItem(LockResItem objLocker)
        {
            lock (dictLocks)
            {
                // Zero means this caller is the last reference, so the entry is removed and the
                // next caller for that name gets a fresh object.
                if (Interlocked.Read(ref objLocker.Counter) == 0)
                {
                    LockResItem removeItem;
                    dictLocks.TryRemove(objLocker.LockName, out removeItem);
                }
                else
                {
                    Interlocked.Decrement(ref objLocker.Counter);
                }
            }
        }
    }
}
