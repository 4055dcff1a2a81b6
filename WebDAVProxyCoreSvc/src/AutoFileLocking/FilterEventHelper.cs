/*
 * Decides whether a process counts for file locking by checking two lists. One is a blacklist of
 * process names loaded from the "ProcessBlacklist" setting or added one at a time. The other is a
 * whitelist that maps lower-case file extensions to the process names allowed for them. Whitelist
 * checks try an exact name match first. If that fails, they look up the process's executable path
 * from its ID, keep it in a per-name cache, and match list entries as substrings of that path.
 * Only blacklist access is serialized, by a static lock shared by all instances. The helpers that
 * look up processes scan the full list of running processes each time they are called.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System;
using TALRORO.Common.Util;
using WebDAVProxyCore.Util;
using DictUtil = TALRORO.Common.Util.DictUtil;
using LogUtil = WebDAVProxyCore.Util.LogUtil;
using StringUtil = TALRORO.Common.Util.StringUtil;

namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    /// <summary>
    /// Kind of mapped drive; the values 0 and 1 are explicit.
    /// </summary>
    public enum OBRAZOMapDriveType
    {
        WebDAV = 0,
        Local = 1,
    }
    
    /// <summary>
    /// Kind of I/O a trace record describes; it is stored in CFileIOCreateTraceData.fileIOEvent.
    /// </summary>
    public enum OBRAZOFileIOEvent
    {
        Read,
        Write,
        Create,
    }

    /// <summary>
    /// the helper class of FilterEvent
    /// </summary>
    public class FilterEventHelper
    {
        /// <summary>
        /// Static, so every FilterEventHelper instance shares one lock. It guards the blacklist in
        /// InitBlacklist, AddBlacklist and IsProcessInBlacklist. The whitelist and path cache are
        /// not locked.
        /// </summary>
        private static readonly object lockBlacklist = new object();
        
        #region members
        private List<string> blacklist;  // the process names of BLACKLIST
        /// <summary>
        /// Keys are lower-cased extensions such as "docx" because lookups use the default
        /// case-sensitive comparer. Every list holds at least one name, since both adders refuse
        /// empty input.
        /// </summary>
        private Dictionary<string, List<string>> whitelist;

        /// <summary>
        /// Cache from process name (with ".exe") to executable path, filled by
        /// IsProcessInWhitelist.
        /// </summary>
        private Dictionary<string, string> pathOfExecutableDict;
        
        /// <summary>
        /// Set only when the setting is non-empty; it appears in the log when IsProcessInBlacklist
        /// is called with bCheckEmpty.
        /// </summary>
        private string strBlacklistName;    // the configured blacklist text
        private string strLockFileType;
        #endregion

        public string LockFileType
        {
            get { return strLockFileType; }
            set { strLockFileType = value; }
        }

        #region method
        /// <summary>
        /// constructor
        /// </summary>
        public FilterEventHelper()
        {
            blacklist = new List<string>();
            whitelist = new Dictionary<string, List<string>>();
            pathOfExecutableDict = new Dictionary<string, string>();
        }

        #region method about blacklist
        /// <summary>
        /// get process names of black_list from the settings dictionary
        /// </summary>
        public void InitBlacklist()
        {
            lock (lockBlacklist)
            {
                // Cleared first so a reload replaces the list. An empty setting leaves the list
                // empty, while strBlacklistName keeps its earlier value.
                blacklist.Clear();

                string str = DictUtil.GetValue("ProcessBlacklist");
                if (!string.IsNullOrEmpty(str))
                {
                    strBlacklistName = str;

                    // Entries are stored as StrToStrArray returns them for the "|" separator,
                    // without the ".exe" suffix that AddBlacklist appends. IsProcessInBlacklist
                    // compares them against a name that always ends in ".exe".
                    blacklist.AddRange(StringUtil.StrToStrArray(str, "|"));

                    LogUtil.LogInfo("Initialize file type blacklist: " + str);
                }
            }
        }

        /// <summary>
        /// Adding the process name into black_list
        /// </summary>
        /// <param name="processName"></param>
        public void AddBlacklist(string processName)
        {
            lock (lockBlacklist)
            {
                // Null or empty names are ignored; a repeated name is added again.
                if (string.IsNullOrEmpty(processName))
                    return;

                // add ".exe"
                if (!processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    processName += ".exe";

                blacklist.Add(processName);

                LogUtil.LogInfo("Insert \"" + processName + "\" into blacklist.");
            }
        }
        #endregion


        #region method about whitelist

        public void ResetWhitelist()
        {
            whitelist.Clear();
        }

        /// <summary>
        /// creating the whitelists
        /// </summary>
        /// <param name="fileExtension"></param>
        /// <param name="processNameArray"></param>
        public void AddWhitelist(string fileExtension, string[] processNameArray)
        {
            try
            {
                // Strips the prefix without regard to case, e.g. "DefaultPro_DOCX" becomes "DOCX",
                // which is then lower-cased to "docx". A null extension throws at ToLower and is
                // only logged by the catch.
                if (!string.IsNullOrEmpty(fileExtension) && fileExtension.StartsWith("defaultpro_", StringComparison.OrdinalIgnoreCase))
                {
                    string token = "defaultpro_";
                    fileExtension = fileExtension.Substring(token.Length);
                }
                fileExtension = fileExtension.ToLower();
                // An empty extension, or a null or empty name array, adds nothing.
                if (!string.IsNullOrEmpty(fileExtension) && processNameArray != null && processNameArray.Length != 0)
                {
                    List<string> lst;
                    if (whitelist.TryGetValue(fileExtension, out lst))
                    {
                        // Names are appended as given: no ".exe" is added and duplicates are kept.
                        // The log shows the whole list for the extension.
                        lst.AddRange(processNameArray);
                        string strAllProc = string.Join(", ", lst.ToArray());
                        LogUtil.LogInfo("create a file type whitelist: " + fileExtension + ", " + strAllProc);
                    }
                    else
                    {
                        List<string> lst1 = new List<string>();
                        lst1.AddRange(processNameArray);
                        whitelist.Add(fileExtension, lst1);

                        string strAllProc = string.Join(", ", lst1.ToArray());
                        LogUtil.LogInfo("create a file type whitelist: " + fileExtension + ", " + strAllProc);
                    }
                }
            }
            catch(Exception ex)
            {
                LogUtil.LogError("Create whitelist:" + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Adds one name for one extension. It appends ".exe" to the name, then lower-cases the
        /// extension before stripping the prefix. A null name or extension throws and is only
        /// logged.
        /// </summary>
        private void AddWhitelist(string fileExtension, string processName)
        {
            try
            {
                if (!processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    processName += ".exe";

                fileExtension = fileExtension.ToLower();
                if (fileExtension.StartsWith("defaultpro_", StringComparison.OrdinalIgnoreCase))
                {
                    string token = "defaultpro_";
                    fileExtension = fileExtension.Substring(token.Length);
                }

                if (!string.IsNullOrEmpty(fileExtension) && !string.IsNullOrEmpty(processName))
                {
                    List<string> lst;
                    if (whitelist.TryGetValue(fileExtension, out lst))
                    {
                        lst.Add(processName);
                        LogUtil.LogInfo("Dynamically create file type whitelists: " + fileExtension + ", " + processName);
                    }
                    else
                    {
                        List<string> lstNew = new List<string>();
                        lstNew.Add(processName);
                        whitelist.Add(fileExtension, lstNew);
                        LogUtil.LogInfo("Dynamically create file type whitelists: " + fileExtension + ", " + processName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("AddWhitelist:" + ex.Message + " " + ex.StackTrace);
            }

        }

        /// <summary>
        /// Returns the first name listed for the extension, or null if the extension is empty or
        /// not listed. lst[0] cannot fail because no stored list is empty.
        /// </summary>
        public string GetFirstProcessNameFormWhitelist(string fileExtension)
        {
            if (string.IsNullOrEmpty(fileExtension))
                return null;

            fileExtension = fileExtension.ToLower();

            List<string> lst;
            if (whitelist.TryGetValue(fileExtension, out lst))
            {
                return lst[0];
            }

            return null;
        }
        #endregion

        /// <summary>
        /// to check whether the process is in black_list
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public bool IsProcessInBlacklist(string processName, bool bCheckEmpty=false)
        {
            // An empty name, or a null list, gives false; bCheckEmpty only adds a log line.
            if (string.IsNullOrEmpty(processName) || blacklist == null)
            {
                if (bCheckEmpty)
                {
                    LogUtil.LogInfo("Invalid blacklist:" + processName + ", " + strBlacklistName);
                }
                return false;
            }
                

            // Adds the suffix so "winword" matches a stored "WINWORD.EXE"; Compare with true
            // ignores case.
            if (!processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                processName += ".exe";

            // The same lock as InitBlacklist, so a reload cannot clear the list while it is being
            // iterated.
            lock (lockBlacklist)
            {
                foreach (string str in blacklist)
                {
                    if (string.Compare(str, processName, true) == 0)
                    {
                        // marked with black_list
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// check  whether the process is in white_list (include extension and process name)
        /// </summary>
        /// <param name="processName">the name of process</param>
        /// <param name="fileExtension">the extension of opened file</param>
        public bool IsProcessInWhitelist(string processName, string fileExtension, int processID)
        {
            // A missing extension gives false. processName must not be null, since EndsWith below
            // is not inside a try.
            if (string.IsNullOrEmpty(fileExtension))
                return false;

            fileExtension = fileExtension.ToLower();
            // process with ".exe"
            if (!processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                processName += ".exe";

            #region By default management tool
            List<string> lst;
            // First pass: exact, case-insensitive name match against the extension's list.
            if (whitelist.TryGetValue(fileExtension, out lst))
            {
                foreach (string procName in lst)
                {
                    if (string.Compare(procName, processName, true) == 0)
                    {
                        return true;
                    }
                }
            }
            #endregion

            // lst is null only when the extension has no whitelist, so the path check below runs
            // only for listed extensions.
            if (lst == null)
            {
                return false;
            }

            try
            {
                #region by full name of executable
                string strProcPath;
                // The cache key is the process name, not the ID, so the first path found for a
                // name is reused for later processes with that name. An empty path is not stored,
                // so the lookup is retried on the next call.
                if (!pathOfExecutableDict.TryGetValue(processName, out strProcPath))
                {
                    strProcPath = GetPathOfExecutable(processID);
                    if (!string.IsNullOrEmpty(strProcPath))
                    {
                        pathOfExecutableDict.Add(processName, strProcPath);
                    }
                }

                // Second pass: an entry matches if it appears anywhere in the path. For example,
                // "viewer" matches "C:\Tools\viewer\app.exe", so entries can also match folder
                // names.
                foreach (string procName in lst)
                {
                    if (!string.IsNullOrEmpty(strProcPath)
                        && strProcPath.IndexOf(procName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                LogUtil.LogError("IsProcessInWhitelist:" + ex.Message + " " + ex.StackTrace);
            }
            
            return false;
        }

        /// <summary>
        /// get the executable path of processID
        /// when processID=4, which path of executable is system.
        /// </summary>
        /// <param name="processID"></param>
        /// <returns></returns>
        public string GetPathOfExecutable(int processID)
        {
            // Linear scan over all processes. Reading MainModule can throw for a process this one
            // cannot inspect; the error is logged and the scan goes on.
            Process[] procList = Process.GetProcesses();
            foreach (Process proc in procList)
            {
                if (proc.Id == processID)
                {
                    try
                    {
                        return proc.MainModule.FileName;
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError("GetPathOfExecutable:" + ex.Message + " " + ex.StackTrace);
                    }
                }
            }
            // Returns an empty string, not null, when no process has the ID or its path could not
            // be read.
            return string.Empty;
        }
        #endregion

        public bool ProcessIsClosed(int processID)
        {
            // Returns true when no running process currently has this ID.
            Process[] procList = Process.GetProcesses();
            foreach (Process proc in procList)
            {
                if (proc.Id == processID)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
