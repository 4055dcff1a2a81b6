/*
 * Maps a WebDAV URL to a Windows drive letter and removes such mappings. A drive is mapped either
 * as a persistent network drive through NetworkDriveHelper, or as a deviceless connection plus a
 * Subst letter that points at the redirector path. The class keeps the Explorer registry data in
 * step: MountPoints2 labels, the HKCU\Network values and the HKLM drive icons. Install checks the
 * WebClient service through ProxyServer remote methods and then calls MapDrive, and the uninstall
 * methods reverse both the mapping and the registry keys derived by GetDriveMountPoints and
 * GetURLTag. ScanDrive returns the saved drives that are ready, with URLs rewritten to the current
 * proxy port, and the repair methods uninstall and reinstall each one. Static helpers put the
 * server's host or IP into the Local intranet zone, relabel volume keys, and send HKLM edits
 * through RunCMDAsAdmin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using TALRORO.Common.Util;
using System.Linq;
using TALRORO.DriveMapping.MainUI.Search;
using Microsoft.Win32;
using System.Security.Policy;
using System.Net;
using System.Windows;
using static System.Net.WebRequestMethods;
using System.Windows.Threading;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    /// <summary>
    /// Under code access security these demands require full trust from any caller that links to
    /// this class and from any class that derives from it.
    /// </summary>
    [PermissionSetAttribute(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSetAttribute(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    public class WindowsWebDAV : IWebDAV
    {
        #region Class variables
        //Max size of a single file
        private static int maxFileSize = 2147483647;

        #endregion

        #region Methods
        /// <summary>
        /// Format arguments are {0}, the drive letter, and {1}, the icon file path. The command
        /// sets the unnamed default value of DriveIcons\{letter}\defaulticon under HKLM, and /f
        /// suppresses the overwrite prompt. It is run through RunCMDAsAdmin rather than
        /// RegistryHelper because it targets HKLM.
        /// </summary>
        public const string AddIconForDrive = "REG ADD \"HKLM\\SOFTWARE\\MICROSOFT\\WINDOWS\\CURRENTVERSION\\EXPLORER\\DRIVEICONS\\{0}\\defaulticon\" /v \"\" /d \"{1}\" /t REG_SZ /f";
        /// <summary>
        /// Removes the whole DriveIcons\{letter} key, including its defaulticon subkey and the
        /// marker subkey, without a confirmation prompt.
        /// </summary>
        public const string DeleteIconOfDrive = "REG delete \"HKLM\\SOFTWARE\\MICROSOFT\\WINDOWS\\CURRENTVERSION\\EXPLORER\\DRIVEICONS\\{0}\" /f";
        /// <summary>
        /// The trailing backslash lets callers append a key name directly. Some callers add a
        /// second backslash, giving paths such as "...MOUNTPOINTS2\\key".
        /// </summary>
        public const string DRIVELABELROOTKEY = "SOFTWARE\\MICROSOFT\\WINDOWS\\CURRENTVERSION\\EXPLORER\\MOUNTPOINTS2\\";
        /// <summary>
        /// Also ends in a backslash, so "{ICONROOTKEY}{letter}" is already a full key path.
        /// </summary>
        public const string ICONROOTKEY = @"SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\EXPLORER\DRIVEICONS\";

        public const string ZONEMAPROOTKEY = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap";
        public const int ZONE_LOCAL_INTRANET = 1;

        // Internet zone (Zone 3) key (usually HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3)
        public const string INTERNETZONE3KEY = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3";
        // Dword name controlling whether Internet zone may execute actions like Shell Move/Copy (URLPOLICY_ALLOW = 0, URLPOLICY_DISALLOW = 3)
        public const string URLACTION_SHELL_MOVE_OR_COPY = "1802";

        // WinInet functions to apply registry settings in current session
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        /// <summary>
        /// Both options are sent with a null handle after the zone map is edited, so that WinInet
        /// rereads its settings in the running session.
        /// </summary>
        private const int INTERNET_OPTION_REFRESH = 37;
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;

        #region Interface Implementation
        /// <summary>
        /// The URL this instance maps or unmaps. It is null until SetupWebDAVURL runs or a helper
        /// such as UninstallAll assigns it on a fresh instance.
        /// </summary>
        private string _webDAVURL;
        public void SetupWebDAVURL(string webDavURL)
        {
            _webDAVURL = webDavURL;
        }
        public string GetWebDAVURL()
        {
            return _webDAVURL;
        }

        /// <summary>
        /// When not empty, MapDrive writes it as the ExtensionStr value under
        /// HKCU\Network\{letter}. RepairAll fills it with the current customer ID followed by ';'.
        /// </summary>
        private string _extensionStr;
        public void SetupExtensionStr(string extensionStr)
        {
            _extensionStr = extensionStr;
        }

        /// <summary>
        /// Install
        /// </summary>
        /// <returns></returns>
        public bool Install(string name)
        {
            // The character '\0' means no letter was requested, and MapDrive then picks the first
            // free letter from D upward.
            return Install(name, '\0');
        }

        /// <summary>
        /// Install
        /// </summary>
        /// <param name="name"></param>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        public bool Install(string name, char driveLetter)
        {
            // A non-zero result means a letter already maps this URL and its root directory
            // exists. The call then counts as done, and nothing is remapped or saved.
            if (CheckDrive() != '\0') return true;

            //Check webClient service
            if (!svcChecked)
            {
                // CheckWebClientService throws a localized message when the service is missing or
                // disabled. The exception leaves Install before svcChecked is set, so the next
                // call checks again.
                CheckWebClientService();
                svcChecked = true;
            }

            // MapDrive signals failure by throwing, so the URL is saved to the config only after a
            // successful mapping.
            MapDrive(_webDAVURL, name, driveLetter, false);

            WebDAVConfigHelper.Singleleton.SetValue("WebDAVURL", _webDAVURL);

            return true;
        }

        /// <summary>
        /// This overload adds Subst mode. It skips the service check while the main window is
        /// remapping drives that disappeared, but it still runs FixSomeWebDAVBugs on every call.
        /// </summary>
        public bool Install(string name, char driveLetter, bool isEnableSubst)
        {
            if (CheckDrive() != '\0') return true;

            //Check webClient service
            if (!svcChecked && !MainWindow._mainW.isBeginMapDisappearedDrive)
            {
                CheckWebClientService();
                svcChecked = true;
            }

            FixSomeWebDAVBugs();

            MapDrive(_webDAVURL, name, driveLetter, isEnableSubst);

            WebDAVConfigHelper.Singleleton.SetValue("WebDAVURL", _webDAVURL);

            return true;
        }

        /// <summary>
        /// diable or enable Drive
        /// </summary>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        public bool Rename(string oldName, string newName)
        {
            // Both names are ignored. The result is true when the WebClient checks pass, and an
            // exception otherwise.
            return CheckWebClientService();
        }

        /// <summary>
        /// Start
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            //Check webClient service
            return CheckWebClientService();
        }

        /// <summary>
        /// Restart
        /// </summary>
        /// <returns></returns>
        public bool Restart()
        {
            //Check webClient service
            return CheckWebClientService();
        }
        /// <summary>
        /// Expects a single letter without a colon. For any other input, only the saved URL is
        /// cleared and the result is true. Registry cleanup runs even when the disconnect fails.
        /// The result is false only when the disconnect fails or an exception is thrown.
        /// </summary>
        public bool UninstallByLetter(string driveLetter)
        {
            RegistryHelper regHelper = new RegistryHelper();
            bool disconnectSuccessful = true;
            try
            {
                if (!string.IsNullOrEmpty(driveLetter) && driveLetter.Length == 1)
                {
                    bool disconnected = TryUnmapDrive(driveLetter);
                    if (!disconnected)
                    {
                        // A single retry. TryUnmapDrive also counts a drive that is no longer
                        // ready as disconnected.
                        disconnected = TryUnmapDrive(driveLetter);
                    }

                    // The candidate MountPoints2 names are rebuilt from _webDAVURL, so it must be
                    // an absolute URL. An empty one makes new Uri throw, and the catch below then
                    // returns false.
                    string[] keys = GetDriveMountPoints(_webDAVURL);

                    foreach (string key in keys)
                    {
                        regHelper.DeleteSubKeyTree(Registry.CurrentUser, $"{DRIVELABELROOTKEY}{key}");
                    }

                    // Removes the key holding the _DriveLetter value that MapDrive wrote under the
                    // URL's hash tag. The tag must come from the same URL text that was used when
                    // mapping.
                    regHelper.DeleteSubKeyTree(Registry.CurrentUser, $"{DRIVELABELROOTKEY}{GetURLTag(_webDAVURL)}");
                    // Deleting Network\{letter} removes the RemotePath that GetDriveLetterByURL
                    // searches, so the letter can no longer be found by URL afterwards.
                    regHelper.DeleteSubKeyTree(Registry.CurrentUser, $"Network\\{driveLetter}");

                    if (!disconnected)
                    {
                        LogUtil.LogError($"UninstallByLetter({driveLetter}): fail to disconnect drive {_webDAVURL}");
                        disconnectSuccessful = false;
                    }
                }

                // The saved URL is cleared whenever no exception occurs, including when the
                // disconnect failed.
                WebDAVConfigHelper.Singleleton.SetValue("WebDAVURL", "");
            }
            catch (Exception ex)
            {
                LogUtil.LogError($"Catch err in UninstallByLetter({driveLetter}): {ex.Message}---{ex.StackTrace}");
                return false;
            }

            return disconnectSuccessful;
        }

        /// <summary>
        /// Forces a persistent disconnect. If that throws, a drive that is no longer ready still
        /// counts as removed, and only a drive that is still ready yields false.
        /// </summary>
        private bool TryUnmapDrive(string driveLetter)
        {
            try
            {
                NetworkDriveHelper nDrive = new NetworkDriveHelper
                {
                    LocalDrive = driveLetter,
                    Force = true,
                    Persistent = true
                };
                nDrive.UnMapDrive();
                return true;
            }
            catch (Exception ex)
            {
                if (!IsDriveReady(driveLetter))
                {
                    return true;
                }

                LogUtil.LogError($"TryUnmapDrive({driveLetter}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Any exception, for example from an invalid letter, gives false. Callers read that as
        /// "the drive is gone".
        /// </summary>
        private static bool IsDriveReady(string driveLetter)
        {
            try
            {
                DriveInfo di = new DriveInfo(driveLetter + ":");
                return di.IsReady;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uninstall
        /// </summary>
        /// <returns></returns>
        public bool Uninstall()
        {
            // The result is an empty string when no HKCU\Network entry holds this URL.
            // UninstallByDriveLetter then fails on new DriveInfo("") and returns false, but that
            // result is never checked.
            string driveLetter = GetDriveLetterByURL(_webDAVURL);
            try
            {
                UninstallByDriveLetter(driveLetter);
                WebDAVConfigHelper.Singleleton.SetValue("WebDAVURL", "");
            }
            catch
            {
            }
            // The result is always true. RepairAll and Repair rely on this, because they reinstall
            // whenever Uninstall returns true.
            return true;
        }

        /// <summary>
        /// Uninstallbydriverletter
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <param name="bSkipCheckDriveReady"></param>
        /// <returns></returns>
        public bool UninstallByDriveLetter(string driveLetter, bool bSkipCheckDriveReady = false)
        {
            // Unless bSkipCheckDriveReady is set, a drive that is not ready is treated as already
            // removed: the method returns true and touches neither the registry nor the config.
            try
            {
                if (!bSkipCheckDriveReady)
                {
                    DriveInfo di = new DriveInfo(driveLetter);
                    if (!di.IsReady) return true;
                }
                UninstallByLetter(driveLetter);
            }
            catch
            {
                return false;
            }

            try
            {
                // char.Parse accepts exactly one character. The Subst removal is tried for network
                // drives as well, and any failure here is ignored.
                Subst.UnmapDrive(char.Parse(driveLetter));
            }
            catch
            {
            }

            if (!bSkipCheckDriveReady)
            {
                DriveInfo di = new DriveInfo(driveLetter);
                // After unmapping, success means the drive is no longer ready. A drive that still
                // answers gives false.
                if (!di.IsReady) return true;

                return false;
            }

            return true;
        }
        public bool OpenDrive()
        {
            try
            {
                // The first choice is the letter whose Network RemotePath matches the URL.
                // Otherwise the letter from the last successful MapDrive on this same instance is
                // used.
                string driveLetter = GetDriveLetterByURL(_webDAVURL);
                if (string.IsNullOrEmpty(driveLetter) && this.mappedDriveLetter != '\0')
                {
                    driveLetter = "" + this.mappedDriveLetter;
                }
                if (!string.IsNullOrEmpty(driveLetter))
                {
                    DriveInfo di = new DriveInfo(driveLetter + ":");
                    if (di.IsReady)
                    {
                        OpenFolderWithExplorer(driveLetter + ":");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// MapDrive resets it to '\0' at its start and sets it only after the mapping succeeds, so
        /// a failed mapping leaves '\0'.
        /// </summary>
        protected char mappedDriveLetter;

        /// <summary>
        /// Attempts to open the specified folder in File Explorer using the preferred method.
        /// If that fails, it falls back to opening File Explorer at "This PC".
        /// </summary>
        /// <param name="folderPath">The folder path to open in File Explorer.</param>
        public void OpenFolderWithExplorer(string folderPath)
        {
            try
            {
                // Starting a folder path opens it through the shell. If that throws, Explorer
                // starts at its default view instead.
                Process.Start(folderPath);
            }
            catch (Exception ex)
            {
                Process.Start("explorer.exe");
            }
        }

        /// <summary>
        /// Drive exists
        /// </summary>
        /// <returns></returns>
        public char CheckDrive()
        {
            //Check if this drive is connected
            string driveLetter = GetDriveLetterByURL(_webDAVURL);
            // Both conditions must hold. A registry entry whose drive root is unreachable gives
            // '\0', so Install maps the drive again.
            if (!string.IsNullOrEmpty(driveLetter) && Directory.Exists($"{driveLetter}:\\"))
            {
                return driveLetter[0];
            }
            return '\0';
        }

        /// <summary>
        /// Uninstall all
        /// </summary>
        /// <returns></returns>
        public bool UninstallAll()
        {
            // ScanDrive yields only the saved drives that are ready, so drives that are offline
            // are not visited here. A failure on one drive is logged and makes the result false,
            // but the loop goes on.
            List<DirInfo> MappedList = ScanDrive();
            string RemoveIconCmds = "";
            bool needRemoveIcon = false;
            bool success = true;
            foreach (DirInfo di in MappedList)
            {
                try
                {
                    if (di.driveType == DirInfo.DirType.WebDAV)
                    {
                        // A separate instance carries each drive's URL, so this instance's
                        // _webDAVURL is left unchanged.
                        WindowsWebDAV wDAV = new WindowsWebDAV();
                        wDAV._webDAVURL = di.driveURL;
                        if (!wDAV.UninstallByLetter(di.driveLetter))
                        {
                            LogUtil.LogError($"UninstallAll: fail to uninstall drive {di.driveLetter} ({di.driveURL})");
                            success = false;
                        }
                    }
                    else
                    {
                        try
                        {
                            Subst.UnmapDrive(char.Parse(di.driveLetter));
                        }
                        catch
                        {
                            // A failed Subst removal is rethrown only when the drive still
                            // answers. A drive that is already gone counts as removed.
                            if (IsDriveReady(di.driveLetter))
                            {
                                throw;
                            }
                        }

                        // Icon and label cleanup below runs only when at least one Subst drive was
                        // handled.
                        needRemoveIcon = true;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError($"Catch err in UninstallAll for drive {di.driveLetter}: {ex.Message}---{ex.StackTrace}");
                    success = false;
                }
            }

            // Delete defunct drives
            RegistryHelper regHelper = new RegistryHelper();
            // Removes MountPoints2 keys whose names contain the loopback "127." prefix or the
            // tool's own domain fragment, whether or not their drives still exist.
            string[] mountpoints = regHelper.GetSubEntries(Registry.CurrentUser, $"{DRIVELABELROOTKEY}");
            if (mountpoints != null && mountpoints.Length > 0)
            {
                foreach (string name in mountpoints)
                {
                    if (name.ToLower().Contains(".wellano.") || name.ToLower().Contains("127."))
                    {
                        regHelper.DeleteSubKeyTree(Registry.CurrentUser, $"{DRIVELABELROOTKEY}{name}");
                    }
                }
            }

            //Delete drive label in registry.
            if (needRemoveIcon)
            {
                DeleteLabelInReg();
                string[] driveLetters = regHelper.GetSubEntries(Registry.LocalMachine, ICONROOTKEY);
                foreach (string driveletter in driveLetters)
                {
                    // Only icon keys carrying this tool's "WellaNo" marker subkey are queued for
                    // deletion.
                    if (regHelper.GetSubEntries(Registry.LocalMachine, $@"{ICONROOTKEY}\{driveletter}").Contains("WellaNo"))
                    {
                        string removeCmd = string.Format(DeleteIconOfDrive, driveletter);
                        // The commands are joined with '|', so a single RunCMDAsAdmin request
                        // removes every marked icon key.
                        if (string.IsNullOrEmpty(RemoveIconCmds))
                        {
                            RemoveIconCmds += removeCmd;
                        }
                        else
                        {
                            RemoveIconCmds += "|" + removeCmd;
                        }
                    }

                }

                if (!string.IsNullOrEmpty(RemoveIconCmds))
                {
                    RunCMDAsAdmin(RemoveIconCmds);
                }
            }

            return success;
        }

        /// <summary>
        /// Repair all
        /// </summary>
        /// <returns></returns>
        public bool RepairAll()
        {
            // The first exception stops the loop and returns false, and the remaining drives are
            // not repaired. WebDAV drives are reinstalled as network drives and Subst drives as
            // Subst drives, with the same name and letter.
            List<DirInfo> MappedList = ScanDrive();
            foreach (DirInfo di in MappedList)
            {
                try
                {
                    if (di.driveType == DirInfo.DirType.WebDAV)
                    {
                        string dLetter = GetDriveLetterByURL(di.driveURL);
                        WindowsWebDAV wDAV = new WindowsWebDAV();
                        wDAV._webDAVURL = di.driveURL;
                        // This reads the current customer from the shared WebDAVSystem singleton.
                        // It is stored under Network\{letter} when the drive is remapped.
                        wDAV.SetupExtensionStr($@"{Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID};");
                        if (wDAV.Uninstall())
                        {
                            wDAV.Install(di.driveName, di.driveLetter[0], false);
                        }
                    }
                    else
                    {
                        // The Subst letter is released first, so that MapDrive can assign the same
                        // letter again.
                        Subst.UnmapDrive(char.Parse(di.driveLetter));

                        WindowsWebDAV wDAV = new WindowsWebDAV();
                        wDAV._webDAVURL = di.driveURL;
                        wDAV.Install(di.driveName, char.Parse(di.driveLetter), true);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError($"{ex.Message}\r{ex.StackTrace}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Repair the native WebDAV
        /// </summary>
        /// <returns></returns>
        public bool Repair()
        {
            // Only the first scanned drive whose letter matches, ignoring case, the letter found
            // for this URL is rebuilt, through the two-argument Install. The result is true even
            // when nothing matched.
            string driveLetter = GetDriveLetterByURL(_webDAVURL);
            List<DirInfo> MappedList = ScanDrive();
            foreach (DirInfo di in MappedList)
            {
                try
                {
                    if (String.Compare(driveLetter, di.driveLetter, true) == 0)
                    {
                        WindowsWebDAV wDAV = new WindowsWebDAV();
                        wDAV._webDAVURL = di.driveURL;
                        wDAV.SetupExtensionStr(_extensionStr);
                        if (wDAV.Uninstall())
                        {
                            wDAV.Install(di.driveName, di.driveLetter[0]);
                        }
                        break;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This behaves like Repair(), plus one more case. When the URL has no Network entry, a
        /// scanned drive on dLetter is treated as a Subst drive: it is unmapped and installed again
        /// in Subst mode.
        /// </summary>
        public bool Repair(char dLetter)
        {
            string driveLetter = GetDriveLetterByURL(_webDAVURL);
            List<DirInfo> MappedList = ScanDrive();
            foreach (DirInfo di in MappedList)
            {
                try
                {
                    if (String.Compare(driveLetter, di.driveLetter, true) == 0)
                    {
                        WindowsWebDAV wDAV = new WindowsWebDAV();
                        wDAV._webDAVURL = di.driveURL;
                        wDAV.SetupExtensionStr(_extensionStr);
                        if (wDAV.Uninstall())
                        {
                            wDAV.Install(di.driveName, di.driveLetter[0], false);
                        }
                        break;
                    }
                    else if (driveLetter == "" && String.Compare(dLetter.ToString(), di.driveLetter, true) == 0)
                    {
                        Subst.UnmapDrive(dLetter);

                        WindowsWebDAV wDAV = new WindowsWebDAV();
                        wDAV._webDAVURL = di.driveURL;
                        wDAV.Install(di.driveName, dLetter, true);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError($"{ex.Message}\r{ex.StackTrace}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Scan driver
        /// </summary>
        public List<DirInfo> ScanDrive()
        {
            //Find current mounted driver and remove unexist ones
            List<DirInfo> avaliableMountedDrives = new List<DirInfo>();
            List<DirInfo> xmlSavedDriveList = XMLHelper.ReadXML();

            //Get new server proxy port
            int newPort = StringUtil.StrToInt(WebDAVConfigHelper.Singleleton.GetValue("serviceproxyport"));

            foreach (DirInfo di in xmlSavedDriveList)
            {
                string url = di.driveURL;
                // This sits outside the try block, so a saved URL that cannot be parsed makes the
                // whole scan throw.
                Uri uri = new Uri(url);
                // A configured port of zero or below falls back to ProxyServer.defaultPort. The
                // check sits inside the loop but only changes newPort once.
                if (newPort <= 0)
                {
                    newPort = ProxyServer.defaultPort;
                }
                string changeDriveURL = url;
                if (uri.Port != newPort)
                {
                    //build new url
                    changeDriveURL = uri.Scheme + "://" + uri.Host + ":" + newPort.ToString();
                    if (!string.IsNullOrEmpty(uri.PathAndQuery))
                    {
                        changeDriveURL += uri.PathAndQuery;
                    }
                }

                try
                {
                    DriveInfo driveInfo = new DriveInfo(di.driveLetter + ":");
                    if (!driveInfo.IsReady)
                    {
                        LogUtil.LogError("CheckDrive() Drive " + di.driveLetter + " is unavailable, URL=" + di.driveURL + ", try to disconnect.");
                        // A drive that is not ready is removed from Subst and left out of the
                        // result, and its saved URL is not rewritten.
                        Subst.UnmapDrive(di.driveLetter[0]);
                    }
                    else if (!avaliableMountedDrives.Contains(di))
                    {
                        // The rewritten URL is written onto the DirInfo from the XML list itself,
                        // and duplicates are skipped according to DirInfo's own equality.
                        di.driveURL = changeDriveURL;
                        avaliableMountedDrives.Add(di);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }
            }

            return avaliableMountedDrives;
        }

        /// <summary>
        /// Rebuilds a DirInfo for one letter from its Subst target. This happens only when the
        /// letter is not already listed and the target has the UNC or redirector form with an '@'.
        /// A letter that matches a saved Subst entry updates that entry in place. Otherwise a new
        /// entry is created, and it is added only when the drive is ready.
        /// </summary>
        private void CheckDrive(string dLetter, List<DirInfo> avaliableMountedDrives, List<DirInfo> xmlSavedDriveList)
        {
            try
            {
                if (avaliableMountedDrives.Where(va => va.driveLetter == dLetter).Count() > 0)
                {
                    return;
                }

                //Get web proxy server port
                int newPort = StringUtil.StrToInt(WebDAVConfigHelper.Singleleton.GetValue("serviceproxyport"));
                string mappingURL = Subst.GetDriveMapping(char.Parse(dLetter));
                if (mappingURL.StartsWith("UNC") || mappingURL.Contains("ice\\WebDavRedirector\\"))
                {
                    if (mappingURL.IndexOf("@") > 0)
                    {
                        string filteredPath = mappingURL.Substring(3, mappingURL.Length - 3).Replace("DavWWWRoot", "").Replace("\\", "/").Replace("@", ":");
                        filteredPath = "http:/" + filteredPath;

                        Uri uri = new Uri(filteredPath);
                        if (newPort <= 0)
                        {
                            newPort = ProxyServer.defaultPort;
                        }
                        string changeDriveURL = filteredPath;
                        if (uri.Port != newPort)
                        {
                            //build new url
                            changeDriveURL = uri.Scheme + "://" + uri.Host + ":" + newPort.ToString();
                            if (!string.IsNullOrEmpty(uri.PathAndQuery))
                            {
                                changeDriveURL += uri.PathAndQuery;
                            }
                        }

                        // cloudPath is "/" for a share root. Otherwise it is the target text taken
                        // from five characters past the first occurrence of the live proxy port,
                        // with slashes restored and percent escapes decoded.
                        if (mappingURL.Contains("DavWWWRoot"))
                        {
                            mappingURL = "/";
                        }
                        else
                        {
                            int index = mappingURL.IndexOf(ProxyServer.port.ToString()) + 5;
                            int number = mappingURL.Length - index;
                            mappingURL = mappingURL.Substring(index, number).Replace(@"\", "/");
                            mappingURL = Uri.UnescapeDataString(mappingURL);
                        }

                        //check if this drive has same URL
                        DirInfo existedDI = xmlSavedDriveList.FirstOrDefault(va => va.driveType == DirInfo.DirType.Subst && (va.driveURL.ToLower() == filteredPath.ToLower() || va.driveURL.ToLower() == changeDriveURL.ToLower() || new Uri(va.driveURL).Host == uri.Host));
                        if (existedDI != null)
                        {
                            if (existedDI.driveLetter != dLetter)
                            {
                                existedDI.driveLetter = dLetter;
                            }
                            if (string.Compare(existedDI.driveURL.ToLower(), changeDriveURL.ToLower(), true) != 0)
                            {
                                existedDI.driveURL = changeDriveURL;
                            }
                        }
                        else
                        {
                            existedDI = new DirInfo();
                            existedDI.driveLetter = dLetter;
                            existedDI.cloudPath = mappingURL;
                            existedDI.driveURL = changeDriveURL;
                            string name = FileSystemUtil.GetFileNameFromPath(mappingURL);
                            if (string.IsNullOrEmpty(name) || name == "\\" || name == "\\\\")
                            {
                                // Used when the path has no final segment, for example the root
                                // "/".
                                name = "My Cloud Drive";
                            }
                            existedDI.driveName = name;
                            existedDI.customerID = Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID.ToString();
                            existedDI.driveType = DirInfo.DirType.Subst;
                        }


                        try
                        {
                            DriveInfo driveInfo = new DriveInfo(existedDI.driveLetter + ":");
                            if (!driveInfo.IsReady)
                            {
                                LogUtil.LogError("CheckDrive() Drive " + existedDI.driveLetter + " is unavailable, URL=" + existedDI.driveURL + ", try to disconnect.");
                                Subst.UnmapDrive(existedDI.driveLetter[0]);
                            }
                            else
                            {
                                if (!avaliableMountedDrives.Contains(existedDI))
                                {
                                    avaliableMountedDrives.Add(existedDI);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError($"{ex.Message}\r{ex.StackTrace}");
            }
        }

        /// <summary>
        /// This runs a full ScanDrive on a fresh instance, so any saved drive that is not ready is
        /// also removed from Subst as a side effect.
        /// </summary>
        public static bool isHaveSubstDrive()
        {
            WindowsWebDAV wWebDAV = new WindowsWebDAV();
            List<DirInfo> list = wWebDAV.ScanDrive();
            return list.Where(va => va.driveType == DirInfo.DirType.Subst).Count() > 0;
        }

        /// <summary>
        /// Mount the driver
        /// </summary>
        /// <param name="url"></param>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        private bool MapDrive(string url, string name, char driveLetter, bool isEnableSubst)
        {
            // The letter and the MountPoints2 snapshot are both taken before mapping. The Subst
            // branch later finds the key Windows created by comparing it with this snapshot.
            mappedDriveLetter = '\0';
            RegistryHelper regHelper = new RegistryHelper();
            string[] oldKeys = regHelper.GetSubEntries(Registry.CurrentUser, DRIVELABELROOTKEY);

            char availableDriveName = 'Z';

            if (driveLetter == '\0')
            {
                DriveInfo[] drives = DriveInfo.GetDrives();

                // Letters from 'D' to 'X' are tried in order ('D' + 21 is 'Y', which is excluded).
                // The first letter that no DriveInfo root starts with is used. If all are taken,
                // 'Z' remains.
                for (int sequence = (int)'D'; sequence < ('D' + 21); sequence++)
                {
                    if (drives.FirstOrDefault(drive => drive.Name.StartsWith(((char)sequence).ToString(), StringComparison.OrdinalIgnoreCase)) == null)
                    {
                        availableDriveName = (char)sequence;
                        break;   // Found us an Available Drive 
                    }
                }
            }
            else
            {
                availableDriveName = driveLetter;
            }
            // The ShareName passed to the helper, and the MountPoints2 names derived later, use
            // literal spaces.
            url = url.Replace("%20", " ");
            try
            {
                //Map the driver
                NetworkDriveHelper nDrive = new NetworkDriveHelper();
                nDrive.Force = true; // 2010/03/04 - We should force it to use the drive letter
                if (isEnableSubst)
                {
                    // In Subst mode the WebDAV connection is made without a letter, and
                    // Subst.MapDrive below attaches the letter to the redirector path.
                    nDrive.LocalDrive = "";
                }
                else
                {
                    nDrive.LocalDrive = "" + availableDriveName;
                }
                nDrive.ShareName = url;
                nDrive.Persistent = true;
                nDrive.MapDrive();
                nDrive = null;
                if (isEnableSubst)
                {
                    string mapTo = "";
                    if (url.ToLower().StartsWith("https:"))
                    {
                        mapTo = url.ToLower().Replace("https:", "").Replace("/", "\\").Replace(":", "@");
                    }
                    else
                    {
                        mapTo = url.ToLower().Replace("http:", "").Replace("/", "\\").Replace(":", "@");
                    }
                    Uri driveUri = new Uri(url);
                    if (string.Compare(driveUri.AbsolutePath, "/") == 0)
                    {
                        if (!mapTo.EndsWith("/"))
                        {
                            mapTo += "/";
                        }
                        mapTo += "DavWWWRoot";
                    }
                    Subst.MapDrive(availableDriveName, mapTo);
                    // Blocks the caller for four seconds before the MountPoints2 comparison, which
                    // looks for the key created by the new mapping.
                    Thread.Sleep(4000);
                }

                mappedDriveLetter = availableDriveName;
            }
            catch (Exception ex)
            {
                Uri driveUri = new Uri(url);
                // The original exception is replaced by a localized message built from the
                // requested letter (which may be '\0'), the path with backslashes, and the inner
                // message. The stack trace is only logged.
                string errMsg = string.Format(ResManager.GetResString("mapdriveFailed"), driveLetter, driveUri.AbsolutePath.Replace("/", "\\"), ex.Message);
                LogUtil.LogError($"Catch err in WindowsWebDAV.MapDrive / NetworkDriveHelper: {ex.Message}---{ex.StackTrace}");
                throw new Exception(errMsg);
            }

            //add drive name in registry.
            try
            {
                if (isEnableSubst)
                {
                    string[] newKeys = regHelper.GetSubEntries(Registry.CurrentUser, DRIVELABELROOTKEY);
                    // New keys are found by comparing counts. If the counts are equal, no label is
                    // written. Each key that did not exist before gets the label and a marker
                    // subkey.
                    if (oldKeys.Count() != newKeys.Count())
                    {
                        foreach (string key in newKeys)
                        {
                            if (oldKeys.Where(va => va == key).Count() == 0)
                            {
                                regHelper.SetStringValue(Registry.CurrentUser, $@"{DRIVELABELROOTKEY}\{key}", "_LabelFromReg", name);
                                regHelper.CreateSubKey(Registry.CurrentUser, $@"{DRIVELABELROOTKEY}\{key}\DriveHQ");
                            }
                        }
                    }
                }
                else
                {
                    // Both label values are written on every candidate name from
                    // GetDriveMountPoints, so whichever form Explorer uses for this mapping gets
                    // the label.
                    string[] mountPoints = GetDriveMountPoints(url);

                    //add drive label
                    foreach (string key in mountPoints)
                    {
                        regHelper.SetStringValue(Registry.CurrentUser, $"{DRIVELABELROOTKEY}{key}", "_LabelFromReg", name);
                        regHelper.SetStringValue(Registry.CurrentUser, $"{DRIVELABELROOTKEY}{key}", "_LabelFromDesktopINI", name);
                    }
                    // Refresh File Explorer "This PC"
                    FileExplorerMgr.Refresh();

                    // Records the letter under the URL's hash tag. UninstallByLetter deletes this
                    // key.
                    regHelper.SetStringValue(Registry.CurrentUser, $"{DRIVELABELROOTKEY}{GetURLTag(url)}", "_DriveLetter", "" + availableDriveName);

                    //When network drive is mapped, a value named "_DriveName" is to be created and saved under HKCU->Network->x.
                    regHelper.SetStringValue(Registry.CurrentUser, $"Network\\{availableDriveName}", "_DriveName", $@"{name}");

                    if (!string.IsNullOrEmpty(_extensionStr))
                    {
                        regHelper.SetStringValue(Registry.CurrentUser, $"Network\\{availableDriveName}", "ExtensionStr", $@"{_extensionStr}");
                    }

                }

                //Change the icon
                string icoPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Icon.ico");
                try
                {
                    // When HKLM already has a defaulticon for this letter that points at the same
                    // Icon.ico, the elevated call is skipped and the mapping reports success.
                    string existedDriveLetter = regHelper.GetSubEntries(Registry.LocalMachine, ICONROOTKEY).FirstOrDefault(va => va == $"{availableDriveName}");
                    if (!string.IsNullOrEmpty(existedDriveLetter) && regHelper.GetSubEntries(Registry.LocalMachine, $@"{ICONROOTKEY}\{existedDriveLetter}").Contains("defaulticon"))
                    {
                        string existedPath = regHelper.GetStringValue(Registry.LocalMachine, $@"{ICONROOTKEY}\{existedDriveLetter}\defaulticon");
                        if (existedPath == icoPath)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError($"{ex.Message} --- {ex.StackTrace}");
                }

                string addIconCmd = string.Format(AddIconForDrive, availableDriveName, icoPath);
                // The empty "WellaNo" subkey marks the icon entry as this tool's own. UninstallAll
                // only deletes icon keys that carry the marker.
                string addIconCmd2 = $"Reg add \"HKLM\\{ICONROOTKEY}{availableDriveName}\\WellaNo\" /f";
                // Both commands go in one elevated request. Its result is ignored, so a refused
                // elevation still counts as a successful mapping.
                RunCMDAsAdmin(addIconCmd + "|" + addIconCmd2);
            }
            catch (Exception ex)
            {
                // Rethrown with only the message, so the original exception type and stack are
                // lost to callers.
                throw new Exception(ex.Message);
            }
            return true;
        }


        /// <summary>
        /// Runs the same icon step as the end of MapDrive for any letter. It returns early when the
        /// letter already shows this tool's Icon.ico, and otherwise asks for elevation to set the
        /// icon and the marker.
        /// </summary>
        public void ChangeDriveIcon(string availableDriveName)
        {
            string icoPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Icon.ico");
            string addIconCmd2;
            try
            {
                RegistryHelper regHelper = new RegistryHelper();
                string existedDriveLetter = regHelper.GetSubEntries(Registry.LocalMachine, ICONROOTKEY).FirstOrDefault(va => va == $"{availableDriveName}");
                if (!string.IsNullOrEmpty(existedDriveLetter) && regHelper.GetSubEntries(Registry.LocalMachine, $@"{ICONROOTKEY}\{existedDriveLetter}").Contains("defaulticon"))
                {
                    string existedPath = regHelper.GetStringValue(Registry.LocalMachine, $@"{ICONROOTKEY}\{existedDriveLetter}\defaulticon");
                    LogUtil.LogInfo($"icon path:{existedPath}, {icoPath}");
                    if (existedPath == icoPath)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError($"{ex.Message} --- {ex.StackTrace}");
            }

            string addIconCmd = string.Format(AddIconForDrive, availableDriveName, icoPath);
            addIconCmd2 = "Reg add \"" + "HKLM\\SOFTWARE\\MICROSOFT\\WINDOWS\\CURRENTVERSION\\EXPLORER\\DRIVEICONS\\" + availableDriveName + "\\WellaNo\" /f";
            RunCMDAsAdmin(addIconCmd + "|" + addIconCmd2);

        }


        /// <summary>
        /// Get Drive Letter
        /// </summary>
        /// <returns></returns>
        public string GetDriveLetter()
        {
            return GetDriveLetterByURL(_webDAVURL);
        }

        /// <summary>
        /// GetDriveLetterByURL
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string GetDriveLetterByURL(string url)
        {
            RegistryHelper regHelper = new RegistryHelper();
            try
            {
                string[] dLetters = regHelper.GetSubEntries(Registry.CurrentUser, "Network");
                if (dLetters != null && dLetters.Length > 0)
                {
                    foreach (string dLetter in dLetters)
                    {
                        string remotePath = regHelper.GetStringValue(Registry.CurrentUser, @"Network\" + dLetter, "RemotePath");

                        if (!string.IsNullOrEmpty(remotePath) && remotePath.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
                        {
                            //Try to find the correct one
                            Uri uri = new Uri(url);
                            string urlString = uri.AbsoluteUri;
                            Uri pathUri = new Uri(remotePath);
                            string pathString = pathUri.AbsoluteUri;

                            if (String.Compare(urlString, pathString, true) == 0)
                            {
                                return dLetter;
                            }
                        }
                    }
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// The tag comes from the URL's String.GetHashCode, so MapDrive and UninstallByLetter must
        /// pass exactly the same URL text to reach the same key.
        /// </summary>
        private string GetURLTag(string url)
        {
            return $"{url.GetHashCode()}.webdav.talroro";
        }

        private string[] GetDriveMountPoints(string url)
        {
            int majorVersion = Environment.OSVersion.Version.Major;
            url = url ?? "";

            RegistryHelper regHelper = new RegistryHelper();

            //Create different discription mapping to the drive
            string[] idxTypes = { "", "#DavWWWRoot", url };

            List<string> mountPoint = new List<string>();
            String key = "";

            if (url.EndsWith("/"))
            {
                url = url.Substring(0, url.Length - 1);
            }

            // A null URL has become "" here, and new Uri("") throws, so callers must pass an
            // absolute URL.
            Uri tmpUri = new Uri(url);

            for (int i = 0; i < idxTypes.Length; i++)
            {
                key = $"##{tmpUri.Host}";
                if (tmpUri.Port != 80)
                {
                    key += $"@{tmpUri.Port}";
                }
                key += idxTypes[i] + (!string.IsNullOrEmpty(tmpUri.AbsolutePath) && tmpUri.AbsolutePath != "/" ? tmpUri.AbsolutePath.Replace("/", "#") : "");
                AddMappingURL(mountPoint, key);
                if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    key = $"##{tmpUri.Host}@SSL{idxTypes[i]}" + (!string.IsNullOrEmpty(tmpUri.AbsolutePath) && tmpUri.AbsolutePath != "/" ? tmpUri.AbsolutePath.Replace("/", "#") : "");
                    AddMappingURL(mountPoint, key);
                }
            }

            //If URL not finished with '/', Windows will add '/', so we need to add this suffix.
            AddMappingURL(mountPoint, url);
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            AddMappingURL(mountPoint, url);


            return mountPoint.ToArray();
        }

        private void AddMappingURL(List<string> listKies, string url)
        {
            // "%20" is replaced only when it appears after the first character. Text that starts
            // with "%20" is added unchanged.
            if (url.IndexOf("%20") > 0)
            {
                url = url.Replace("%20", " ");
            }
            listKies.Add(url);
        }

        /// <summary>
        /// Checks the webclient service to make sure it is running
        /// </summary>
        public static bool CheckWebClientService()
        {
            // The result is never false: a missing or disabled service throws with a localized
            // message. Every exception is rewrapped in a plain Exception carrying the same
            // message.
            try
            {
                LogUtil.LogInfo("Chec kWebClient service");
                string ret = ProxyServer.ExecRemoteMethod("CheckIfInstalled");
                if (String.Compare(ret, "NotInstalled", true) == 0)
                {
                    throw new Exception(ResManager.GetResString("MapDriveNativeNoWebClient"));
                }

                string ret2 = ProxyServer.ExecRemoteMethod("CheckIfDisabled");
                if (String.Compare(ret2, "Disabled", true) == 0)
                {
                    throw new Exception(ResManager.GetResString("MapDriveWebClientDisable"));
                }

                CheckWebClientServiceInternal();
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Asks the proxy service for its Windows workaround. On major versions below 10 it also
        /// restarts WebClient, and it then applies the local WebDAV fixes.
        /// </summary>
        public static void CheckWebClientServiceInternal()
        {
            ProxyServer.ExecRemoteMethod("FixWindowsBug");

            int majorVersion = Environment.OSVersion.Version.Major;
            if (majorVersion < 10)
            {
                string ret;
                ret = ProxyServer.ExecRemoteMethod("RestartWebClient");
            }

            FixSomeWebDAVBugs();

        }

        /// <summary>
        /// Applies the Office WebDAV fixes and then disables automatic network configuration. It
        /// runs from both Install paths, so it is applied again on each call.
        /// </summary>
        private static void FixSomeWebDAVBugs()
        {
            OfficeHelper oh = new OfficeHelper();
            oh.FixWebDAVIssues();

            WebDAVProxyCore.Util.WindowsWebDAVBugFix.DisableNetworkAutoConfig();
        }


        /// <summary>
        /// Host names go under ZoneMap\Domains and IP addresses under ZoneMap\Ranges, both marked
        /// as zone 1. Non-http URLs and URLs with no host change nothing. Errors are only logged.
        /// </summary>
        public static void FixHarmfulFileWarning(string url)
        {
            try
            {
                /*
                Do not display a warning message prompting users 'to understand the security risk'
                when Files are moved or copied from the HTML frames domain location to the destination directory.(Windows 7 SP2)
                https://support.microsoft.com/en-us/help/963295/do-not-display-a-warning-message-prompting-users-to-understand-the-sec

                For help in critical or wide deployment conditions, check the following knowledge base articles:
                How to troubleshoot problems that are related to Security Warning in Internet Explorer
                https://support.microsoft.com/en-us/help/927098/how-to-troubleshoot-problems-that-are-related-to-security-warning-in-i
                 */
                if (string.IsNullOrEmpty(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                Uri uri = new Uri(url);
                string host = uri.Host;
                if (string.IsNullOrEmpty(host))
                {
                    return;
                }

                RegistryHelper regHelper = new RegistryHelper();
                if (!IPAddress.TryParse(host, out IPAddress dummyParsedIp))
                {
                    AddHostToIntranetDomains(regHelper, host);
                }
                else
                {
                    AddIPToIntranetRanges(regHelper, host);
                }

                // The settings-changed notice is sent before the refresh, so that WinInet picks up
                // the new zone entries without a restart.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);

                LogUtil.LogInfo($"FixHarmfulFileWarning: host '{host}' has been added into Local intranet zone.");
            }
            catch (Exception ex)
            {
                LogUtil.LogError($"FixHarmfulFileWarning: {ex.Message}\r{ex.StackTrace}");
            }
        }

        /// <summary>
        /// A missing value is read as 1. The policy is changed to 0 (allow) only when it is
        /// currently 1. Any other value, such as 3, is left as it is.
        /// </summary>
        private static void AllowShellMoveCopyFromInternetZone()
        {
            RegistryKey zoneKey = Registry.CurrentUser.OpenSubKey(INTERNETZONE3KEY);
            object currentValue = zoneKey?.GetValue(URLACTION_SHELL_MOVE_OR_COPY);
            int currentPolicy = currentValue == null ? ZONE_LOCAL_INTRANET : Convert.ToInt32(currentValue);

            if (currentPolicy == 1)
            {
                Registry.SetValue($@"HKEY_CURRENT_USER\{INTERNETZONE3KEY}", URLACTION_SHELL_MOVE_OR_COPY, 0, RegistryValueKind.DWord);
                LogUtil.LogInfo($"AllowShellMoveCopyFromInternetZone: Internet zone URLACTION_SHELL_MOVE_OR_COPY (0x1802) set to allow.");
            }
        }

        private static void AddHostToIntranetDomains(RegistryHelper regHelper, string host)
        {
            host = host.ToLower();
            string keyPath;

            // Example: "files.example.com" maps to Domains\example.com\files, and
            // "a.b.example.com" to Domains\example.com\a.b. A host with at most one dot, such as
            // "server" or "example.com", uses a single key.
            if (host.Count(c => c == '.') <= 1)
            {
                keyPath = $@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\{host}";
            }
            else
            {
                int lastDot = host.LastIndexOf('.');
                int secondLastDot = host.LastIndexOf('.', lastDot - 1);
                string domain = host.Substring(secondLastDot + 1);
                string subdomain = host.Substring(0, secondLastDot);
                keyPath = $@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\{domain}\{subdomain}";
            }

            // Each scheme value is written only when it is missing, so an existing zone choice for
            // this host is kept.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                if (key?.GetValue("http") == null)
                {
                    regHelper.SetDWORDValue(Registry.CurrentUser, keyPath, "http", 1);
                }
            }

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                if (key?.GetValue("https") == null)
                {
                    regHelper.SetDWORDValue(Registry.CurrentUser, keyPath, "https", 1);
                }
            }
        }

        /// <summary>
        /// A new Range key is added only when no existing key has a ":Range" equal to this IP,
        /// ignoring case and surrounding spaces. Wildcard or CIDR ranges that would cover the IP
        /// are not recognized.
        /// </summary>
        private static void AddIPToIntranetRanges(RegistryHelper regHelper, string ip)
        {
            string rangeRootKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Ranges";

            // 1. Enumerate all direct subkeys (each one is a Range entry)
            string[] rangeKeys = regHelper.GetSubEntries(Registry.CurrentUser, rangeRootKey);

            // Store existing range key names
            var usedKeys = new List<string>();
            bool ipAlreadyExists = false;

            if (rangeKeys != null)
            {
                foreach (var key in rangeKeys)
                {
                    // remember the key name so we don't re-use it below
                    usedKeys.Add(key);

                    string val = regHelper.GetStringValue(Registry.CurrentUser, $@"{rangeRootKey}\{key}", ":Range");
                    // 2. If we find exactly this IP, mark that we already have it
                    if (!string.IsNullOrEmpty(val) && string.Compare(val.Trim(), ip, true) == 0)
                    {
                        ipAlreadyExists = true;
                    }
                }
            }

            // 3. If the IP is already there, do not add a duplicate
            if (ipAlreadyExists)
            {
                return;
            }

            // 4. Otherwise, find the next unused "RangeN" key, e.g. "Range0", "Range1", etc.
            string newRangeKeyName = GetAvailableRangeKeyName(usedKeys);

            // 5. Create:
            //      HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Ranges\Range{N}
            //
            //    Then set:
            //      ":Range" = ip                     (REG_SZ)
            //      "*"      = 1                      (REG_DWORD)
            //      "http"   = 1                      (REG_DWORD)
            //      "https"  = 1                      (REG_DWORD)
            //      "file"   = 1                      (REG_DWORD)
            //
            //    This marks zone 1 (Local Intranet). Setting "*" ensures every port/protocol is trusted.
            regHelper.SetStringValue(Registry.CurrentUser, $@"{rangeRootKey}\{newRangeKeyName}", ":Range", ip);
            regHelper.SetDWORDValue(Registry.CurrentUser, $@"{rangeRootKey}\{newRangeKeyName}", "*", 1);
            regHelper.SetDWORDValue(Registry.CurrentUser, $@"{rangeRootKey}\{newRangeKeyName}", "http", 1);
            regHelper.SetDWORDValue(Registry.CurrentUser, $@"{rangeRootKey}\{newRangeKeyName}", "https", 1);
            regHelper.SetDWORDValue(Registry.CurrentUser, $@"{rangeRootKey}\{newRangeKeyName}", "file", 1);
        }

        /// <summary>
        /// Given the list of existing Range keys, return the first "RangeN" 
        /// (with ascending N starting at 0) that is not already in the list.
        /// </summary>
        private static string GetAvailableRangeKeyName(List<string> usedKeys)
        {
            // Example: with "Range0" and "Range2" in use, the result is "Range1". The comparison
            // ignores case, so "range1" also blocks "Range1".
            int idx = 0;
            while (true)
            {
                string candidate = $"Range{idx}";
                // If this candidate name is not present in usedKeys, it's free
                if (!usedKeys.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                {
                    return candidate;
                }
                idx++;
            }
        }

        /// <summary>
        /// The command text, which may hold several commands joined with '|', is passed to the
        /// proxy service. Only a "Success" reply, ignoring case, gives true. Any other reply sends
        /// a message to the tool's window by title. Exceptions are logged and give false.
        /// </summary>
        public static bool RunCMDAsAdmin(string command)
        {
            try
            {
                string ret = ProxyServer.ExecRemoteMethod("RunCMDAsAdmin", command);
                if (String.Compare("Success", ret, true) == 0)
                {
                    return true;
                }
                else
                {
                    Win32APIUtil.SendMessage("WellaNo WebDAV Drive Mapping Tool", "MMessage", 0);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError($"{command} /r Exception: {ex.Message}");
            }
            return false;
        }

        public static void DeleteExpiredWebDAVReg(List<DirInfo> MappedList)
        {
            //Store current saved url in xml file
            List<string> storedURL = new List<string>();
            // A null list leaves storedURL empty, so every key that passes the name filter below
            // is deleted.
            MappedList?.ForEach(d =>
            {
                string url = d.driveURL;
                WindowsWebDAV wDAV = new WindowsWebDAV();
                string[] kies = wDAV.GetDriveMountPoints(url);
                storedURL.AddRange(kies);
            });

            // The pattern matches a braced group of five word runs joined by dashes. A key whose
            // whole name equals the match is a volume GUID key and is never deleted here.
            string guidFilter = @"({\w*-\w*-\w*-\w*-\w*})";
            RegistryHelper regHelper = new RegistryHelper();
            string[] mountpoints = regHelper.GetSubEntries(Registry.CurrentUser, $"{DRIVELABELROOTKEY}");
            for (int i = 0; i < mountpoints.Length; i++)
            {
                string name = mountpoints[i];
                if (storedURL.Where(va => va == name).Count() == 0 && Regex.Match(name, guidFilter).Value != name)
                {
                    // Only keys that look like this tool's own are removed: the default proxy port
                    // 40960, port 79, the live proxy port, or the "webdav.talroro" tag made by
                    // GetURLTag. Any other stale MountPoints2 entry is left alone.
                    if (name.Contains("@40960") || name.Contains("@79") || name.Contains(":40960") || name.Contains(":79") || name.Contains($"@{ProxyServer.port}") || name.Contains($":{ProxyServer.port}") || name.Contains("webdav.talroro"))
                    {
                        string keyToDel = $"{DRIVELABELROOTKEY}{name}";

                        regHelper.DeleteSubKeyTree(Registry.CurrentUser, keyToDel);
                        LogUtil.LogInfo($"Reg delete {keyToDel}");
                    }
                }
            }
        }

        /// <summary>
        /// Delete drive label in registry, including _LabelFromReg, _LabelFromDesktopINI.
        /// </summary>
        public static void DeleteLabelInReg()
        {
            // Only the labels of bare volume GUID keys that carry the marker subkey are touched.
            // Keys without the marker are left for ChangeLabelInReg.
            string guidFilter = @"({\w*-\w*-\w*-\w*-\w*})";
            RegistryHelper regHelper = new RegistryHelper();
            string[] mountpoints = regHelper.GetSubEntries(Registry.CurrentUser, $"{DRIVELABELROOTKEY}");
            for (int i = 0; i < mountpoints.Length; i++)
            {
                string name = mountpoints[i];

                string guidName = Regex.Match(name, guidFilter).Value;
                // Only bare volume-GUID keys are examined, and a key is deleted only when it
                // carries this tool's "WellaNo" subkey and has at least one value.
                if (guidName == name)
                {
                    string[] wellaNoGuid = regHelper.GetSubEntries(Registry.CurrentUser, $"{DRIVELABELROOTKEY}\\{name}");
                    var driveLabel = regHelper.GetValueNames(Registry.CurrentUser, $"{DRIVELABELROOTKEY}\\{name}");

                    if (wellaNoGuid.Contains("WellaNo") && driveLabel.Count() >= 1)
                    {
                        regHelper.DeleteSubKeyTree(Registry.CurrentUser, $"{DRIVELABELROOTKEY}\\{name}");
                        string keyValue = driveLabel[0];
                        if (String.Compare(keyValue, "_LabelFromDesktopINI", true) == 0)
                        {
                            string value = regHelper.GetStringValue(Registry.CurrentUser, $"{DRIVELABELROOTKEY}\\{name}", keyValue);
                            if (string.IsNullOrEmpty(value))
                            {
                                regHelper.DeleteSubKeyTree(Registry.CurrentUser, $"{DRIVELABELROOTKEY}\\{name}");
                                LogUtil.LogInfo($"Reg delete {DRIVELABELROOTKEY}\\{name}");
                            }
                        }
                    }
                }
            }
        }

        public static void RuninService(string methodName)
        {
        }

        /// <summary>
        /// Labels bare volume GUID keys that lack the marker and whose first value is an empty
        /// _LabelFromDesktopINI. Each such key gets _LabelFromReg and the marker subkey, so
        /// DeleteLabelInReg can remove it later.
        /// </summary>
        public static void ChangeLabelInReg(string driveName)
        {
            try
            {
                bool renameSucccessful = false;
                string updatedDriveName = "";
                string guidFilter = @"({\w*-\w*-\w*-\w*-\w*})";
                if (string.IsNullOrEmpty(driveName))
                {
                    driveName = "My Cloud Drive";
                }

                RegistryHelper regHelper = new RegistryHelper();
                string[] mountpoints = regHelper.GetSubEntries(Registry.CurrentUser, $"{DRIVELABELROOTKEY}");
                for (int i = 0; i < mountpoints.Length; i++)
                {
                    string name = mountpoints[i];

                    string guidName = Regex.Match(name, guidFilter).Value;
                    if (guidName == name)
                    {
                        string[] wellaNoGuid = regHelper.GetSubEntries(Registry.CurrentUser, $@"{DRIVELABELROOTKEY}\{name}");
                        var driveLabel = regHelper.GetValueNames(Registry.CurrentUser, $@"{DRIVELABELROOTKEY}\{name}");
                        if (!wellaNoGuid.Contains("WellaNo") && (driveLabel?.Length ?? 0) > 0)
                        {
                            string keyValue = driveLabel[0];
                            if (String.Compare(keyValue, "_LabelFromDesktopINI", true) == 0)
                            {
                                string value = regHelper.GetStringValue(Registry.CurrentUser, $"{DRIVELABELROOTKEY}\\{name}", keyValue);
                                if (string.IsNullOrEmpty(value))
                                {
                                    if (string.IsNullOrEmpty(updatedDriveName))
                                    {
                                        // The name is chosen once, for the first key that
                                        // qualifies. If exactly one drive is mapped and it has a
                                        // name, that name is used; otherwise driveName is used,
                                        // with "My Cloud Drive" as the default.
                                        List<DirInfo> mappedList = MapPathConversionHelper.GetMappedDrives();
                                        if (mappedList != null && mappedList.Count() == 1)
                                        {
                                            foreach (DirInfo di in mappedList)
                                            {
                                                updatedDriveName = di.driveName;
                                                if (!string.IsNullOrEmpty(updatedDriveName))
                                                {
                                                    driveName = updatedDriveName;
                                                    LogUtil.LogInfo($"[UpdateDriveName] - Rename drive name:{updatedDriveName}");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            updatedDriveName = driveName;
                                        }
                                    }
                                    regHelper.SetStringValue(Registry.CurrentUser, $"{DRIVELABELROOTKEY}\\{name}", "_LabelFromReg", driveName);
                                    regHelper.CreateSubKey(Registry.CurrentUser, $"{DRIVELABELROOTKEY}\\{name}\\WellaNo");
                                    renameSucccessful = true;
                                }
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(updatedDriveName))
                {
                    LogUtil.LogInfo($"[UpdateDriveName] - Get new drive name:{updatedDriveName}");
                }

                if (renameSucccessful)
                {
                    // A missing Explorer window is only logged, and the This PC refresh still
                    // runs.
                    if (!FileExplorerMgr.HasExplorerWindow())
                    {
                        LogUtil.LogInfo($"[UpdateDriveName] - Cannot find the File Explorer window.");
                    }

                    // Refresh the displayed drive name in File Explorer
                    LogUtil.LogInfo($"[UpdateDriveName] - Refresh \"This PC\" in File Explorer");
                    ShellRefresh.RefreshThisPC();
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message);
            }
        }
        #endregion Interface Implementation
        #region Class variables
        /// <summary>
        /// Static, so all instances share it, including the temporary instances used by repairs. It
        /// is set only after a successful check, and nothing in this class resets it.
        /// </summary>
        private static bool svcChecked = false; //Whether the WebClient service is checked or not
        #endregion
        #endregion
    }
}
