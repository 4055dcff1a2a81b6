/*
 * Records a file on the server that is locked by another user. It holds the server and UNC paths,
 * owner, lock holder, lock and expiry times, and the process that opened it locally. It also holds
 * state for notifying the UI and for checking whether the file still exists. Field initializers
 * stamp every date with the creation time, and the constructor then replaces LockTime and
 * ExpirationTime with the values passed in.
 */
using System;

namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    public class LockByOtherInfo
    {
        /// <summary>
        /// The initializers run before the constructor body. _lockTime and _expirationTime are
        /// overwritten there, while the other dates keep the creation time until a setter changes
        /// them.
        /// </summary>
        private DateTime _lockTime = DateTime.Now;
        private DateTime _expirationTime = DateTime.Now;
        private DateTime verifyFileIfExistTimeSpan = DateTime.Now;
        private DateTime expiredRecordTime = DateTime.Now;
        /// <summary>
        /// Starts true, so a notification to the UI is allowed unless a caller turns it off.
        /// </summary>
        private bool bSendNotificationToUI = true;
        /// <summary>
        /// Starts as "" and is replaced by openedProcessName in the constructor.
        /// </summary>
        private string processName = "";
        private DateTime fileLastEditTime = DateTime.Now;

        private string filePath;    // server file path
        private string fileOwner;   // file owner
        private string lockBy;
        private bool isUnlocked;
        private string strUNCPath;  //unc path
        
        /// <summary>
        /// Starts false through the constructor, and notifyTime starts at the construction time.
        /// </summary>
        private bool bNotify;
        private DateTime notifyTime;
        private int currentProcessID;   // the current process ID which access this file
        /// <summary>
        /// Not set by the constructor, so it starts at 0.
        /// </summary>
        private int verifyFileIfExistCount;
        #region property
        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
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
        public bool IsUnlocked
        {
            get { return isUnlocked; }
            set { isUnlocked = value; }
        }
        public string UNCPath
        {
            get { return strUNCPath; }
            set { strUNCPath = value; }
        }
        public bool IsNotify
        {
            get { return bNotify; }
            set { bNotify = value; }
        }
        public DateTime NotifyTime
        {
            get { return notifyTime; }
            set { notifyTime = value; }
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

        public int CurrentProcessID
        {
            get { return currentProcessID; }
            set { currentProcessID =value; }
        }
        public int VerifyFileIfExistCount
        {
            get { return verifyFileIfExistCount; }
            set { verifyFileIfExistCount = value; }
        }
        public DateTime VerifyFileIfExistTimeSpan
        {
            get { return verifyFileIfExistTimeSpan; }
            set { verifyFileIfExistTimeSpan = value; }
        }
        public DateTime ExpiredRecordTime
        {
            get { return expiredRecordTime; }
            set { expiredRecordTime = value; }
        }
        public bool SendNotificationToUI
        {
            get { return bSendNotificationToUI; }
            set { bSendNotificationToUI = value; }
        }
        public string ProcessName
        {
            get { return processName; }
            set { processName = value; }
        }
        public DateTime FileLastEditTime
        {
            get { return fileLastEditTime; }
            set { fileLastEditTime = value; }
        }
        #endregion

        public LockByOtherInfo(string strFilePath, string owner, 
            string byOther, string uncPath, DateTime locktime,
            DateTime expirationtime, int proceeID, string openedProcessName)
        {
            filePath = strFilePath;
            fileOwner = owner;
            lockBy = byOther;
            isUnlocked = false;
            // Goes through the property, which writes strUNCPath directly.
            UNCPath = uncPath;
            IsNotify = false;
            NotifyTime = System.DateTime.Now;
            LockTime = locktime;
            ExpirationTime = expirationtime;
            // Process that currently has the file open locally.
            currentProcessID = proceeID;
            processName = openedProcessName;
        }
    }
}
