/*
 * Runs logoff cleanup on a background thread, one run at a time. StartCleanup claims the running
 * flag, opens LogoffGate and starts the thread. RunCleanup then stops all transfers, waits briefly
 * for the keep-alive producer to go idle and calls the optional EXECUTE.LogoffCleanupHandler.
 * After that it unlocks this user's locks on the server, clears LockManager, deletes pending sync
 * items from the local DB and the queue, and blanks the session ID. Each step has its own
 * try/catch, so one failing step does not stop the later ones. Nothing in this class closes the
 * gate again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Command;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Notify;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// 注销清理：停传输、清Undone上传(DB+队列)、解锁并清空LockManager。
    /// 用独立线程执行。
    /// </summary>
    public static class LogoffCleaner
    {
        private static int running = 0;  // 原子标记：只允许一个注销清理同时运行

        public static void StartCleanup(ConstructDataSet dataSet, long customerID, string winSSID)
        {
            // Sets running to 1 only when it was 0. A second call during a run returns here
            // without opening the gate or starting a thread.
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            {
                LogUtil.LogInfo("[LogoffCleanup] - A cleanup is already running; skip.");
                return;
            }

            // 关闭注销门：保活线程此后不再产生脏操作
            LogoffGate.EnterCleanup();

            // The gate is already open when StartCleanup returns, before the thread has done
            // anything.
            Thread thread = new Thread(() =>
            {
                try
                {
                    RunCleanup(dataSet, customerID, winSSID);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("[LogoffCleanup] - " + ex.Message + " --- " + ex.StackTrace);
                }
                finally
                {
                    // Reset in finally so a later logoff can run again even after RunCleanup
                    // throws.
                    Interlocked.Exchange(ref running, 0);
                }
            });

            // A background thread does not keep the process alive if the process exits
            // mid-cleanup.
            thread.IsBackground = true;
            thread.Name = "LogoffCleanup";
            thread.Start();
        }

        private static void RunCleanup(ConstructDataSet dataSet, long customerID, string winSSID)
        {
            DateTime start = DateTime.Now;
            LogUtil.LogInfo(string.Format("[LogoffCleanup] - Start. custID={0}, ssid={1}", customerID, winSSID));

            try
            {
                // 注销时清空所有传输：同一客户端可能有多个上传/下载并发，
                // 注销不应依赖精确分类判断。
                NotifyManager.Instance.StopAllTransfers();
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[LogoffCleanup] - StopAllTransfers failed. " + ex.Message);
            }

            // Runs after transfers are stopped and before any lock or queue state is touched, so
            // the producer's current round can finish first. After 7 s, cleanup goes on
            // regardless.
            WaitProducerIdle(7000);

            try
            {
                if (WebDAVProxyCore.Command.EXECUTE.LogoffCleanupHandler != null)
                    WebDAVProxyCore.Command.EXECUTE.LogoffCleanupHandler(customerID);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[LogoffCleanup] - FileLockingManager cleanup failed. " + ex.Message + " --- " + ex.StackTrace);
            }

            // 1) 解锁 LockManager 中本机持有的文件 & 清空整个 LockManager 状态
            int lockManagerUnlocked = 0;
            try
            {
                // Must run before ClearAllForLogoff below, because it reads the self-owned paths
                // from LockManager.
                lockManagerUnlocked = UnlockLockManagerFiles(customerID);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[LogoffCleanup] - UnlockLockManagerFiles failed. " + ex.Message);
            }
            // Sits outside any try and is reached even when unlocking failed, so local lock state
            // is dropped either way.
            LockManager.ClearAllForLogoff();

            // 2) 清 Undone 待传（DB + 队列）
            int pendingFromDB = 0, clearedFromQueue = 0;
            try
            {
                pendingFromDB = DeletePendingSyncItemsFromDB(customerID);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[LogoffCleanup] - Delete pending sync items failed. " + ex.Message);
            }
            try
            {
                clearedFromQueue = QueueThread.Singleton.ClearQueueForLogoff();
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[LogoffCleanup] - Clear queue failed. " + ex.Message);
            }

            // 3) 清会话，避免后续干脏活
            dataSet.sessionID = "";

            // Counts stay 0 for steps that failed or were skipped.
            LogUtil.LogInfo(string.Format("[LogoffCleanup] - Finished in {0:0.#}s. ",
                DateTime.Now.Subtract(start).TotalSeconds) +
                string.Format("lockMgrUnlocked={0}, queueCleared={1}, dbPendingCleared={2}.",
                lockManagerUnlocked, clearedFromQueue, pendingFromDB));
        }

        /// <summary>等"保活线程"把当前这一轮处理做完再继续清理，最多等待 timeoutMs 毫秒。
        /// 只等"保活线程"一个线程（producerBusy）。</summary>
        private static void WaitProducerIdle(int timeoutMs = 7000)
        {
            DateTime start = DateTime.Now;
            // Polls every 100 ms; with the default 7000 ms that is about 70 checks at most.
            while (LogoffGate.IsProducerBusy && DateTime.Now.Subtract(start).TotalMilliseconds < timeoutMs)
            {
                Thread.Sleep(100);
            }
            if (LogoffGate.IsProducerBusy)
            {
                LogUtil.LogInfo("[LogoffCleanup] - The monitor thread is still busy after timeout; continue cleanup anyway.");
            }
        }

        /// <summary>遍历 LockManager 中 LockOwner==当前用户名的条目，逐项 UNLOCK。</summary>
        private static int UnlockLockManagerFiles(long customerID)
        {
            // A non-positive customer ID skips unlocking and reports 0.
            if (customerID <= 0)
            {
                return 0;
            }
            string userName = string.Empty;
            if (WellaNoSystem.Instance.Customer != null)
            {
                userName = WellaNoSystem.Instance.Customer.Username;
            }

            // If no customer is signed in, the user name stays empty and GetSelfLockedPaths
            // returns an empty list, so nothing is unlocked. The paths returned are LockManager's
            // normalised keys.
            List<string> paths = LockManager.GetSelfLockedPaths(customerID, userName);
            if (paths.Count == 0)
            {
                return 0;
            }

            int unlocked = 0;
            SvcAPIUtil svcAPIUtil = new SvcAPIUtil(customerID);
            foreach (string path in paths)
            {
                try
                {
                    // Makes one server call per path. A failing path is logged and the loop goes
                    // on, and only calls with Result true are counted.
                    FuncResult<LockItemInfo> fr = svcAPIUtil.APIEditLockUnlockFileEx("unlock", path, "W", "E", 0,
                        "", "", "true");
                    if (fr.Result)
                    {
                        unlocked++;
                    }
                    LogUtil.LogInfo(string.Format("[LogoffCleanup] - Unlock (LockManager) {0}: result={1}, status={2}", path, fr.Result, fr.status));
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("[LogoffCleanup] - Unlock (LockManager) " + path + " failed. " + ex.Message);
                }
            }
            return unlocked;
        }

        /// <summary>注销时把本地 DB 里所有未完成同步项删掉。</summary>
        private static int DeletePendingSyncItemsFromDB(long customerID)
        {
            if (customerID <= 0)
            {
                return 0;
            }

            DBUtil dbUtil = new DBUtil(customerID);
            FuncResult<List<ObjItemBase>> frtUndone = dbUtil.GetAllSyncItemsFromDB();
            int deleted = 0;
            // A failed query or a null item list deletes nothing and returns 0.
            if (frtUndone.Result && frtUndone.ObjValue != null)
            {
                foreach (ObjItemBase objItem in frtUndone.ObjValue)
                {
                    try
                    {
                        FuncResult<int> fr = dbUtil.DeleteByPathWithStrict(objItem.ObjPath);
                        // Adds the row count each delete reports; zero or negative counts add
                        // nothing. The total is therefore rows deleted, not items visited.
                        if (fr.ObjValue > 0)
                        {
                            deleted += fr.ObjValue;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError("[LogoffCleanup] - Delete pending item " + objItem.ObjPath + " failed. " + ex.Message);
                    }
                }
            }
            return deleted;
        }
    }
}
