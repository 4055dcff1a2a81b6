/*
 * Runs uploads of local ".upload" files to the cloud, one at a time, on a single background
 * thread. Enqueue adds an item under the shared lock, drops any queued item for the same customer
 * and path, and starts the worker if none is running. Run takes the first item, marks it as
 * current and calls Upload, which sends the file with progress notices. On success, Upload moves
 * the file onto the cache copy and refreshes the cache row from the cloud. Failures go through
 * Retry, which queues the item again or, after maxTries, deletes it and notifies the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DataContract.Command;
using TALRORO.Common;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Notify;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Background upload queue of the new engine. One worker thread sends each queued ".upload"
    /// file to the cloud, reports progress to the desktop app, then turns the file into the cache
    /// copy and the pending cache row into the cloud's item. A failed upload is tried again
    /// (maxTries), then dropped with an error notice.
    /// </summary>
    public class QueueThread
    {
        public class UploadItem
        {
            public long CustID;
            public string CloudPath;
            public string UploadFile;
            public string CacheFile;
            public DateTime CreateTime;
            public DateTime ModifyTime;
            /// <summary>
            /// Failed attempts so far; Retry increments it before comparing with maxTries.
            /// </summary>
            public int Tries;
        }

        /// <summary>
        /// With 3, an item is sent at most three times: Tries becomes 1 and 2 (queued again), then
        /// 3 (dropped).
        /// </summary>
        private const int maxTries = 3;
        private const int retryDelayMs = 5000;
        private static readonly QueueThread singleton = new QueueThread();
        public static QueueThread Singleton
        {
            get { return singleton; }
        }

        private readonly object locker = new object();
        private LinkedList<UploadItem> queue = new LinkedList<UploadItem>();
        private Thread worker;
        /// <summary>
        /// The item being uploaded; it is no longer in queue, so FindUploadFile checks it
        /// separately.
        /// </summary>
        private UploadItem current;

        /// <summary>
        /// A newer upload of the same path replaces a queued older one.
        /// </summary>
        public void Enqueue(UploadItem item)
        {
            lock (locker)
            {
                LinkedListNode<UploadItem> node = queue.First;
                while (node != null)
                {
                    // Taken before Remove, because a removed node no longer links to the rest of
                    // the list.
                    LinkedListNode<UploadItem> next = node.Next;
                    if (node.Value.CustID == item.CustID && string.Equals(node.Value.CloudPath, item.CloudPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only queued items are replaced; the running current item keeps its file.
                        Utility.DeleteFile(node.Value.UploadFile);
                        queue.Remove(node);
                    }
                    node = next;
                }
                queue.AddLast(item);
                // The worker is created lazily and again after Run has returned, for example once
                // shutdown was seen.
                if (worker == null || !worker.IsAlive)
                {
                    worker = new Thread(Run);
                    worker.IsBackground = true;
                    worker.Name = "UploadQueue";
                    worker.Start();
                }
                // Wakes a worker waiting in Monitor.Wait so the new item starts without the
                // one-second timeout.
                Monitor.PulseAll(locker);
            }
        }

        /// <summary>
        /// The ".upload" file of the newest queued or running upload of the path, or null.
        /// </summary>
        public string FindUploadFile(long custID, string cloudPath)
        {
            lock (locker)
            {
                // Queued items were added after current, so the loop's last match is the newest
                // upload and overrides current.
                UploadItem found = current != null && current.CustID == custID && string.Equals(current.CloudPath, cloudPath, StringComparison.OrdinalIgnoreCase) ? current : null;
                foreach (UploadItem item in queue)
                {
                    if (item.CustID == custID && string.Equals(item.CloudPath, cloudPath, StringComparison.OrdinalIgnoreCase))
                        found = item;
                }
                return found == null ? null : found.UploadFile;
            }
        }

        /// <summary>
        /// Drops every queued upload and its ".upload" file; returns how many were dropped.
        /// </summary>
        public int ClearQueueForLogoff()
        {
            lock (locker)
            {
                int count = queue.Count;
                foreach (UploadItem item in queue)
                {
                    Utility.DeleteFile(item.UploadFile);
                }
                queue.Clear();
                return count;
            }
        }

        private void Run()
        {
            while (!WellaNoSystem.Instance.IsShuttingDown)
            {
                UploadItem item;
                lock (locker)
                {
                    if (queue.Count == 0)
                    {
                        // Wait releases the lock; the one-second timeout lets the shutdown flag be
                        // checked again.
                        Monitor.Wait(locker, 1000);
                        continue;
                    }
                    item = queue.First.Value;
                    queue.RemoveFirst();
                    // Set under the same lock as the removal, so FindUploadFile never misses the
                    // item between the two steps.
                    current = item;
                }
                try
                {
                    Upload(item);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                    // An exception from Upload is handled like a failed reply; Retry's delay runs
                    // on this thread and holds up the rest of the queue.
                    Retry(item, ex.Message);
                }
                lock (locker)
                {
                    current = null;
                }
            }
        }

        private void Retry(UploadItem item, string message)
        {
            // A missing ".upload" file means the item was replaced or cleared, so nothing is
            // retried or reported.
            if (!LongFile.Exists(item.UploadFile))
                return;
            item.Tries++;
            if (item.Tries < maxTries)
            {
                Thread.Sleep(retryDelayMs);
                // a logoff during the sleep cleared the queue: the upload stays cleared
                if (LogoffGate.IsCleaning)
                    return;
                lock (locker)
                {
                    // Added at the tail, behind any items queued in the meantime.
                    queue.AddLast(item);
                }
                return;
            }
            LogUtil.LogError("Upload " + item.CloudPath + " dropped: " + message);
            Utility.DeleteFile(item.UploadFile);
            // The pending cache row of the dropped upload is removed along with its file.
            DBUtil.GetInstance(item.CustID).DeleteByPathWithStrict(item.CloudPath);
            SecurityToken token = SecurityToken.GetByCustomerID(item.CustID);
            NotifyManager.Instance.SendNotification(TransferAction.Error, 100, Utility.GetGUIDString(), item.CloudPath,
                "Failed to upload " + item.CloudPath + ", " + message, token == null ? "" : token.WindowsSSID);
        }

        private void Upload(UploadItem item)
        {
            SvcAPIUtil api = new SvcAPIUtil(item.CustID);
            SecurityToken token = SecurityToken.GetByCustomerID(item.CustID);
            string ssid = token == null ? "" : token.WindowsSSID;
            string uploadID = Utility.GetGUIDString();
            FuncResult<long> fres;
            // The stream is disposed at the end of this block, before the file is moved to the
            // cache at the end of Upload.
            using (FileStream stream = LongFile.Open(item.UploadFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Progress progress = new Progress(stream.Length);
                UploadFileInfo file = new UploadFileInfo()
                {
                    FileName = Utility.GetThisName(item.CloudPath),
                    FilePath = item.UploadFile,
                    FileStreamReader = stream,
                    Filesize = stream.Length,
                    CreateTime = item.CreateTime,
                    ModifyTime = item.ModifyTime,
                    Offset = 0
                };
                fres = api.Upload(Utility.GetParentPathNormalized(item.CloudPath), file, (ProgressInfo info) =>
                {
                    // DoneSize is cumulative; Increase takes the difference, e.g. Done 4096 and
                    // DoneSize 10240 add 6144.
                    progress.Increase(info.DoneSize - progress.Done);
                    progress.GetMessage("");
                    progress.LastSendTime = DateTime.Now;
                    NotifyManager.Instance.UpdateProgress(progress, ssid, item.CloudPath, uploadID);
                });
            }
            if (!fres.Result)
            {
                // With no description, the message shows the status, e.g. "status -1" when the
                // call never answered.
                Retry(item, string.IsNullOrEmpty(fres.Description) ? "status " + fres.status : fres.Description);
                return;
            }

            DBUtil db = DBUtil.GetInstance(item.CustID);
            // The old cache copy is removed first so the move has a free target.
            if (LongFile.Exists(item.CacheFile))
                LongFile.Delete(item.CacheFile);
            LongFile.Move(item.UploadFile, item.CacheFile);
            // The cache row is replaced by the cloud's own item, and the cache file takes its
            // modify time; the row is dropped when no detail comes back.
            FuncResult<ObjItemBase> detail = api.GetDetail(item.CloudPath, false);
            if (detail.Result && detail.ObjValue != null)
            {
                db.SaveItem(detail.ObjValue);
                LongFile.SetLastWriteTime(item.CacheFile, detail.ObjValue.ModifyTime);
            }
            else
            {
                db.DeleteByPath(item.CloudPath);
            }
            LogUtil.LogInfo("Uploaded " + item.CloudPath);
        }
    }
}
