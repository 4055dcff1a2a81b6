/*
 * Holds WebDAV lock details and maps short lock type and scope codes to their full names, with
 * LockResult pairing a success flag with the lock.
 */
using System;

namespace WebDAVProxyCore.CommandHandler.Entity
{
    /// <summary>
    /// The information of lock
    /// </summary>
    public class LockInfo
    {
        public string LockOwner { set; get; }
        public string LockType { set; get; }
        public LockInfo()
        {
            // Lock age counts from construction, so an ExpirationInSecond left at 0 makes a lock
            // expire right away.
            this.LockStartTime = DateTime.Now;
        }
        public string LockTypeFullName
        {
            get
            {
                if (string.IsNullOrEmpty(this.LockType))
                    return "";
                // The getter lowercases LockType in place, and only the first character decides:
                // 'r' gives read, 'w' gives write, anything else gives an empty string.
                this.LockType = this.LockType.ToLower();
                switch (this.LockType[0])
                {
                    case 'r':
                        return "read";
                    case 'w':
                        return "write";
                }
                return "";
            }
        }
        public string LockScope { set; get; }
        public string LockScopeFullName
        {
            get
            {
                // A missing scope defaults to exclusive; an unrecognised first letter gives an
                // empty string.
                if (string.IsNullOrEmpty(this.LockScope))
                    return "exclusive";
                switch (this.LockScope.ToLower()[0])
                {
                    case 's':
                        return "shared";
                    case 'e':
                        return "exclusive";
                }
                return "";
            }
        }
        public DateTime LockStartTime { set; get; }
        public bool IsExpired
        {
            get
            {
                // Example: a lock started at 10:00:00 with 600 seconds counts as expired after
                // 10:10:00.
                return this.LockStartTime.AddSeconds(this.ExpirationInSecond) < DateTime.Now;
            }
        }
        public int ExpirationInSecond { set; get; }
        public string LockToken { set; get; }
    }
    public class LockResult
    {
        public bool Result;
        public LockInfo LockInfo;

        public LockResult()
        {
        }
    }
}
