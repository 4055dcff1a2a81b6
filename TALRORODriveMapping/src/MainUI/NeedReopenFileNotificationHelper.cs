using System;
using System.Collections.Generic;
using TALRORO.DriveMapping.MainUI.Search;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// Files the user was told were locked by someone else (path -> who held the lock), so they
    /// can be asked to reopen them later; same pattern as UnlockFileNotifySetting.
    /// </summary>
    public class NeedReopenFileNotification
    {
        private readonly Dictionary<string, string> _lockedBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object lockNeedReopen = new object();

        public NeedReopenFileNotification()
        {
            this.IsShowMessage = true;
        }

        public bool IsShowMessage { get; set; }

        /// <summary>
        /// An empty or null path is ignored.
        /// </summary>
        public void AddOrModify(string path, string lockedBy)
        {
            if (string.IsNullOrEmpty(path))
                return;
            lock (lockNeedReopen)
            {
                _lockedBy[path] = lockedBy;
            }
        }

        /// <summary>
        /// The cloud path of a file on a mapped drive ("" when it is on none).
        /// </summary>
        public string ConvertLocalPathtToServerPath(string localPath)
        {
            return MapPathConversionHelper.ConvertLocalPathToCloudPath(localPath);
        }
    }

    public sealed class NeedReopenFileNotificationHelper
    {
        private NeedReopenFileNotificationHelper() { }

        public static readonly NeedReopenFileNotification reopenNotification = new NeedReopenFileNotification();
    }
}
