/*
 * Holds per-path notify settings for file lock and unlock messages, plus helpers that close,
 * refresh or reopen Windows Explorer windows and convert a WebDAV UNC path to a mapped drive path.
 * The path settings live in a list that AddModify, IsNotify and Remove all search with a
 * case-insensitive comparison under one static lock. UnlockFileNotifyHelper exposes a single
 * static UnlockFileNotifySetting instance, so every caller shares the same list and flags. The
 * Explorer helpers call user32 and a late-bound COM object, and the path conversion reads drive
 * mappings from XMLHelper.ReadXML.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace TALRORO.DriveMapping.MainUI
{
    public class UnlockFileNotifySetting
    {
        /// <summary>
        /// One entry per path, ignoring case: AddModify updates an existing match instead of adding
        /// a second one.
        /// </summary>
        List<UnlockFileNotifyInfo> list;
        bool bShowLockMessage;
        bool bShowUnlockMessage;

        public UnlockFileNotifySetting()
        {
            list = new List<UnlockFileNotifyInfo>();
            this.IsShowLockMessage = true;
            this.IsShowUnlockMessage = true;
            this.NotDisplayThisMessage = false;
        }

        public bool IsShowLockMessage
        {
            get { return this.bShowLockMessage; }
            set { this.bShowLockMessage = value; }
        }

        public bool IsShowUnlockMessage
        {
            get { return this.bShowUnlockMessage; }
            set { this.bShowUnlockMessage = value; }
        }

        /// <summary>
        /// Static, so all instances of this class share one lock. Only the list methods take it;
        /// the flag properties do not.
        /// </summary>
        private static readonly object lockUnlockFileNotifySetting = new object();
        public bool NotDisplayThisMessage { get; set; }

        /// <summary>
        /// Inserts or updates the notify flag for a path. A null or empty path is ignored. If the
        /// path matches an existing entry, ignoring case, only that entry's flag changes, so
        /// "C:\A.txt" and "c:\a.txt" share one setting.
        /// </summary>
        public void AddModify(string path, bool bNotify)
        {
            lock (lockUnlockFileNotifySetting)
            {
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                foreach (var item in list)
                {
                    if (string.Compare(item.FilePath, path, true) == 0)
                    {
                        item.IsNotify = bNotify;
                        return;
                    }
                }

                UnlockFileNotifyInfo unlockFileNotifyInfo = new UnlockFileNotifyInfo();
                unlockFileNotifyInfo.FilePath = path;
                unlockFileNotifyInfo.IsNotify = bNotify;
                list.Add(unlockFileNotifyInfo);
            }

        }

        /// <summary>
        /// A path with no entry counts as notify-on, so it returns true until AddModify stores
        /// false for it.
        /// </summary>
        public bool IsNotify(string path)
        {
            lock (lockUnlockFileNotifySetting)
            {
                foreach (var item in list)
                {
                    if (string.Compare(item.FilePath, path, true) == 0)
                    {
                        return item.IsNotify;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Finds the index of the first case-insensitive match and removes it after the loop ends.
        /// An unknown path leaves the list unchanged.
        /// </summary>
        public void Remove(string path)
        {
            lock (lockUnlockFileNotifySetting)
            {
                int index = -1;
                int position = 0;
                foreach (var item in list)
                {
                    if (string.Compare(item.FilePath, path, true) == 0)
                    {
                        index = position;
                        break;
                    }
                    position++;
                }

                if (index >= 0)
                {
                    list.RemoveAt(index);
                }
            }
        }
        
        // Find window by Caption only. Note you must pass IntPtr.Zero as the first parameter.
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        public static extern System.IntPtr FindWindowByCaption(System.IntPtr ZeroOnly, string lpWindowName);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern System.IntPtr SendMessage(System.IntPtr hWnd, int Msg,
          System.IntPtr wParam, System.Text.StringBuilder lParam);

        //close windows file explore by caption name
        public void CloseWindowsExplorer(string caption)
        {
            System.IntPtr calculatorHandle = FindWindowByCaption(IntPtr.Zero, caption);
            if (!calculatorHandle.Equals(IntPtr.Zero))
            {
                SendMessage(calculatorHandle, 0x0010/*close*/, IntPtr.Zero, null);
            }
        }

        public void RefreshWindowsExplorer()
        {
            // Late-binds to the COM class with this class id, and throws if it is not registered.
            // Every member after this is called by name through InvokeMember.
            Type shellAppType = Type.GetTypeFromCLSID(new Guid("13709620-C279-11CE-A49E-444553540000"), true);

            object shell = Activator.CreateInstance(shellAppType);

            object windows = shellAppType.InvokeMember("Windows",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null, shell, new object[] { });

            Type windowsType = windows.GetType();

            object count = windowsType.InvokeMember("Count",
                                System.Reflection.BindingFlags.GetProperty,
                                null, windows, null);

            // Walks the collection by index and calls Refresh only on items whose Name is one of
            // the two Explorer names. Other items are skipped.
            for (int i = 0; i < (int)count; i++)
            {
                object item = windowsType.InvokeMember("Item",
                                    System.Reflection.BindingFlags.InvokeMethod,
                                    null, windows, new object[] { i });

                Type itemType = item.GetType();

                // Only refresh if the registered providor name is 'Windows Explorer'
                string itemName = (string)itemType.InvokeMember("Name",
                                    System.Reflection.BindingFlags.GetProperty,
                                    null, item, null);

                if (itemName == @"Windows Explorer" || itemName == @"File Explorer")
                {
                    itemType.InvokeMember("Refresh",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null, item, null);
                }
            }
        }

        /// <summary>
        /// Opens Explorer on the given path. Any exception from starting the process is caught and
        /// dropped, so callers get no result either way.
        /// </summary>
        public void RestartWindowsExplorer(string path)
        {
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", path);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns "" for a null or empty path or after a logged exception, and null when any
        /// marker, the host or a matching drive is missing. WebDAV example:
        /// "...WebDavRedirector\;Z:k\srv@SSL\DavWWWRoot\docs\a.txt" loses the prefix, then the text
        /// up to the first "\", leaving host "srv". If a mapping's driveURL contains "srv" with
        /// letter "Z", the result is "Z:\docs\a.txt".
        /// </summary>
        public string ConvertMapPathToLocalDrivePath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return "";
                }

                //convert to local file path
                TALRORO.Common.Util.LogUtil.LogInfo("ConvertMapPathToLocalDrivePath-uncpath: " + path);

                bool bWebDav = true;

                // Paths starting with "\\127." skip the redirector marker and take the host
                // directly before "@".
                if (path.StartsWith("\\\\127."))
                {
                    bWebDav = false;
                }

                int index = -1;
                string host = "";

                if (bWebDav)
                {
                    string marker = @"WebDavRedirector\;";

                    index = path.IndexOf(marker);
                    if (index == -1)
                    {
                        return null;
                    }

                    // Keeps only the text after the marker, then drops everything up to and
                    // including the next backslash, so the host segment comes first.
                    path = path.Substring(index + marker.Length);
                    index = path.IndexOf(@"\");
                    path = path.Substring(index + 1);
                    index = path.IndexOf(@"@");
                    if (index == -1)
                    {
                        return null;
                    }

                    host = path.Substring(0, index);
                }
                else
                {
                    index = path.IndexOf(@"@");
                    if (index == -1)
                    {
                        return null;
                    }

                    host = path.Substring(0, index);
                    // Strips the leading "\\". For example, "\\127.h@p\DavWWWRoot\a.txt" gives
                    // host "127.h".
                    host = host.Substring(2);
                }

                if (string.IsNullOrEmpty(host))
                {
                    return null;
                }

                TALRORO.Common.Util.LogUtil.LogInfo("ConvertMapPathToLocalDrivePath-host: " + host);

                string driveLetter = "";
                List<TALRORO.DriveMapping.Code.WebDAV.DirInfo> dirs = TALRORO.DriveMapping.Code.XMLHelper.ReadXML("");
                foreach (var item in dirs)
                {
                    TALRORO.Common.Util.LogUtil.LogInfo("ConvertMapPathToLocalDrivePath-driveURL: " + item.driveURL);

                    // This is a substring match and the first matching entry wins, so a short host
                    // can match a longer URL.
                    if (item.driveURL.Contains(host))
                    {
                        driveLetter = item.driveLetter;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(driveLetter))
                {
                    return null;
                }

                driveLetter = driveLetter + @":\";

                TALRORO.Common.Util.LogUtil.LogInfo("ConvertMapPathToLocalDrivePath-drive: " + driveLetter);


                string marker1 = @"DavWWWRoot\";
                // The part after "DavWWWRoot\" becomes the relative path under the drive root. A
                // path that ends right at the marker yields null.
                index = path.IndexOf(marker1);
                if (index == -1)
                {
                    return null;
                }

                string strPath = path.Substring(index + marker1.Length);
                if (string.IsNullOrEmpty(strPath))
                {
                    return null;
                }

                string localPath = driveLetter + strPath;

                TALRORO.Common.Util.LogUtil.LogInfo("ConvertMapPathToLocalDrivePath-localPath: " + localPath);

                return localPath;
            }
            catch (Exception ex)
            {
                TALRORO.Common.Util.LogUtil.LogError(ex.Message + ", " + ex.StackTrace);
            }

            return "";
        }

    }

    class UnlockFileNotifyInfo
    {
        private string filePath;

        private bool bNotify;

        public UnlockFileNotifyInfo()
        {
        }

        public string FilePath
        {
            get { return this.filePath; }
            set { this.filePath = value; }
        }

        public bool IsNotify
        {
            get { return this.bNotify; }
            set { this.bNotify = value; }
        }
    }


    public sealed class UnlockFileNotifyHelper
    {
        private UnlockFileNotifyHelper() { }

        public static readonly UnlockFileNotifySetting unlockFileNotifySetting = new UnlockFileNotifySetting();
    }
}
