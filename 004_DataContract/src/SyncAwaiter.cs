/*
 * Lets one thread block until a reply with a given session id arrives from another thread. Wait
 * registers the instance in a shared static dictionary under the session id, and Reply finds it
 * there, stores the message and signals its event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DataContract.Command;
 

namespace DataContract
{
    /// <summary>
    /// Waits for the reply that carries a given session id
    /// </summary>
    class SyncAwaiter
    {
        private ManualResetEvent mre { get; set; }

        /// <summary>
        /// Pending waiters keyed by session id
        /// </summary>
        private static ConcurrentDictionary<string, SyncAwaiter> dictWaiters =
            new ConcurrentDictionary<string, SyncAwaiter>();

        /// <summary>
        /// Reply message
        /// </summary>
        private BinaryMessage result;

        public SyncAwaiter()
        {
            mre = new ManualResetEvent(false);
        }

        /// <summary>
        /// Returns false when the message has no session id or no thread is waiting on it, so the
        /// caller can handle the message some other way.
        /// </summary>
        public static bool Reply(BinaryMessage t)
        {
            if (string.IsNullOrEmpty(t.SesID))
            {
                return false;
            }
            else
            {
                SyncAwaiter value = null;
                if (dictWaiters.TryGetValue(t.SesID, out value))
                {
                    value.result = t;
                    value.mre.Set();
                    return true;
                }
                return false;
            }
        }

        public BinaryMessage Wait(string sesID, int timtout)
        {
            // Only one waiter can hold a session id at a time.
            if (dictWaiters.TryAdd(sesID, this))
            {
                //now wait
                bool noIssue = timtout <= 0 || mre.WaitOne(timtout);
                SyncAwaiter dummy;
                // The entry is removed even on timeout, so a reply that arrives late finds no
                // waiter.
                dictWaiters.TryRemove(sesID, out dummy);
                if (!noIssue)
                {
                    throw new System.TimeoutException("Waitting for an answer timedout.");
                }
                return result;
            }
            else
            {
                // A duplicate session id gets an empty message instead of waiting.
                return new BinaryMessage();
            }
        }
    }
}
