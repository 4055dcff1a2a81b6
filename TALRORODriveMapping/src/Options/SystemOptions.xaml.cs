/*
 * Backs the system settings tab: it loads autorun, lock file type, offline mode and cache values
 * from the settings view model and the config helper, keeps the text boxes in range while the user
 * types, and writes everything back when Save is clicked. InitCacheInfo builds the cache folder
 * path and stores it in the hyperlink. calculateCacheFolderSize, the open folder link and Clear
 * Cache all read the path back from that hyperlink, so InitCacheInfo must run before any of them.
 * Folder sizing and cache clearing run through AsyncRun, and their results are applied in
 * completion callbacks. A change of proxy mode on save hands the success message to a repair
 * callback on the owner window.
 */
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.Options;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Control;
using TALRORO.DriveMapping.ViewModel;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using WebDAVProxyCore.Util;
using StringUtil = TALRORO.Common.Util.StringUtil;
using LogUtil = TALRORO.Common.Util.LogUtil;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// Interaction logic for SystemOptions.xaml
    /// </summary>
    public partial class SystemOptions : OptionControlBase
    {
        #region Instance

        public SystemOptions()
        {
            InitializeComponent();

            // The tip is built in two parts: the first resource text followed by a line break,
            // then the second text as a red TextBlock with a 3 unit top margin, wrapped in an
            // InlineUIContainer so it can carry its own colour and margin.
            toIntitilizeData = true;

            // Configure the tip of the auto lock file type
            autoLockFileTypeTipTextBlock.Inlines.Add(
                SystemOptions.GetResString("AutoLockFileTypeTipTextBlock") + "\n");
            autoLockFileTypeTipTextBlock.Inlines.Add(new InlineUIContainer
            {
                Child = new TextBlock
                {
                    Text = SystemOptions.GetResString("AutoLockFileTypeTipTextBlock1"),
                    Foreground = Brushes.Red,
                    Margin = new Thickness(0, 3, 0, 0)
                }
            });

            // Enables or disables the lock type text box from the checkbox's initial state, before
            // the saved list is loaded into it.
            UpdateLockFileTypeTextBoxState( cbxAutoLockFileType.IsChecked.Value);

            // Init lock file type
            lockFileTypeTextBox.Text = StaticView.vmSettings.AutoLockFileType;

            // Fills in the cache path, size, limit and expiry fields, and starts the background
            // size scan.
            InitCacheInfo();

            // The offline mode checkbox comes from the config helper, not from the view model
            // bound in Settings_Loaded.
            bool isAllowOfflineMode = Code.StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("AllowOfflineMode"));
            this.cbxAllowOfflineMode.IsChecked = isAllowOfflineMode;
        }

        #endregion Instance

        #region Private Functions

        protected override void Settings_Loaded(object sender, EventArgs e)
        {
            // DataContext is set through BeginInvoke, so the binding is applied after the
            // dispatcher finishes its current work; any exception while assigning it is discarded.
            this.Dispatcher.BeginInvoke(
                new DelegateDispatcher(() =>
                {
                    try
                    {
                        this.gridSystemOptions.DataContext = StaticView.vmSettings;
                    }
                    catch (Exception)
                    {
                    }
                }));
        }

        /// <summary>
        /// Returns a new control each time, so the tab always reloads its values from settings
        /// instead of keeping earlier edits.
        /// </summary>
        public override OptionControlBase NewInstance()
        {
            return new SystemOptions();
        }

        private void txtSynchronizeTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The text is parsed with 0 as the fallback and written back, then clamped to 1
            // through 10000; for example, "0" becomes "1" and "20000" becomes "10000".
            int i = StringUtil.StrToInt(this.txtSynchronizeTime.Text, 0);
            this.txtSynchronizeTime.Text = i.ToString();

            if (i < 1)
                this.txtSynchronizeTime.Text = "1";
            if (i > 10000)
                this.txtSynchronizeTime.Text = "10000";
        }

        private void tbCacheExpiredDays_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Days are clamped to 0 through 89478461 and written back, and the label switches
            // between singular and plural; "1" shows "1 day" and "-5" shows "0 days".
            int i = StringUtil.StrToInt(this.tbCacheExpiredDays.Text, 0);
            if (i < 0)
                i = 0;
            if (i > 89478461)
                i = 89478461;

            this.tbCacheExpiredDays.Text = i.ToString();
            this.tbDaysLabel.Text = i == 1 ? "day" : "days";
        }

        private void tbCacheExpiredHours_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Hours are clamped to 1 through 23; for example, "25" becomes "23 hours" and "0"
            // becomes "1 hour".
            int i = StringUtil.StrToInt(this.tbCacheExpiredHours.Text, 0);
            if (i < 1)
                i = 1;
            if (i > 23)
                i = 23;

            this.tbCacheExpiredHours.Text = i.ToString();
            this.tbHoursLabel.Text = i == 1 ? "hour" : "hours";
        }

        private void Hyperlink_OpenCacheFolder(object sender, RequestNavigateEventArgs e)
        {
            // The path comes from the hyperlink's NavigateUri, which InitCacheInfo sets to the
            // per-customer cache folder.
            DirectoryInfo dirInfo = new DirectoryInfo(e.Uri.LocalPath);

            // if folder don't exist, we can try to open the parent folder
            if (!dirInfo.Exists)
            {
                // Up to two parent levels are tried. If the customer folder has not been created
                // yet, its root or the root's parent opens instead.
                dirInfo = dirInfo.Parent;
            }
            if (!dirInfo.Exists)
            {
                dirInfo = dirInfo.Parent;
            }
            if (!dirInfo.Exists)
            {
                CustomMsgBox.Show("Cache folder does not exist.", this._windowBase, "");
                return;
            }

            // Passing a directory path to Process.Start opens the folder in the shell; marking the
            // event handled keeps the hyperlink from navigating itself.
            Process.Start(new ProcessStartInfo(dirInfo.FullName));
            e.Handled = true;
        }

        private void btnChangeCacheDir_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                string destCachePath = dialog.SelectedPath;
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(destCachePath))
                {
                    DirectoryInfo destCacheDirInfo = new DirectoryInfo(destCachePath);

                    // The folder is rejected if it is missing or carries the ReadOnly attribute,
                    // and in those cases no config value changes.
                    if (!destCacheDirInfo.Exists)
                    {
                        CustomMsgBox.Show("The path you selected does not exist.", this._windowBase, "");
                        return;
                    }

                    if ((destCacheDirInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        CustomMsgBox.Show("The path you selected is readonly.", this._windowBase, "");
                        return;
                    }

                    // Only the root is stored; InitCacheInfo adds the customer ID and refreshes
                    // the path, size and limits. For example, choosing D:\Cache for customer 42
                    // shows D:\Cache\42.
                    WebDAVConfigHelper.Singleleton.SetValue("CachePathRoot", destCachePath);
                    this.InitCacheInfo();
                    CustomMsgBox.Show("Cache folder has been changed successfully.", this._windowBase, "");
                }
            }
        }

        private void tbLockList_MouseLeftButtonUp(object sender, RoutedEventArgs e)
        {
            // The current session ID goes into the URL query so the lock list page opens in the
            // default browser with the current session.
            Uri target = new Uri(string.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/file/locklist.aspx", Code.Singleton<WebDAVSystem>.Instance.SessionID));
            Process.Start(target.AbsoluteUri);
        }

        private void AutoLockFileTypeCheckBoxChanged(object sender, RoutedEventArgs e)
        {
            UpdateLockFileTypeTextBoxState(cbxAutoLockFileType.IsChecked.Value);
        }

        private void UpdateLockFileTypeTextBoxState(bool bAllowEdit)
        {
            if (bAllowEdit)
            {
                // Both branches apply the same pair: the box is enabled exactly when editing is
                // allowed, and read-only is the inverse.
                lockFileTypeTextBox.IsEnabled = bAllowEdit;
                lockFileTypeTextBox.IsReadOnly = !bAllowEdit;
            }
            else
            {
                lockFileTypeTextBox.IsEnabled = bAllowEdit;
                lockFileTypeTextBox.IsReadOnly = !bAllowEdit;
            }
        }

        private void tbSoftwareManual_MouseLeftButtonUp(object sender, RoutedEventArgs e)
        {
            UriUtil.Navigate("/file/df.aspx/publish/WellaNo/WellaNoSoftware/WellaNo_WebDAV_Drive_Mapping_Manual.pdf");
        }

        //count allowed max is 35
        private bool CheckLockFileType()
        {
            try
            {
                // The list is pipe-separated; for example, "doc|xlsx" gives two entries.
                string[] lstDriveName = StringUtil.StrToStrArray(
                    lockFileTypeTextBox.Text,
                    "|")
                    ;

                const int maxAmount = 35;
                if (lstDriveName.Length > maxAmount)
                {
                    CustomMsgBox.Show(string.Format(SystemOptions.GetResString("LimitLockFileType"), maxAmount, lstDriveName.Length), this._windowBase, "");
                    return false;
                }
                // Any entry containing < > : / \ | " ? or * fails the whole check. The first bad
                // entry shows one message and stops the check.
                var esc = new Regex(@"[<>:/\\|]");
                foreach (var name in lstDriveName)
                {
                    if (esc.IsMatch(name) 
                        || name.IndexOf("\"") >= 0 || name.IndexOf("?") >= 0 || name.IndexOf("*") >= 0
                        )
                    {
                        CustomMsgBox.Show(SystemOptions.GetResString("LockTypeContainsInvalidCharacter"), this._windowBase, "");
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception during the check is logged, and false is returned, so Save stops
                // before anything is written.
                LogUtil.LogError(ex.Message + ex.StackTrace);
                return false;
            }

            return true;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            //do check about lock type
            if (!CheckLockFileType())
            {
                return;
            }

            string path = AppDomain.CurrentDomain.BaseDirectory + "MapDrive.exe";
            RegistryKey node1 = Registry.CurrentUser;
            // The autorun entry lives under the current user's Run key. When enabled, its value is
            // the quoted executable path followed by the autorun argument. When disabled, the
            // entry is deleted, and any exception, such as the value being absent, is discarded.
            RegistryKey node2 = node1.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
            try
            {
                try
                {
                    if ((bool)cbxEnableAutoRun.IsChecked)
                    {
                        node2.SetValue("DriveMappingTool", "\"" + path + "\" autorun");
                        node1.Close();
                    }
                    else
                    {
                        node2.DeleteValue("DriveMappingTool");
                    }
                }
                catch
                {
                }

                try
                {
                    // Expiry values are stored exactly as they are parsed; the TextChanged
                    // handlers have already clamped the boxes.
                    int cacheExpiredDays = StringUtil.StrToInt(this.tbCacheExpiredDays.Text, 0);
                    int cacheExpiredHours = StringUtil.StrToInt(this.tbCacheExpiredHours.Text, 0);
                    WebDAVConfigHelper.Singleleton.SetValue("CacheExpiredDays", cacheExpiredDays.ToString());
                    WebDAVConfigHelper.Singleleton.SetValue("CacheExpiredHours", cacheExpiredHours.ToString());
                }
                catch
                {
                }

                try
                {
                    // The box holds megabytes. A negative value falls back to 5 GB, which is
                    // 5368709120 bytes; otherwise 2048 becomes 2048 × 1048576 = 2147483648 bytes.
                    long ws = Code.StringUtil.StrToLong(this.tbMaxCacheSize.Text);
                    if (ws < 0)
                    {
                        ws = 5L * 1024 * 1024 * 1024;
                    }
                    else
                    {
                        ws *= 1024 * 1024;
                    }
                    ReqCache.SetMaxCacheSize(ws);
                    this.InitCacheInfo();
                }
                catch
                {
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // The finally block also runs after the outer catch returns, so the view-model
                // settings below are saved whatever happened above. IsSubst is read back and
                // passed through unchanged, and the original proxy mode is kept to detect a
                // change.
                bool oriIsSubst = Code.StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsSubst"));
                bool oriIsNonServiceModel = Code.StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("ProxyRunningNonSvcModel"));

                StaticView.vmSettings.SaveData(
                    (bool)cbxEnableAutoRun.IsChecked,
                    oriIsSubst,
                    tsbEnableAutoLock.IsTurnOn,
                    (bool)cbxEnableShellExtension.IsChecked,
                    true,
                    10,
                    true,
                    (bool)cbxNonServiceMode.IsChecked
                    );

                StaticView.vmSettings.SaveDataOfAutoLockFileType(
                    (bool)cbxAutoLockFileType.IsChecked, lockFileTypeTextBox.Text);

                bool isAllowOfflineMode = (bool)this.cbxAllowOfflineMode.IsChecked;
                WebDAVConfigHelper.Singleleton.SetValue("AllowOfflineMode", isAllowOfflineMode.ToString());

                // A proxy mode change needs a new port: the default port for service mode, or a
                // generated one for non-service mode. The port is stored, and then the owner
                // window repairs the mapping.
                if (oriIsNonServiceModel != (bool)cbxNonServiceMode.IsChecked)
                {
                    int newProxyPort = ProxyServer.defaultPort;
                    if ((bool)cbxNonServiceMode.IsChecked == true)
                    {//auto generate port for fast response
                        newProxyPort = TALRORO.DriveMapping.Code.WebDAV.ProxyServer.GenerateCustomPortBySSID();
                    }
                    //set the new proxy port in config
                    WebDAVConfigHelper.Singleleton.SetValue("serviceproxyport", newProxyPort.ToString() ?? "");

                    //reset the new proxy port in the mapping window
                    ((MainWindow)this._windowBase.Owner).RepairtWithoutConfirmation(() =>
                    {
                        FinishSaving();
                    });
                }
                else
                    FinishSaving();
            }
        }

        private void FinishSaving()
        {
            // Which message appears depends on the stored IsInstallShellExtensionSuccess flag, not
            // on anything done in this save.
            if (Code.StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsInstallShellExtensionSuccess")))
                CustomMsgBox.Show(SystemOptions.GetResString("SaveSettingsSuccess"), this._windowBase, "");
            else
                CustomMsgBox.Show(SystemOptions.GetResString("SaveSettingsNeedPermission"), this._windowBase, "");
        }

        private void btnClearCache_Click(object sender, RoutedEventArgs e)
        {
            if (CustomMsgBox.ShowYesOrNo(SystemOptions.GetResString("sysClearCacheDeleteConfirm"),
                this._windowBase, "") == true)
            {
                string rootPath = this.hlCacheDir.NavigateUri.LocalPath;
                this.btnClearCache.IsEnabled = false;
                // Any loading overlay is hidden before a new one is shown. The button and the
                // whole control stay disabled until the completion callback runs.
                this.HideLoading();
                this.ShowLoading(SystemOptions.GetResString("sysClearCacheDeleting"));

                this.IsEnabled = false;

                long customerId = Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID;
                // The cache path and the customer ID are joined with a pipe; for example,
                // D:\Cache\42 for customer 42 gives "D:\Cache\42|42".
                rootPath = rootPath + "|" + customerId.ToString() ?? "";
                AsyncUI.AsyncRun<string>(
                    delegate ()
                    {
                        // Both proxy calls run on the background worker; the cache is cleared
                        // before the database.
                        ProxyServer.ExecRemoteMethod("CLEARCACHE", rootPath);
                        ProxyServer.ExecRemoteMethod("CLEARDB", "");

                        return "";
                    },
                    (result) =>
                    {
                        this.IsEnabled = true;
                        this.HideLoading();

                        // The worker shown always returns an empty string, which re-enables the
                        // button, confirms, and rescans the size. A non-empty result is shown as
                        // the message text, and the button stays disabled.
                        if (string.IsNullOrEmpty(result))
                        {
                            this.btnClearCache.IsEnabled = true;
                            CustomMsgBox.Show(SystemOptions.GetResString("sysClearCacheDeleteFnished"), this._windowBase, "");
                            calculateCacheFolderSize();
                        }
                        else
                        {
                            CustomMsgBox.Show(result, this._windowBase, "");
                        }
                    }
                );
            }
        }

        #region Cache Functions

        private void InitCacheInfo()
        {
            long custId = Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID;

            string cachePath = "";
            // An empty config value falls back to the default cache root. The customer ID is then
            // appended as a subfolder.
            cachePath = WebDAVConfigHelper.Singleleton.GetValue("CachePathRoot");
            if (string.IsNullOrEmpty(cachePath))
            {
                cachePath = WebDAVCacheDir.GetCacheRootPath();
            }
            cachePath = Path.Combine(cachePath, custId.ToString() ?? "");
            if (StaticView.vmSettings.EnableSyncCacheEngine)
            {
                // With the sync cache engine on, LocalCache is inserted before the customer
                // folder; for example, D:\Cache\42 becomes D:\Cache\LocalCache\42.
                cachePath = cachePath.Replace("\\" + custId.ToString(), "\\LocalCache\\" + custId.ToString());
            }

            this.tbCacheDir.Text = cachePath;
            this.tbCacheDir.ToolTip = cachePath;
            // calculateCacheFolderSize, the open-folder link and Clear Cache all read the path
            // from this URI, so it is set before the scan starts.
            this.hlCacheDir.NavigateUri = new Uri(cachePath);

            calculateCacheFolderSize();

            // The stored limit is in bytes and shown in megabytes. Missing or negative values fall
            // back to 5 GB, which displays as 5120.
            long maxCacheSize = 5L * 1024 * 1024 * 1024;
            string maxCacheSizeStr = WebDAVConfigHelper.Singleleton.GetValue("MaximumCacheSize");
            if (!string.IsNullOrEmpty(maxCacheSizeStr))
            {
                maxCacheSize = StringUtil.StrToLong(maxCacheSizeStr, 0);
            }
            if (maxCacheSize < 0)
                maxCacheSize = 5L * 1024 * 1024 * 1024;

            this.tbMaxCacheSize.Text = (maxCacheSize / 1024 / 1024).ToString() ?? "";

            string tbCacheExpiredDays = WebDAVConfigHelper.Singleleton.GetValue("CacheExpiredDays");
            string tbCacheExpiredHours = WebDAVConfigHelper.Singleleton.GetValue("CacheExpiredHours");
            // Missing expiry values default to 30 days and 1 hour; values that are present are
            // shown without clamping.
            int cacheExpiredDays = string.IsNullOrEmpty(tbCacheExpiredDays) ? 30 : StringUtil.StrToInt(tbCacheExpiredDays, 0);
            int cacheExpiredHours = string.IsNullOrEmpty(tbCacheExpiredHours) ? 1 : StringUtil.StrToInt(tbCacheExpiredHours, 0);
            this.tbCacheExpiredDays.Text = cacheExpiredDays.ToString();
            this.tbCacheExpiredHours.Text = cacheExpiredHours.ToString();
            this.tbDaysLabel.Text = cacheExpiredDays == 1 ? "day" : "days";
            this.tbHoursLabel.Text = cacheExpiredHours == 1 ? "hour" : "hours";
        }

        private void calculateCacheFolderSize()
        {
            string rootPath = this.hlCacheDir.NavigateUri.LocalPath ?? "";
            DirectoryInfo dirInfo = new DirectoryInfo(rootPath);
            // A missing folder shows 0KB at once and starts no scan.
            if (!dirInfo.Exists)
            {
                this.tbCacheSize.Text = "0KB";
                return;
            }

            this.tbCacheSize.Text = "Scanning...";
            AsyncUI.AsyncRun<long>(
                delegate ()
                {
                    return calculaeFolderSize(rootPath);
                },
                delegate (long size)
                {
                    // Sizes use integer division into B, KB, MB and GB; for example, 1536 bytes
                    // shows as "1KB". Sizes of 1 TB or more fall back to a raw byte count.
                    if (size == 0)
                        this.tbCacheSize.Text = "0KB";
                    else if (size < 1024)
                        this.tbCacheSize.Text = size.ToString() + "B";
                    else if (size < 1024 * 1024)
                        this.tbCacheSize.Text = (size / 1024).ToString() + "KB";
                    else if (size < 1024 * 1024 * 1024)
                        this.tbCacheSize.Text = (size / 1024 / 1024).ToString() + "MB";
                    else if (size < 1024L * 1024 * 1024 * 1024)
                        this.tbCacheSize.Text = (size / 1024 / 1024 / 1024).ToString() + "GB";
                    else
                        this.tbCacheSize.Text = size.ToString() + "B";
                }
                );
        }

        private long calculaeFolderSize(string folderpath)
        {
            long length = 0;
            try
            {
                // Files directly in the folder are summed, and then each subfolder is added
                // recursively.
                string[] fileNames = Directory.GetFiles(folderpath);
                if (fileNames != null && fileNames.Length > 0)
                {
                    foreach (var fileName in fileNames)
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        if (fileInfo.Exists)
                            length += fileInfo.Length;
                    }
                }

                string[] dirs = Directory.GetDirectories(folderpath);
                if (dirs != null && dirs.Length > 0)
                {
                    foreach (var dir in dirs)
                    {
                        // An exception at any level stops the scan of that folder's remaining
                        // entries. The bytes already counted there are still returned to the
                        // parent.
                        length += calculaeFolderSize(dir);
                    }
                }
            }
            catch
            {
            }
            return length;
        }
        #endregion Cache Functions

        #endregion Private Functions

    }
}
