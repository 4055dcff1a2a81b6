using System;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// A lock on a cloud path as the server reports it (APIEditLockPathList). Times are local.
    /// </summary>
    public class LockItemInfo
    {
        public string LockOwner { get; set; }
        public string LockToken { get; set; }
        public string LockType { get; set; }
        public string LockScope { get; set; }
        public DateTime LockTime { get; set; }
        public DateTime ExpirationTime { get; set; }
    }
}
