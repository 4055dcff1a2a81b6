/*
 * Records one file I/O event as a CFileIOCreateTraceData: the file, the process that touched it,
 * the create options, share access and attributes, which of Read, Write or Create it was, and a
 * file ID. The constructor stamps EventTimeout with the local time and clears both flags. Equality
 * works by building one string from most fields and comparing the hash codes of those strings.
 * HandleWatchInfo is a separate record for one opened file object: it holds its process, open and
 * last-read times, and whether it has been read or locked.
 */
namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    using System;

    public class CFileIOCreateTraceData : IEquatable<CFileIOCreateTraceData>
    {
        private string fileName;
        private string processName;
        private int processID;
        private string opcodeName;
        private string createOptions;
        private string shareAccess;
        private string fileAttributes;
        /// <summary>
        /// Which OBRAZOFileIOEvent value produced this record; it is a public field and is part of
        /// the hash string.
        /// </summary>
        public OBRAZOFileIOEvent fileIOEvent;
        /// <summary>
        /// Holds the moment the record was built; only a setter changes it later.
        /// </summary>
        private DateTime eventTimeout;
        private ulong fileID;
        /// <summary>
        /// Part of the hash string, so setting it changes the result of Equals.
        /// </summary>
        private bool bNeedDelete;
        /// <summary>
        /// Left out of the hash string, so two records that differ only in this flag compare equal.
        /// </summary>
        private bool bSkipCheckValid;

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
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

        public string OpcodeName
        {
            get { return opcodeName; }
            set { opcodeName = value; }
        }

        public string CreateOptions
        {
            get { return createOptions; }
            set { createOptions = value; }
        }

        public string ShareAccess
        {
            get { return shareAccess; }
            set { shareAccess = value; }
        }

        public string FileAttributes
        {
            get { return fileAttributes; }
            set { fileAttributes = value; }
        }

        public DateTime EventTimeout
        {
            get { return eventTimeout; }
            set { eventTimeout = value; }
        }

        public ulong FileID
        {
            get { return fileID; }
            set { fileID = value; }
        }

        public bool NeedDelete
        {
            get { return bNeedDelete; }
            set { bNeedDelete = value; }
        }

        public bool SkipCheckValid
        {
            get { return bSkipCheckValid; }
            set { bSkipCheckValid = value; }
        }

        public CFileIOCreateTraceData(string strFileName, int lProcessID, string strProcessName,
            string strOpcodeName, string strCreateOptions, string strShareAccess, string strFileAttributes,
            OBRAZOFileIOEvent eventName, ulong uFileID)
        {
            fileName = strFileName;
            processID = lProcessID;
            processName = strProcessName;
            opcodeName = strOpcodeName;
            createOptions = strCreateOptions;
            shareAccess = strShareAccess;
            fileAttributes = strFileAttributes;
            fileIOEvent = eventName;
            // Local clock time at construction, not UTC.
            eventTimeout = DateTime.Now;
            fileID = uFileID;
            bNeedDelete = false;
            bSkipCheckValid = false;
        }


        #region Deep compare override

        public bool Equals(CFileIOCreateTraceData other)
        {
            // A null argument returns false; otherwise equality is decided only by comparing the
            // two hash codes.
            if (other == null)
                return false;
            return other.GetHashCode() == this.GetHashCode();
        }

        public override int GetHashCode()
        {
            // Concatenates fields with no separator, e.g. "a.txt" + "app.exe" + "12" + ... +
            // "False". A null string adds nothing, so null and "" give the same hash.
            // SkipCheckValid is not included.
            return ((FileName + ProcessName + ProcessID.ToString() + opcodeName + createOptions + shareAccess + FileAttributes + fileIOEvent.ToString() + EventTimeout.ToString() + FileID.ToString() + NeedDelete.ToString()).GetHashCode());
        }
        #endregion
    }


    #region HandleWatchInfo
    /// <summary>
    /// Tracks one open file object for a process, together with read and lock state.
    /// </summary>
    public class HandleWatchInfo
    {
        public ulong FileObject;
        public string FileName;
        public int ProcessID;
        public string ProcessName;
        public DateTime CreateTime;
        public DateTime LastReadTime;
        public bool HasRead;
        public bool Locked;

        public string ServerPath;

        /// <summary>
        /// CreateTime and LastReadTime both start at openTime, HasRead and Locked start false, and
        /// ServerPath starts as an empty string rather than null.
        /// </summary>
        public HandleWatchInfo(ulong fileObject, string fileName, int processID, string processName, DateTime openTime)
        {
            FileObject = fileObject;
            FileName = fileName;
            ProcessID = processID;
            ProcessName = processName;
            CreateTime = openTime;
            LastReadTime = openTime;
            HasRead = false;
            Locked = false;
            ServerPath = "";
        }
    }
    #endregion
}
