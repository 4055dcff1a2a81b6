using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DataContract.Command;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using LogUtil = WebDAVProxyCore.Util.LogUtil;
using StringUtil = TALRORO.Common.Util.StringUtil;
using DictUtil = TALRORO.Common.Util.DictUtil;

namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    /// <summary>
    /// Locks a file on the cloud while a local application has it open from a mapped drive, and
    /// unlocks it once the application has closed it. Opens are seen through the kernel file
    /// events (ETW); each one is filtered by file type (AutoLockFileType of the session), by
    /// process (blacklist, whitelist, apps associated with the type) and then locked through the
    /// cloud API. A monitor thread unlocks the files of processes that have exited.
    /// </summary>
    public class FileLockingManager
    {
        #region members
        /// <summary>
        /// A closed file stays locked this long, so the save the application makes while
        /// closing still counts as the lock holder's (PUT skips its conflict check).
        /// </summary>
        private const int unlockDelaySeconds = 3;
        /// <summary>
        /// A lock is refreshed on the cloud when it has less than this left.
        /// </summary>
        private const int refreshBeforeSeconds = 300;
        private const int maxUnlockRetry = 3;
        private const int monitorIntervalMS = 1000;

        /// <summary>
        /// "\127.&lt;ssid&gt;.a.b[@SSL][@port]\[DavWWWRoot\]&lt;path&gt;" inside the name of a file on a
        /// mapped drive, in UNC or kernel form.
        /// </summary>
        private static readonly Regex mappedDrivePath = new Regex(@"\\(127\.(\d{1,3})\.\d{1,3}\.\d{1,3})(?:@SSL)?(?:@\d+)?(?:\\DavWWWRoot)?(\\.*)$", RegexOptions.IgnoreCase);

        private readonly object syncRoot = new object();
        private FilterEventHelper filterEventHelper = new FilterEventHelper();
        private EnumerationProcessHelper enumerationProcessHelper = new EnumerationProcessHelper();
        /// <summary>
        /// Extensions whose "defaultpro_&lt;ext&gt;" whitelist has been read from the settings.
        /// </summary>
        private HashSet<string> whitelistLoaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // key: customer ID + "|" + server path (lower case)
        private Dictionary<string, HeldLock> lockedFiles = new Dictionary<string, HeldLock>();
        private Dictionary<string, PendingUnlockInfo> pendingUnlocks = new Dictionary<string, PendingUnlockInfo>();
        private Dictionary<string, LockByOtherInfo> lockByOtherFiles = new Dictionary<string, LockByOtherInfo>();

        private TraceEventSession session;
        private Thread eventThread;
        private Thread monitorThread;
        private volatile bool bStop;
        #endregion

        /// <summary>
        /// A lock this service holds, with the customer and Windows session it belongs to.
        /// </summary>
        private class HeldLock
        {
            public LockInfo Info;
            public long CustomerID;
            public string SSID;
        }

        #region start and stop
        public void StartMonitoring()
        {
            if (monitorThread != null)
                return;
            bStop = false;
            filterEventHelper.InitBlacklist();
            filterEventHelper.ResetWhitelist();
            WebDAVProxyCore.Command.EXECUTE.LockedFileIsClosedHandler = LockedFileIsClosed;
            WebDAVProxyCore.Command.EXECUTE.LogoffCleanupHandler = LogoffCleanup;

            eventThread = new Thread(WatchKernelFileEvents);
            eventThread.IsBackground = true;
            eventThread.Name = "FileLockingEvents";
            eventThread.Start();

            monitorThread = new Thread(WatchLockedFiles);
            monitorThread.IsBackground = true;
            monitorThread.Name = "FileLockingMonitor";
            monitorThread.Start();
            LogUtil.LogInfo("FileLockingManager started.");
        }

        /// <summary>
        /// Stops the event session and the monitor thread; locks held stay on the cloud until
        /// they expire.
        /// </summary>
        public void StopMonitoring()
        {
            bStop = true;
            TraceEventSession running = session;
            session = null;
            try
            {
                if (running != null)
                    running.Dispose();
            }
            catch (Exception ex)
            {
                GC.SuppressFinalize(running);
                LogUtil.LogError("FileLockingManager stop: " + ex.Message);
            }
            if (monitorThread != null)
                monitorThread.Join(monitorIntervalMS * 5);
            monitorThread = null;
            LogUtil.LogInfo("FileLockingManager stopped.");
        }
        #endregion

        #region kernel file events
        private void WatchKernelFileEvents()
        {
            try
            {
                RunKernelSession();
            }
            catch (Exception ex)
            {
                // No ETW here (not Windows, or not elevated): the service goes on without
                // automatic locking.
                LogUtil.LogError("FileLockingManager: kernel file events are not available, automatic file locking is off. " + ex.GetType().Name + ": " + ex.Message);
                // A session that never started must not be stopped by its finalizer (that call
                // fails the same way, on the finalizer thread).
                if (session != null)
                    GC.SuppressFinalize(session);
                session = null;
            }
        }

        private void RunKernelSession()
        {
            session = new TraceEventSession(KernelTraceEventParser.KernelSessionName);
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.FileIOInit | KernelTraceEventParser.Keywords.FileIO);
            session.Source.Kernel.FileIOCreate += data =>
            {
                // Cheap test first: the event thread must keep up with every file open of the
                // machine.
                if (data.FileName == null || !mappedDrivePath.IsMatch(data.FileName))
                    return;
                // Processes started before the session have no name in the events.
                string processName = string.IsNullOrEmpty(data.ProcessName) ? Path.GetFileNameWithoutExtension(filterEventHelper.GetPathOfExecutable(data.ProcessID)) : data.ProcessName;
                CFileIOCreateTraceData trace = new CFileIOCreateTraceData(data.FileName, data.ProcessID, processName,
                    data.OpcodeName, data.CreateOptions.ToString(), data.ShareAccess.ToString(), data.FileAttributes.ToString(),
                    OBRAZOFileIOEvent.Create, (ulong)data.FileObject);
                ThreadPool.QueueUserWorkItem(state => HandleFileIOEvent(trace));
            };
            LogUtil.LogInfo("FileLockingManager: kernel file events session started.");
            session.Source.Process();
        }
        #endregion

        #region file opened
        /// <summary>
        /// One file open seen for a process: locks the file on the cloud when its type is locked
        /// automatically and the process is one that edits it.
        /// </summary>
        public void HandleFileIOEvent(CFileIOCreateTraceData data)
        {
            try
            {
                if (LogoffGate.IsCleaning || data == null || string.IsNullOrEmpty(data.FileName) || string.IsNullOrEmpty(data.ProcessName))
                    return;
                Match match = mappedDrivePath.Match(data.FileName);
                if (!match.Success)
                    return;
                string host = match.Groups[1].Value;
                string ssid = match.Groups[2].Value;
                string requestPath = match.Groups[3].Value.Replace("\\", "/");
                string fileExtension = FileSystemUtil.GetFileExtension(requestPath);

                // One event at a time: the filter helpers are not thread-safe.
                lock (syncRoot)
                {
                    ConstructDataSet dataSet = ConstructDataSet.GetDataSetByWinSSID(ssid) ?? new ConstructDataSet(ssid);
                    if (!Utility.AllowToLockFile(fileExtension, dataSet))
                        return;
                    if (filterEventHelper.IsProcessInBlacklist(data.ProcessName))
                    {
                        LogUtil.LogInfo("FileLockingManager: " + data.ProcessName + " is in the blacklist, skip " + requestPath);
                        return;
                    }
                    if (!IsEditingProcess(data.ProcessName, fileExtension, data.ProcessID))
                        return;

                    SecurityToken token = null;
                    long custID = SecurityToken.CheckSecureCode(host, ref token) ? token.CustomerID : 0;
                    if (string.IsNullOrEmpty(dataSet.sessionID))
                        dataSet.login();
                    if (custID <= 0)
                        custID = dataSet.customerID;
                    if (custID <= 0)
                    {
                        LogUtil.LogError("FileLockingManager: no customer for " + host + ", cannot lock " + requestPath);
                        return;
                    }
                    TryLock(custID, ssid, new CloudStorageProvider(custID).GetFullPath(requestPath), data);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("FileLockingManager: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Whitelisted for the type in Settings.ini ("defaultpro_docx=winword.exe|..."), or an
        /// application Windows associates with the type.
        /// </summary>
        private bool IsEditingProcess(string processName, string fileExtension, int processID)
        {
            string ext = fileExtension.TrimStart('.');
            if (whitelistLoaded.Add(ext))
                filterEventHelper.AddWhitelist("defaultpro_" + ext, StringUtil.StrToStrArray(DictUtil.GetValue("defaultpro_" + ext), "|"));
            if (filterEventHelper.IsProcessInWhitelist(processName, ext, processID))
                return true;
            try
            {
                string exeName = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName : processName + ".exe";
                return enumerationProcessHelper.FindProccess(exeName, fileExtension, filterEventHelper.GetPathOfExecutable(processID));
            }
            catch (Exception ex)
            {
                LogUtil.LogError("FileLockingManager: associated apps of " + fileExtension + " unknown. " + ex.Message);
                return false;
            }
        }

        private void TryLock(long custID, string ssid, string serverPath, CFileIOCreateTraceData data)
        {
            string key = custID + "|" + serverPath.ToLower();
            HeldLock held;
            if (lockedFiles.TryGetValue(key, out held))
            {
                // Opened again, maybe by a new process, before the unlock of the last close.
                if (held.Info.IsLockerFileClosed || filterEventHelper.ProcessIsClosed(held.Info.ProcessID))
                {
                    held.Info.ProcessID = data.ProcessID;
                    held.Info.ProcessName = data.ProcessName;
                    held.Info.IsLockerFileClosed = false;
                    pendingUnlocks.Remove(key);
                }
                return;
            }
            if (lockByOtherFiles.ContainsKey(key))
                return;

            FuncResult<LockItemInfo> fres = new SvcAPIUtil(custID).APIEditLockUnlockFileEx("lock", serverPath, "W", "E", 0, "", "", "true");
            LockItemInfo item = fres.ObjValue;
            if (fres.Result && item != null)
            {
                LockInfo info = new LockInfo(serverPath, data.ProcessName, data.ProcessID, data.FileName);
                info.IsLocked = true;
                info.FileOwner = item.LockOwner;
                info.LockBy = item.LockOwner;
                info.LockTime = item.LockTime.ToLocalTime();
                info.ExpirationTime = item.ExpirationTime.ToLocalTime();
                lockedFiles[key] = new HeldLock() { Info = info, CustomerID = custID, SSID = ssid };
                LockManager.AddLockOpeningIO(serverPath, data.ProcessName);
                LogUtil.LogInfo(string.Format("FileLockingManager: locked {0} for {1} ({2})", serverPath, data.ProcessName, data.ProcessID));
                Notify(ssid, TransferAction.LockOwner, serverPath, data.FileName, item.LockOwner, item.LockOwner, info.LockTime, info.ExpirationTime);
                SendMonitoringList(ssid);
            }
            else if (fres.status == 4 && item != null)
            {
                LockByOtherInfo other = new LockByOtherInfo(serverPath, item.LockOwner, item.LockOwner, data.FileName,
                    item.LockTime.ToLocalTime(), item.ExpirationTime.ToLocalTime(), data.ProcessID, data.ProcessName);
                lockByOtherFiles[key] = other;
                LogUtil.LogInfo("FileLockingManager: " + serverPath + " is locked by " + item.LockOwner);
                Notify(ssid, TransferAction.LockByOther, serverPath, data.FileName, item.LockOwner, item.LockOwner, other.LockTime, other.ExpirationTime);
                other.IsNotify = true;
            }
            else
            {
                LogUtil.LogError(string.Format("FileLockingManager: lock {0} failed, status={1} {2}", serverPath, fres.status, fres.Description));
            }
        }
        #endregion

        #region file closed
        /// <summary>
        /// EXECUTE LOCKEDFILEISCLOSED from the desktop app: "&lt;pid&gt;|&lt;serverPath&gt;|...". The
        /// paths named (all of the process's when none) are unlocked.
        /// </summary>
        public void LockedFileIsClosed(string body)
        {
            string[] parts = (body ?? "").Split('|');
            int processID = StringUtil.StrToInt(parts[0], 0);
            List<string> paths = parts.Skip(1).Where(p => !string.IsNullOrEmpty(p)).Select(p => p.Replace("/", "\\")).ToList();
            // The Adobe watcher lists the documents still open ("pid|a|b|", ending in '|'); the
            // Office watcher names the one just closed ("pid|a").
            bool stillOpenList = body != null && body.EndsWith("|");
            lock (syncRoot)
            {
                foreach (KeyValuePair<string, HeldLock> pair in lockedFiles)
                {
                    LockInfo info = pair.Value.Info;
                    if (info.ProcessID == processID && !info.IsLockerFileClosed
                        && (paths.Count == 0 || paths.Any(p => string.Compare(p, info.ServerPath, true) == 0) != stillOpenList))
                    {
                        SetClosed(pair.Key, info);
                    }
                }
            }
        }

        private void SetClosed(string key, LockInfo info)
        {
            info.IsLockerFileClosed = true;
            pendingUnlocks[key] = new PendingUnlockInfo() { ServerPath = info.ServerPath, FileName = info.UNCPath, LastCloseTime = DateTime.Now };
            LogUtil.LogInfo("FileLockingManager: " + info.ServerPath + " is closed by " + info.ProcessName);
        }

        /// <summary>
        /// Monitor thread: marks the files of exited processes closed, unlocks closed files,
        /// refreshes locks before they expire and forgets other users' locks that no process
        /// waits for. Logoff cleanup waits while a round is busy.
        /// </summary>
        private void WatchLockedFiles()
        {
            while (!bStop)
            {
                Thread.Sleep(monitorIntervalMS);
                LogoffGate.SetProducerBusy(true);
                try
                {
                    if (!LogoffGate.IsCleaning)
                    {
                        lock (syncRoot)
                        {
                            CheckLockedFiles();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("FileLockingManager monitor: " + ex.Message + " " + ex.StackTrace);
                }
                finally
                {
                    LogoffGate.SetProducerBusy(false);
                }
            }
        }

        private void CheckLockedFiles()
        {
            foreach (KeyValuePair<string, HeldLock> pair in lockedFiles.ToList())
            {
                LockInfo info = pair.Value.Info;
                if (!info.IsLockerFileClosed && filterEventHelper.ProcessIsClosed(info.ProcessID))
                {
                    SetClosed(pair.Key, info);
                }
                else if (!info.IsLockerFileClosed && (info.ExpirationTime - DateTime.Now).TotalSeconds < refreshBeforeSeconds)
                {
                    FuncResult<LockItemInfo> fres = new SvcAPIUtil(pair.Value.CustomerID).APIEditLockUnlockFileEx("refresh", info.ServerPath, "W", "E", 0, "", "", "true");
                    if (fres.Result && fres.ObjValue != null)
                        info.ExpirationTime = fres.ObjValue.ExpirationTime.ToLocalTime();
                }
            }

            foreach (KeyValuePair<string, PendingUnlockInfo> pair in pendingUnlocks.ToList())
            {
                if ((DateTime.Now - pair.Value.LastCloseTime).TotalSeconds >= unlockDelaySeconds)
                    Unlock(pair.Key);
            }

            foreach (KeyValuePair<string, LockByOtherInfo> pair in lockByOtherFiles.ToList())
            {
                if (filterEventHelper.ProcessIsClosed(pair.Value.CurrentProcessID) || pair.Value.ExpirationTime < DateTime.Now)
                    lockByOtherFiles.Remove(pair.Key);
            }
        }

        private void Unlock(string key)
        {
            HeldLock held;
            if (!lockedFiles.TryGetValue(key, out held))
            {
                pendingUnlocks.Remove(key);
                return;
            }
            LockInfo info = held.Info;
            FuncResult<LockItemInfo> fres = new SvcAPIUtil(held.CustomerID).APIEditLockUnlockFileEx("unlock", info.ServerPath, "W", "E", 0, "", "", "true");
            // Status 3: the lock is gone already (expired, or unlocked elsewhere).
            if (fres.Result || fres.status == 3 || ++info.RetryCount > maxUnlockRetry)
            {
                lockedFiles.Remove(key);
                pendingUnlocks.Remove(key);
                LockManager.RemoveLockOpeningIO(info.ServerPath);
                info.IsLocked = false;
                LogUtil.LogInfo(string.Format("FileLockingManager: unlock {0}: result={1}, status={2}", info.ServerPath, fres.Result, fres.status));
                Notify(held.SSID, TransferAction.UnlockOwner, info.ServerPath, info.UNCPath, info.FileOwner, info.LockBy, info.LockTime, info.ExpirationTime);
            }
        }

        /// <summary>
        /// EXECUTE.LogoffCleanupHandler: the customer logs off, so its locks go now.
        /// </summary>
        public void LogoffCleanup(long customerID)
        {
            lock (syncRoot)
            {
                foreach (KeyValuePair<string, HeldLock> pair in lockedFiles.ToList())
                {
                    if (pair.Value.CustomerID == customerID)
                    {
                        new SvcAPIUtil(customerID).APIEditLockUnlockFileEx("unlock", pair.Value.Info.ServerPath, "W", "E", 0, "", "", "true");
                        lockedFiles.Remove(pair.Key);
                        pendingUnlocks.Remove(pair.Key);
                    }
                }
                foreach (string key in lockByOtherFiles.Keys.Where(k => k.StartsWith(customerID + "|")).ToList())
                {
                    lockByOtherFiles.Remove(key);
                }
            }
            LogUtil.LogInfo("FileLockingManager: logoff cleanup done for " + customerID);
        }
        #endregion

        #region notify the desktop app
        private void Notify(string ssid, TransferAction action, string serverPath, string uncPath, string owner, string lockBy, DateTime lockTime, DateTime expirationTime)
        {
            LockUnlockMessage msg = new LockUnlockMessage();
            msg.Action = action;
            msg.Message = action + " " + serverPath;
            msg.LableNames = "File Name:|File Path:|Locked by:|Lock Time:";
            msg.LabelDetails = Utility.GetThisName(serverPath) + "|" + uncPath + "|" + lockBy + "|" + lockTime;
            msg.ServerPath = serverPath;
            msg.UNCPath = uncPath;
            msg.FileOwner = owner;
            msg.LockedBy = lockBy;
            msg.LockTime = lockTime;
            msg.ExpirationTime = expirationTime;
            NotifyManager.Instance.SendAsyncWithSSID(ssid, msg);
        }

        /// <summary>
        /// Tells the desktop app which processes hold which locked files, so it can watch them
        /// close ("pid|pid", "path|path").
        /// </summary>
        private void SendMonitoringList(string ssid)
        {
            List<LockInfo> open = lockedFiles.Values.Where(h => h.SSID == ssid && !h.Info.IsLockerFileClosed).Select(h => h.Info).ToList();
            ServiceMonitoringMessage msg = new ServiceMonitoringMessage();
            msg.processIDs = string.Join("|", open.Select(i => i.ProcessID.ToString()));
            msg.ServerPaths = string.Join("|", open.Select(i => i.ServerPath));
            NotifyManager.Instance.SendAsyncWithSSID(ssid, msg);
        }
        #endregion
    }
}
