using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace DataContract
{
    class SyncAwaiter
    {
        private ManualResetEvent mre { get; set; }

        /// <summary>
        /// Shared across all clients; one waiter per session ID.
        /// </summary>
        private static ConcurrentDictionary<string, SyncAwaiter> dictWaiters = new ConcurrentDictionary<string, SyncAwaiter>();

        public SyncAwaiter()
        {
            mre = new ManualResetEvent(false);
        }

        /// <summary>
        /// Returns true only when a waiter holds this session ID; the reply is stored and the
        /// waiter released.
        /// </summary>
        public static bool Reply(BinaryMessage t)
        {
            if (String.IsNullOrEmpty(t.SesID))
            {
                return false;
            }

            SyncAwaiter waiter = null;
            if (dictWaiters.TryGetValue(t.SesID, out waiter))
            {
                waiter.result = t;
                waiter.mre.Set();
                return true;
            }

            return false;
        }

        BinaryMessage result;
        /// <summary>
        /// send, when given, runs once sesID is registered, so its reply cannot arrive before the
        /// waiter.
        /// </summary>
        public BinaryMessage Wait(string sesID, int timtout, Action send = null)
        {
            bool ret;
            // A session ID already being waited on is not registered again; the message still goes
            // out and the caller gets a fresh empty message.
            if (dictWaiters.TryAdd(sesID, this))
            {
                send?.Invoke();
                if (timtout > 0)
                {
                    ret = mre.WaitOne(timtout);
                    SyncAwaiter a;
                    dictWaiters.TryRemove(sesID, out a);

                    if (!ret)
                    {
                        // The entry is removed before throwing, so a late reply for this session
                        // goes to the normal handlers.
                        throw new TimeoutException("Waitting for an answer timedout.");
                    }
                }
                else
                {
                    SyncAwaiter a;
                    dictWaiters.TryRemove(sesID, out a);
                }

                return result;
            }

            send?.Invoke();
            return new BinaryMessage();
        }
    }
}
