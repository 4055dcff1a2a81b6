/*
 * Watches a desktop application's COM automation object while a given process is still running,
 * and reports that application's open documents to a proxy server. FileIsClosedBase.Scan checks
 * that the process exists, resolves the ProgID to a COM type and creates an instance. It then
 * calls CheckCOMObject every _sleepSeconds until cancellation is requested or the check returns
 * false, and finally releases the COM object. Every exit from Scan, including a failed setup, sets
 * bCancelScan to true. AdobeCOM overrides the check to send each open document's server path,
 * together with the process id, as a LOCKEDFILEISCLOSED remote call, and CancelScan lets another
 * thread stop the loop.
 */
using TALRORO.Common.Util;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using TALRORO.DriveMapping.Code.WebDAV;
using System.Collections.Concurrent;

namespace TALRORO.DriveMapping.Code.ActivatorClass
{
    public class FileIsClosedBase
    {
        private Type appType;
        private string progIDName;
        private dynamic comObject;
        protected CancellationTokenSource cancellationSource;
        private CancellationToken cancellation;
        private long _processID;
        private int _sleepSeconds;
        public bool bCancelScan = false;

        public string ProgIDName { get => progIDName; set => progIDName = value; }
        public dynamic COMObject { get => comObject; set => comObject = value; }

        /// <summary>
        /// For watchers that keep their own process id and pause (OfficeFileIsClosed).
        /// </summary>
        public FileIsClosedBase() : this(null, 0, 0)
        {
        }

        public FileIsClosedBase(string progressID, int sleepSeconds, long processID)
        {
            progIDName = progressID;
            _sleepSeconds = sleepSeconds;
            _processID = processID;

            // A default CancellationToken never cancels, so the linked source is cancelled only
            // through its own Cancel call in CancelScan.
            cancellation = new CancellationToken();
            cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellation);
        }

        public virtual bool CheckCOMObject()
        {
            return true;
        }

        /// <summary>
        /// Does a linear search of all running processes and reports closed only when no process
        /// has the given id.
        /// </summary>
        public bool ProcessIsClosed(long processID)
        {
            Process[] processList = Process.GetProcesses();
            foreach (Process process in processList)
            {
                if(process.Id == processID)
                    return false;
            }
            return true;
        }

        public virtual void Scan()
        {            
            try
            {
                LogUtil.LogInfo("[Activator] - " + progIDName + " started scanning");
                // If the watched process is already gone, the COM object is never created and the
                // loop is skipped.
                if (ProcessIsClosed(_processID))
                {
                    bCancelScan = true;
                    LogUtil.LogError("[Activator] - " + progIDName + " process is closed");
                    return;
                }
                appType = Type.GetTypeFromProgID(progIDName);
                if (appType == null)
                {
                    bCancelScan = true;
                    LogUtil.LogError("[Activator] - " + progIDName + " no installed");
                    return;
                }

                COMObject = Activator.CreateInstance(appType);
                if (COMObject == null)
                {
                    bCancelScan = true;
                    LogUtil.LogError("[Activator] - Failed to create " + progIDName + " instance");
                    return;
                }
            }
            catch (Exception ex)
            {
                bCancelScan = true;
                LogUtil.LogError("[Activator] - " + progIDName + ", " + ex.Message + ", " + ex.StackTrace);
                return;
            }

            while (!cancellationSource.IsCancellationRequested)
            {
                // A false result, such as after an exception inside the override, ends the loop
                // early.
                if (!CheckCOMObject())
                {
                    break;
                }

                // The wait is split into 100 ms naps so a cancellation is noticed quickly; for
                // example, 3 seconds gives 30 naps. With _sleepSeconds at 0 no nap runs, and the
                // checks repeat back to back.
                for (int seconds = 0; seconds < _sleepSeconds * 10; seconds++ )
                {
                    Thread.Sleep(100);
                    if (cancellationSource.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }
            bCancelScan = true;
            LogUtil.LogInfo("[Activator] - " + progIDName + " stop scanning");
            // Only reached after the instance was created, because every setup failure returns
            // before the loop.
            Marshal.ReleaseComObject(COMObject);
            COMObject = null;
        }

        public void CancelScan()
        {
            if (cancellationSource != null)
            {
                cancellationSource.Cancel();
            }
        }
    }

    public class AdobeCOM : FileIsClosedBase
    {
        private long recievedProcessID;
        public long RecievedProcessID { get => recievedProcessID; set => recievedProcessID = value; }

        /// <summary>
        /// The process id goes to the base class to decide when scanning ends, and is also kept
        /// here to prefix the report.
        /// </summary>
        public AdobeCOM(long processID, int sleepSeconds, string strProcessName = "Photoshop.Application") : base(strProcessName, sleepSeconds, processID)
        {
            recievedProcessID = processID;
        }

        public override bool CheckCOMObject()
        {
            try
            {
                if (COMObject.Documents != null)
                {
                    LogUtil.LogInfo(string.Format("{0}, {1} number of open documents",
                        ProgIDName,
                        COMObject.Documents.Count));
                    string listFiles = "";
                    foreach (var doc in COMObject.Documents)
                    {
                        LogUtil.LogInfo(string.Format("Doc:= {0}",
                        doc.FullName));

                        string serverFilePath = DriveMapping.MainUI.NeedReopenFileNotificationHelper.reopenNotification.ConvertLocalPathtToServerPath(doc.FullName);
                        // Every path gets a trailing separator, so process 1234 with documents A
                        // and B gives "1234|A|B|".
                        listFiles += serverFilePath + "|";
                    }

                    // An empty Documents collection leaves the list empty, so no remote call is
                    // made on that pass.
                    if (!string.IsNullOrEmpty(listFiles))
                    {
                        string remoteMethodPara = RecievedProcessID.ToString() + "|" + listFiles;
                        LogUtil.LogInfo(ProgIDName + " CMD: " + remoteMethodPara);
                        ProxyServer.ExecRemoteMethod("LOCKEDFILEISCLOSED", remoteMethodPara);
                    }
                }
                else
                {
                    LogUtil.LogInfo(ProgIDName + " no files open");
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ProgIDName + ", " + ex.StackTrace + ", " + ex.Message);
                // Returning false makes Scan stop looping and release the COM object.
                return false;
            }
            return true;
        }
    }
}
