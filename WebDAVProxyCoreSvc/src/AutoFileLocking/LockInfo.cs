/*
 * Records one file this client is locking on the server. It holds the server and UNC paths, the
 * local process using the file, lock state, unlock retry count, lock and expiry times, and UI
 * notification and edit-check state. The constructor marks the file as not yet locked, opened by
 * the default application, and due to open with no wait. The field initializers set every date
 * without an explicit start value to the creation time.
 */
using System;


namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    public class LockInfo
    {
        #region property
        /// <summary>
        /// Not set by the constructor, so LockTime and ExpirationTime stay at the creation time
        /// until a setter changes them, unlike LockByOtherInfo.
        /// </summary>
        DateTime _lockTime = DateTime.Now;
        DateTime _expirationTime = DateTime.Now;

        DateTime fileLastEditTime = DateTime.Now;
        DateTime verifyFileEditTimeSpan = DateTime.Now;
        /// <summary>
        /// Starts true, so a notification to the UI is allowed by default.
        /// </summary>
        bool bSendNotificationToUI = true;

        private string serverPath;
        private string processName;
        private int processID;
        private bool bLocked;
        /// <summary>
        /// Starts at 0 in the constructor.
        /// </summary>
        private int retryCount;             // unlock file retry count
        private bool bOpenByDefaultApplication;	// open locked file by default Application
        private DateTime startLockTime;		// start to lock
        /// <summary>
        /// 0 means the application opens at once.
        /// </summary>
        private int waitUnlockTimeSpan;		// wait for unlock timeSpan
        private string strUNCPath;        //unc path

        /// <summary>
        /// fileOwner and lockBy stay null until set.
        /// </summary>
        private string fileOwner;
        private string lockBy;
        /// <summary>
        /// Exposed as IsLockerFileClosed; not set by the constructor, so it starts false.
        /// </summary>
        private bool bLockedFileIsClosed;	// whether the file is closed

        public string ServerPath
        {
            get { return serverPath; }
            set { serverPath = value; }
        }

        public string ProcessName
        {
            get { return processName; }
            set { processName = value; }
        }

        public int ProcessID
        {
            get { return processID; }
            set { processID = value; }
        }
        public bool IsLocked
        {
            get { return bLocked; }
            set { bLocked = value; }
        }
        public int RetryCount
        {
            get { return retryCount; }
            set { retryCount = value; }
        }
        public bool IsOpenByDefaultApplication
        {
            get { return bOpenByDefaultApplication; }
            set { bOpenByDefaultApplication = value; }
        }
        public DateTime StartLockTime
        {
            get { return startLockTime; }
            set { startLockTime = value; }
        }
        public int WaitUnlockTimeSpan
        {
            get { return waitUnlockTimeSpan; }
            set { waitUnlockTimeSpan = value; }
        }
        
        public string UNCPath
        {
            get { return strUNCPath; }
            set { strUNCPath = value; }
        }
        public string FileOwner
        {
            get { return fileOwner; }
            set { fileOwner = value; }
        }
        public string LockBy
        {
            get { return lockBy; }
            set { lockBy = value; }
        }
        
        public DateTime LockTime
        {
            get { return _lockTime; }
            set { _lockTime = value; }
        }
        public DateTime ExpirationTime
        {
            get { return _expirationTime; }
            set { _expirationTime = value; }
        }
        public DateTime FileLastEditTime
        {
            get { return fileLastEditTime; }
            set { fileLastEditTime = value; }
        }
        public DateTime VerifyFileEditTimeSpan
        {
            get { return verifyFileEditTimeSpan; }
            set { verifyFileEditTimeSpan = value; }
        }
        public bool SendNotificationToUI
        {
            get { return bSendNotificationToUI; }
            set { bSendNotificationToUI = value; }
        }
        public bool IsLockerFileClosed
        {
            get { return bLockedFileIsClosed; }
            set { bLockedFileIsClosed = value; }
        }
        #endregion


        public LockInfo(string path, string proName, int proID, string uncPath)
        {
            ServerPath = path;
            ProcessName = proName;
            ProcessID = proID;
            // A new record is not locked until a caller sets IsLocked.
            bLocked = false;
            UNCPath = uncPath;
            retryCount = 0;
            bOpenByDefaultApplication = true;
            // The lock attempt is timed from construction.
            startLockTime = System.DateTime.Now;
            waitUnlockTimeSpan = 0;    // open applicaton immedately
        }
    }
}
