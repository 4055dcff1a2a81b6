/*
 * Option page for checking and downloading application updates. The update button has two states
 * keyed on its Tag. With "100" it queries the API for the latest version and compares it with the
 * running assembly's version; if the server's is newer, it stores the download URL and switches
 * the Tag to 101, and the next press opens that URL. The time of each completed check is kept in
 * the current user's registry under a value name tied to the running version. The auto-check
 * checkbox writes an inverted flag to the configuration.
 */
using TALRORO.DriveMapping.Code.Options;
using System;
using System.Reflection;
using Microsoft.Win32;
using System.Windows;
using TALRORO.DriveMapping.ViewModel;
using TALRORO.DriveMapping.Code;
using TALRORO.Common.Util;
using System.Diagnostics;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using StringUtil = TALRORO.DriveMapping.Code.StringUtil;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// Update.xaml 的交互逻辑
    /// </summary>
    public partial class Update : OptionControlBase
    {
        /// <summary>
        /// Absolute download URL of a newer version, set only when a check finds one; it stays
        /// empty until then.
        /// </summary>
        private string download = "";
        public Update()
        {
            InitializeComponent();
            this.UpdateCheckUpdateDate();
        }

        private void UpdateCheckUpdateDate()
        {
            var dateTime = this.GetCheckedUpdateTime();
            if (!string.IsNullOrEmpty(dateTime))
            {
                tbCheckUpdteDate.Visibility = System.Windows.Visibility.Visible;
                // With a stored time the label is shown 65 units down; without one it is hidden
                // and its top margin drops to 0.
                tbCheckUpdteDate.Margin = new System.Windows.Thickness(22, 65, 0, 0);
                tbCheckUpdteDate.Text = string.Format(OptionControlBase.GetResString("CheckedVersionUpdateTime"), dateTime);
            }
            else
            {
                tbCheckUpdteDate.Visibility = System.Windows.Visibility.Hidden;
                tbCheckUpdteDate.Margin = new System.Windows.Thickness(22, 0, 0, 0);
            }

            var value = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("EnableAutomaticallyCheckForpdates"));
            // The checkbox is a "disable" option, so it shows the inverse of the stored enable
            // flag. btnAutomaticallyUpdate_Click writes it back inverted the same way.
            this.cbxDisableAutomaticallyCheckForpdates.IsChecked = !value;
        }
        private string GetCheckedUpdateTime()
        {
            System.Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            RegistryHelper reg = new RegistryHelper();
            var timeStr = reg.GetStringValue(Registry.CurrentUser, @"SOFTWARE\WellaNo\MapDrive", ver.ToString() + "CheckedTime");
            return timeStr;
        }
        private void SetCheckeUpdateTime()
        {
            // Twelve-hour clock with an AM/PM designator, in month/day/year order.
            var dateTimeStr = System.DateTime.Now.ToString("MM/dd/yyyy hh:mm tt");
            if (!string.IsNullOrEmpty(dateTimeStr))
            {
                System.Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                RegistryHelper reg = new RegistryHelper();
                reg.SetStringValue(Registry.CurrentUser, @"SOFTWARE\WellaNo\MapDrive", ver.ToString() + "CheckedTime", dateTimeStr);
            }
        }

        public override OptionControlBase NewInstance()
        {
            return new Update();
        }

        private void btnUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Tag is compared through ToString, so the int 101 assigned after a newer version is
            // found matches the "101" branch below.
            if (this.btnUpdate.Tag.ToString().Equals("100"))
            {
                System.Version ver = Assembly.GetExecutingAssembly().GetName().Version;

                // Any existing overlay is hidden before the checking overlay is shown.
                HideLoading();
                ShowLoading("Checking for updates...");
                AsyncUI.AsyncRun<FuncResult<WebDAVUpdateModel>>(() =>
                {
                    return Code.Singleton<APIUtil>.Instance.APIUpdateOBRAZO(1, "latest");
                },
               (result) =>
               {
                   this.HideLoading();
                   if (result.Result == true)
                   {
                       try
                       {
                           var webVer = result.ObjValue.Version;
                           System.Version version = new System.Version(0, 0, 0, 0);
                           var isConverted = false;
                           if (!string.IsNullOrEmpty(webVer))
                           {
                               // An empty or unparseable server version leaves isConverted false,
                               // so the current version is shown and no download is offered.
                               isConverted = System.Version.TryParse(webVer, out version);
                           }
                           if (isConverted)
                           {
                               //轉為uri，防止其他agent發送請求
                               System.Uri uri = new System.Uri(result.ObjValue.DownloadUrl);
                               if (ver < version)
                               {
                                   this.download = uri.AbsoluteUri;
                                   this.tbUpdateTips.Text = OptionControlBase.GetResString("NewVersionMsg");
                                   this.btnUpdate.Tag = 101;
                                   this.btnUpdate.Content = "Download";
                               }
                               else
                               {

                                   // The version text is Major.Minor.Build, so the revision is
                                   // never displayed.
                                   this.tbUpdateTips.Text = string.Format(OptionControlBase.GetResString("VersionNum"), ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString());
                               }
                           }
                           else
                           {
                               this.tbUpdateTips.Text = string.Format(OptionControlBase.GetResString("VersionNum"), ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString());
                           }
                           // The check time is recorded whenever the response is handled without
                           // throwing, whether or not an update was found. An exception, including
                           // one from an invalid DownloadUrl, skips it.
                           SetCheckeUpdateTime();
                           UpdateCheckUpdateDate();
                       }
                       catch (Exception ex)
                       {
                           LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
                           this.tbUpdateTips.Text = string.Format(OptionControlBase.GetResString("VersionNum"), ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString());
                       }
                   }
                   else
                   {
                       // A failed API result shows the current version and records no check time.
                       this.tbUpdateTips.Text = string.Format(OptionControlBase.GetResString("VersionNum"), ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString());
                   }
               });
                // Logged once AsyncRun returns, not from the result callback.
                LogUtil.LogInfo("Manually check update at " + DateTime.Now.ToString());
            }
            else if (this.btnUpdate.Tag.ToString().Equals("101"))
            {
                System.Uri downloadUri = new System.Uri(this.download);
                // The stored URL is parsed again and launched only if its scheme is http or https.
                if (downloadUri.Scheme == System.Uri.UriSchemeHttp || downloadUri.Scheme == System.Uri.UriSchemeHttps)
                {
                    Process.Start(this.download);
                }
            }
        }

        private void btnAutomaticallyUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Checked means automatic checks are disabled, so "false" is written; unchecked or
            // null writes "true".
            var isUpdate = this.cbxDisableAutomaticallyCheckForpdates.IsChecked;
            if (isUpdate == true)
            {

                WebDAVConfigHelper.Singleleton.SetValue("EnableAutomaticallyCheckForpdates", "false");
            }
            else
            {
                WebDAVConfigHelper.Singleleton.SetValue("EnableAutomaticallyCheckForpdates", "true");

            }
        }
    }
}
