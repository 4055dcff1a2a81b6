/*
 * Decides whether a process belongs to an application associated with a file extension, keeping
 * one cached list of executable names per lowercased extension. Scan builds that list from the
 * shell's recommended handlers, supplied by FileExtensionAssociatedWithApps, and adds the current
 * user's OpenWithList entries from HKEY_USERS in MRUList order, skipping names that differ only in
 * case. FindProccess rescans an extension that was never scanned or whose last scan is older than
 * scanTimeSpan seconds, then matches either the process name or a substring of the process path.
 * The registry reads need the SID from GetWindowsIdentity, which Scan fetches before reading.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    /// <summary>
    /// File extension => app list
    /// </summary>
    class EnumerationProcessHelper
    {
        //key - file extension
        Dictionary<string, List<string>> processDict = new Dictionary<string, List<string>>();

        /// <summary>
        /// Last scan time per lowercased extension. It is written even when a scan finds no apps,
        /// so such an extension is not rescanned until the interval passes.
        /// </summary>
        Dictionary<string, DateTime> scanTimeDict = new Dictionary<string, DateTime>();

        /// <summary>
        /// Rescan interval used by FindProccess: with 30, a lookup 31 seconds after the last scan
        /// triggers Scan, while one at 29 seconds uses the cached list.
        /// </summary>
        int scanTimeSpan = 30;//seconds

        /// <summary>
        /// SID string of the running account, used as the first key segment under HKEY_USERS; it
        /// stays null until GetWindowsIdentity runs.
        /// </summary>
        string windowsIdentity;



        public void Scan(string fileExtension)
        {
            // Lowercasing makes the dictionary keys case-insensitive, so ".DOCX" and ".docx" share
            // one entry.
            fileExtension = fileExtension.ToLower();
            // Must run before the registry reads below, because their key path begins with this
            // SID.
            GetWindowsIdentity();

            FileExtensionAssociatedWithApps fa = new FileExtensionAssociatedWithApps();
            List<string> appNames = fa.GetAppNames(fileExtension);//default
            if (appNames == null)
            {
                appNames = new List<string>();
            }

            //add the apps from OpenWithList
            List<string> appNames2 = GetProcessFromOpenWithList(fileExtension, GetOpenWithListOrder(fileExtension));
            // Null means the registry read threw, and then only the shell handlers are kept.
            if (appNames2 != null)
            {
                foreach (string name in appNames2)
                {
                    bool appneadded = false;
                    foreach (string name2 in appNames)
                    {
                        // Case-insensitive duplicate check: shell "WINWORD.EXE" and OpenWithList
                        // "winword.exe" are kept once, with the shell's spelling.
                        if (string.Compare(name, name2, true) == 0)
                        {
                            appneadded = true;
                            break;
                        }
                    }

                    if (appneadded == false)
                    {
                        appNames.Add(name);
                    }
                }
            }

            // When nothing was found, any earlier list for this extension is left in place rather
            // than cleared.
            if (appNames.Count > 0)
            {
                string appNamesStr = "";
                foreach (string name in appNames)
                {
                    appNamesStr += name + "|";
                }
                LogUtil.LogInfo("EnumerationProcessHelper scan:" + fileExtension + ", " + appNamesStr);
                // Remove followed by Add replaces any earlier list; Add alone would throw on an
                // existing key.
                processDict.Remove(fileExtension);
                processDict.Add(fileExtension, appNames);//update setting
            }

            if (scanTimeDict.TryGetValue(fileExtension, out DateTime time))
            {
                scanTimeDict[fileExtension] = DateTime.Now;
            }
            else
            {
                scanTimeDict.Add(fileExtension, DateTime.Now);
            }
            LogUtil.LogInfo(string.Format("EnumerationProcessHelper next time scan:{0}", DateTime.Now));
        }

        public bool FindProccess(string processName, string fileExtension, string path)
        {
            fileExtension = fileExtension.ToLower();
            if (scanTimeDict.TryGetValue(fileExtension, out DateTime lastScanTime))
            {
                if ((DateTime.Now - lastScanTime).TotalSeconds > this.scanTimeSpan)
                {
                    Scan(fileExtension);
                }
            }
            else
            {
                //scan the first time
                Scan(fileExtension);
            }

            if (processDict.TryGetValue(fileExtension, out List<string> processNames))
            {
                foreach (string name in processNames)
                {
                    // A case-insensitive exact match on the process name.
                    if (string.Compare(name, processName, true) == 0)
                    {
                        return true;
                    }

                    if (!string.IsNullOrEmpty(path))
                    {
                        // Also matches when the app name appears anywhere in the path, e.g.
                        // "notepad.exe" inside "C:\Windows\notepad.exe".
                        if (path.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        #region Process from Open with App list


        /// <summary>
        /// Looks up the SID of the account this process runs as once and reuses it afterwards.
        /// </summary>
        public void GetWindowsIdentity()
        {
            // The SID is looked up only once per instance and then reused.
            if (!string.IsNullOrEmpty(windowsIdentity))
            {
                return;
            }

            SecurityIdentifier s = WindowsIdentity.GetCurrent().User;
            windowsIdentity = s.ToString();
        }

        public string GetOpenWithListOrder(string extension)
        {
            try
            {
                //get OpenWithList-MRUList
                RegistryKey user = Registry.Users;

                // The key may be missing for extensions the user never opened with a chosen app;
                // then an empty order is returned and no OpenWithList names are read.
                RegistryKey openWithListKey = user.OpenSubKey(windowsIdentity + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\OpenWithList", writable: false);

                string order = "";
                if (openWithListKey != null)
                {
                    order = (string)openWithListKey.GetValue("MRUList");
                }

                return order;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("GetOpenWithListOrder:" + ex.Message + " " + ex.StackTrace);
            }
            return "";
        }

        public List<string> GetProcessFromOpenWithList(string extension, string orderName)
        {
            List<string> processName = new List<string>();
            try
            {
                //get OpenWithList-MRUList
                RegistryKey user = Registry.Users;
                // Each character of the order string names one value under OpenWithList: an order
                // of "ca" reads value "c" and then value "a".
                int total = orderName.Length;
                for (int i = 0; i < total; i++)
                {
                    RegistryKey openWithListKey = user.OpenSubKey(windowsIdentity + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\OpenWithList", writable: false);
                    if (openWithListKey == null)
                    {
                        continue;
                    }

                    string name = (string)openWithListKey.GetValue(orderName.Substring(i, 1));
                    processName.Add(name);
                }

                return processName;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("GetProcessFromOpenWithList:" + ex.Message + " " + ex.StackTrace);
            }
            // Null on any exception, which Scan treats as no extra apps.
            return null;
        }
        #endregion
    }
}
