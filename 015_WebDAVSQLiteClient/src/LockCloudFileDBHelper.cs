using System;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Holds the one shared lock table reader of the process (used by the service's PUT).
    /// </summary>
    public class LockCloudFileDBHelper
    {
        private static volatile LockCloudFileDB instance;

        private static object instanceLock = new Object();

        private LockCloudFileDBHelper()
        {
        }

        public static LockCloudFileDB Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (instanceLock)
                    {
                        if (instance == null)
                        {
                            instance = new LockCloudFileDB();
                        }
                    }
                }

                return instance;
            }
        }
    }
}
