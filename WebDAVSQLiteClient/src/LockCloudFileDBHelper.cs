using System;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Holds the one shared lock table reader of the process (used by the service's PUT).
    /// </summary>
    public static class LockCloudFileDBHelper
    {
        private static readonly Lazy<LockCloudFileDB> instance = new Lazy<LockCloudFileDB>(() => new LockCloudFileDB(), true);

        public static LockCloudFileDB Instance
        {
            get { return instance.Value; }
        }
    }
}
