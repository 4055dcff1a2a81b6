/*
 * Watches chosen processes and server files until they close, keeping one watcher per key in a
 * shared concurrent dictionary. StartScan first drops watchers already flagged as cancelled. It
 * then splits pipe-separated process IDs and server paths. An ID whose running process matches a
 * configured Adobe name and has a known ProgID gets an AdobeCOM watcher keyed by process ID. A
 * path with a configured Office extension gets an OfficeFileIsClosed watcher keyed by the path's
 * hash code. Each new watcher starts with Scan right after insertion. StopScanAndClear asks every
 * watcher to cancel, waits briefly for each, then removes those that report cancelled.
 */
using TALRORO.Common.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace TALRORO.DriveMapping.Code.ActivatorClass
{
    public class ActivatorObjectHelper
    {

        /// <summary>
        /// Guards the lazy creation in Instance, so concurrent first calls construct only one
        /// helper.
        /// </summary>
        private static readonly object lockActivatorObjectHelper = new object();

        private static ActivatorObjectHelper instance = null;

        /// <summary>
        /// Every access takes the lock and returns the same object once it exists; the first access
        /// also runs the constructor, which loads the configured lists.
        /// </summary>
        public static ActivatorObjectHelper Instance
        {
            get
            {
                lock (lockActivatorObjectHelper)
                {
                    if (instance == null)
                    {
                        instance = new ActivatorObjectHelper();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Handed to every AdobeCOM and OfficeFileIsClosed watcher created here.
        /// </summary>
        private const int sleepSeconds = 15;
        /// <summary>
        /// These lists are filled once from settings by InitActivatorProcessNames; while a list is
        /// empty, nothing matches it.
        /// </summary>
        private List<String> activatorAdobeProcessNames = new List<String>();
        private List<String> activatorOfficeProcessNames = new List<String>();
        private List<String> activatorOfficeFileTypes = new List<string>();

        /// <summary>
        /// Keys are either an Adobe process ID or an Office path's string hash widened to long. An
        /// entry stays until its bCancelScan is true and ClearUnused runs.
        /// </summary>
        public ConcurrentDictionary<long, FileIsClosedBase> _activatorObjectDict = new ConcurrentDictionary<long, FileIsClosedBase>();

        public ActivatorObjectHelper()
        {
            InitActivatorProcessNames();
        }

        /// <summary>
        /// The two pipe-separated lists are paired by position: the path at index i is attributed
        /// to the ID at index i. For example, processIDs "120|340" with serverPaths "|\\srv\a.docx"
        /// checks both IDs for Adobe, and the one path uses ID 340.
        /// </summary>
        public void StartScan(String processIDs, String serverPaths)
        {
            // This runs before the early return, so even a call with no IDs removes finished
            // watchers.
            ClearUnused();

            if (String.IsNullOrEmpty(processIDs))
            {
                return;
            }

            // Empty segments, such as those from a trailing '|', are skipped below. A non-numeric
            // segment makes long.Parse throw out of StartScan, because this method has no try
            // block.
            List<String> idToList = processIDs.Split('|').ToList();
            // serverPaths must be non-null whenever processIDs is non-empty, since Split is called
            // on it.
            List<String> pathToList = serverPaths.Split('|').ToList();

            int i = 0;

            foreach (String eachId in idToList)
            {
                if (!String.IsNullOrEmpty(eachId))
                {
                    // Returns "" when no running process has the ID, which makes both checks below
                    // reject it.
                    string processName = GetProcessName(long.Parse(eachId));

                    LogUtil.LogInfo("[Activator] - check " + eachId + ", " + processName);

                    String strProgIDName = GetProgIDName(processName);

                    // A process qualifies only if its name is in the configured Adobe list and
                    // also maps to one of the three ProgIDs in GetProgIDName.
                    if (!String.IsNullOrEmpty(processName) && IsAdobeProcess(processName) && !String.IsNullOrEmpty(strProgIDName))
                    {
                        LogUtil.LogInfo("[Activator] - create ADOBE " + eachId + ", " + processName);
                        CreateAdobeCOM(long.Parse(eachId), strProgIDName);

                    }
                }

                i++;
            }

            // Reset so i indexes idToList in step with pathToList.
            i = 0;
            foreach (String eachPath in pathToList)
            {
                if (!String.IsNullOrEmpty(eachPath) && IsOfficeFileType(FileSystemUtil.GetFileExtension(eachPath)))
                {
                    LogUtil.LogInfo("[Activator] - create OFFICE " + eachPath);
                    // The ID list must be at least as long as the path list, and the matching
                    // entry must parse as a number.
                    CreateOffice(long.Parse(idToList[i]), eachPath);
                }

                i++;
            }
        }

        /// <summary>
        /// After CancelScan, each watcher is polled every 100 ms until bCancelScan turns true.
        /// Polling stops once count exceeds 20, which is 21 sleeps or about 2.1 s per watcher.
        /// Watchers still not flagged are left in the dictionary by ClearUnused.
        /// </summary>
        public void StopScanAndClear()
        {
            foreach (var eachValueObj in _activatorObjectDict)
            {
                FileIsClosedBase eachScanObj = eachValueObj.Value;

                eachScanObj.CancelScan();

                int count = 0;
                while (!eachScanObj.bCancelScan)
                {
                    Thread.Sleep(100);
                    count++;
                    if (count > 20)
                        break;
                }
            }

            ClearUnused();
        }

        /// <summary>
        /// Removes every entry whose watcher reports bCancelScan; any exception is logged and
        /// swallowed, so callers continue.
        /// </summary>
        private void ClearUnused()
        {
            try
            {
                // Keys are gathered in a first pass and removed in a second.
                List<long> toBeRemoved = new List<long>();

                foreach (var eachValueObj in _activatorObjectDict)
                {
                    FileIsClosedBase eachScanObj = eachValueObj.Value;

                    if (eachScanObj.bCancelScan)
                        toBeRemoved.Add(eachValueObj.Key);
                }

                foreach (long each in toBeRemoved)
                {
                    FileIsClosedBase outValue = null;
                    _activatorObjectDict.TryRemove(each, out outValue);
                }
            }
            catch (System.Exception e)
            {
                LogUtil.LogError("[Activator] - " + e.Message + ", " + e.StackTrace);
            }
        }

        /// <summary>
        /// Check the process is support by Adobe COM API.
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        private bool IsAdobeProcess(String processName)
        {
            if (String.IsNullOrEmpty(processName))
            {
                return false;
            }

            // Process.ProcessName carries no extension, so ".exe" is appended (e.g. "Photoshop"
            // becomes "Photoshop.exe"). The configured names are then compared ignoring case.
            if (!processName.EndsWith(".exe"))
            {
                processName = processName + ".exe";
            }

            foreach (String _procName in activatorAdobeProcessNames)
            {
                if (String.Compare(processName, _procName, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check the process is support by Office API.
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        private bool IsOfficeProcess(String processName)
        {
            if (String.IsNullOrEmpty(processName))
            {
                return false;
            }

            // Same normalisation and case-insensitive match as IsAdobeProcess, but against the
            // Office process list.
            if (!processName.EndsWith(".exe"))
            {
                processName = processName + ".exe";
            }

            foreach (String _procName in activatorOfficeProcessNames)
            {
                if (String.Compare(processName, _procName, true) == 0)
                {
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// Check the Extension is support by Office function.
        /// </summary>
        /// <param name="fileExtension"></param>
        /// <returns></returns>
        private bool IsOfficeFileType(String fileExtension)
        {
            if (String.IsNullOrEmpty(fileExtension))
            {
                return false;
            }

            // Configured entries must be in the same form FileSystemUtil.GetFileExtension returns;
            // the comparison ignores case.
            foreach (String _office in activatorOfficeFileTypes)
            {
                if (String.Compare(fileExtension, _office, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// If a running watcher already exists for this path, nothing happens, so a file reported
        /// on every scan keeps a single watcher. A cancelled watcher is replaced by a fresh one.
        /// Exceptions are logged, not rethrown.
        /// </summary>
        private void CreateOffice(long processID, String serverPath)
        {
            try
            {
                // string.GetHashCode yields an int widened to long. The same path text gives the
                // same key within a run, but paths that differ only in case give different keys.
                long serverPathHash = serverPath.GetHashCode();

                FileIsClosedBase outObj = null;

                if (_activatorObjectDict.TryGetValue(serverPathHash, out outObj))
                {
                    LogUtil.LogInfo(String.Format("[Activator Office] - Exists: {0}, {1}, {2}", serverPathHash, processID, serverPath));

                    FileIsClosedBase eachObj = (FileIsClosedBase)outObj;
                    if (eachObj.bCancelScan)
                    {
                        FileIsClosedBase _tObj = null;
                        // Only the caller whose TryRemove succeeds creates the replacement, so two
                        // threads cannot both re-add for one key.
                        if (_activatorObjectDict.TryRemove(serverPathHash, out _tObj))
                        {
                            LogUtil.LogInfo(String.Format("[Activator Office] - Re-add: {0}, {1}, {2}", serverPathHash, processID, serverPath));

                            FileIsClosedBase eObj = new OfficeFileIsClosed(sleepSeconds, processID, serverPath, serverPathHash);
                            _activatorObjectDict.TryAdd(serverPathHash, eObj);
                            eObj.Scan();
                        }

                    }
                }
                else
                {
                    LogUtil.LogInfo(String.Format("[Activator Office] - Add: {0}, {1}, {2}", serverPathHash, processID, serverPath));

                    FileIsClosedBase eObj = new OfficeFileIsClosed(sleepSeconds, processID, serverPath, serverPathHash);
                    _activatorObjectDict.TryAdd(serverPathHash, eObj);
                    eObj.Scan();
                }
            }
            catch (System.Exception e)
            {
                LogUtil.LogError("[Activator Office] - " + e.Message + ", " + e.StackTrace);
            }
        }

        /// <summary>
        /// Same exists/cancelled/re-add pattern as CreateOffice, keyed by process ID and passing
        /// the ProgID to the watcher.
        /// </summary>
        private void CreateAdobeCOM(long processID, String strProgIDName)
        {
            try
            {
                FileIsClosedBase outObj = null;

                if (_activatorObjectDict.TryGetValue(processID, out outObj))
                {
                    LogUtil.LogInfo(String.Format("[Activator Adobe] - Exists: {0}, {1}", processID, strProgIDName));

                    FileIsClosedBase eachObj = (FileIsClosedBase)outObj;
                    if (eachObj.bCancelScan)
                    {
                        FileIsClosedBase _tObj = null;
                        if (_activatorObjectDict.TryRemove(processID, out _tObj))
                        {
                            LogUtil.LogInfo(String.Format("[Activator Adobe] - Re-add: {0}, {1}", processID, strProgIDName));

                            FileIsClosedBase eObj = new AdobeCOM(processID, sleepSeconds, strProgIDName);
                            _activatorObjectDict.TryAdd(processID, eObj);
                            eObj.Scan();
                        }

                    }
                }
                else
                {
                    LogUtil.LogInfo(String.Format("[Activator Adobe] - Add: {0}, {1}", processID, strProgIDName));

                    FileIsClosedBase eObj = new AdobeCOM(processID, sleepSeconds, strProgIDName);
                    _activatorObjectDict.TryAdd(processID, eObj);
                    eObj.Scan();
                }
            }
            catch (System.Exception e)
            {
                LogUtil.LogError("[Activator Adobe] - " + e.Message + ", " + e.StackTrace);
            }
        }

        /// <summary>
        /// Init activator process names and office file types from the dictionary settings.
        /// </summary>
        private void InitActivatorProcessNames()
        {
            // Each list loads only while empty. A missing or empty setting leaves its list empty.
            // A value "a.exe|b.exe" becomes two entries.
            if (activatorAdobeProcessNames.Count == 0)
            {
                String strProcessNames = DictUtil.GetValue("ActivatorAdobeProcessNames");

                if (!String.IsNullOrEmpty(strProcessNames))
                {
                    activatorAdobeProcessNames = strProcessNames.Split('|').ToList();
                    LogUtil.LogInfo("[Activator] - Activator Adobe process names: " + strProcessNames);
                }
            }

            if (activatorOfficeProcessNames.Count == 0)
            {
                String strProcessNames = DictUtil.GetValue("ActivatorOfficeProcessNames");

                if (!String.IsNullOrEmpty(strProcessNames))
                {
                    activatorOfficeProcessNames = strProcessNames.Split('|').ToList();
                    LogUtil.LogInfo("[Activator] - Activator Office process names: " + strProcessNames);
                }
            }

            if (activatorOfficeFileTypes.Count == 0)
            {
                // The key name is used exactly as it stands in the settings.
                String strOfficeFileTypes = DictUtil.GetValue("ActivatorOfficeFileTyps");

                if (!String.IsNullOrEmpty(strOfficeFileTypes))
                {
                    activatorOfficeFileTypes = strOfficeFileTypes.Split('|').ToList();
                    LogUtil.LogInfo("[Activator] - Activator Office file types: " + strOfficeFileTypes);
                }
            }
        }

        private String GetProcessName(long processID)
        {
            // Linear search over all processes; a process that has exited by now yields "".
            Process[] ps = System.Diagnostics.Process.GetProcesses();
            foreach (Process p in ps)
            {
                if (p.Id == processID)
                {
                    return p.ProcessName;
                }
            }

            return "";
        }

        private String GetProgIDName(String processName)
        {
            if (String.IsNullOrEmpty(processName))
            {
                return "";
            }

            if (!processName.EndsWith(".exe"))
            {
                processName = processName + ".exe";
            }

            String progIDName = "";

            // This match is case-sensitive, unlike IsAdobeProcess. "photoshop.exe" gets "" and is
            // therefore never watched.
            switch (processName)
            {
                case "Photoshop.exe":
                    progIDName = "Photoshop.Application";
                    break;
                case "InDesign.exe":
                    progIDName = "InDesign.Application";
                    break;
                case "Illustrator.exe":
                    progIDName = "Illustrator.Application";
                    break;
            }

            return progIDName;
        }
    }
}
