using System;
using System.Windows;
using System.Windows.Input;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Control;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// The logon page (start page of normal builds, and again after log-off). On success it opens
    /// MainWindow and closes itself.
    /// </summary>
    public partial class Logon : WindowBase
    {
        public Logon()
        {
            _enableMin = false;
            _bSupportResizeWindow = false;
            InitializeComponent();
        }

        /// <summary>
        /// The stored user is filled in; at a start after reboot ("autorun") with a stored
        /// password it logs on by itself.
        /// </summary>
        private void Logon_Loaded(object sender, RoutedEventArgs e)
        {
            tbUserName.Text = WebDAVConfigHelper.Singleleton.GetValue("Username") ?? "";
            pbPassword.Password = WebDAVConfigHelper.Singleleton.GetValue("Password") ?? "";
            if (SetAutorunWhenReboot.IsAutoRunWhenReboot && tbUserName.Text != "" && pbPassword.Password != "")
                LogonWith(true);
            else if (tbUserName.Text != "")
                pbPassword.Focus();
            else
                tbUserName.Focus();
        }

        private void btnLogon_Click(object sender, RoutedEventArgs e)
        {
            LogonWith(false);
        }

        private void pbPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                LogonWith(false);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void LogonWith(bool isAuto)
        {
            tbError.Text = "";
            btnLogon.IsEnabled = false;
            Run(this, tbUserName.Text.Trim(), pbPassword.Password, isAuto, (ok, error) =>
            {
                btnLogon.IsEnabled = true;
                if (ok)
                    Close();
                else
                    tbError.Text = error;
            });
        }

        /// <summary>
        /// The whole logon of the start pages: APIUtil.Logon; at status 69 the two-factor page
        /// (WebBrowserPage) must report success; then OpenMainWindow. done gets (true, "") or
        /// (false, the reason).
        /// </summary>
        public static void Run(WindowBase page, string username, string password, bool isAuto, Action<bool, string> done)
        {
            page.ShowLoading(ResManager.GetResString("LogonLogging"), true);
            AsyncUI.AsyncRun(() => TraySession.Logon(username, password, isAuto), ret =>
            {
                page.HideLoading();
                if (!ret.Result)
                {
                    done(false, ret.Description);
                    return;
                }
                if (ret.StatusCode == 69)
                {
                    bool passed = false;
                    WebBrowserPage twoFactor = new WebBrowserPage { Owner = page };
                    twoFactor.SetLoadingURL(ret.Description);
                    twoFactor.transferResult = r => passed = r.Result;
                    twoFactor.ShowDialog();
                    if (!passed)
                    {
                        done(false, ResManager.GetResString("WaitingAuthentication"));
                        return;
                    }
                    TraySession.Remember(username, password);
                }
                OpenMainWindow(page, done);
            });
        }

        /// <summary>
        /// After a logon: the WebDAV URL (which fails with "ERR101" when the device is not
        /// verified), then MainWindow.
        /// </summary>
        private static void OpenMainWindow(WindowBase page, Action<bool, string> done)
        {
            page.ShowLoading(ResManager.GetResString("LogonLogging"), true);
            AsyncUI.AsyncRun(() =>
            {
                if (Config.IsResellerVersion)
                    APIUtil.Instance.GetResellerInfo(WebDAVSystem.Instance.SessionID);
                return APIUtil.Instance.GetWebDAVURL(true);
            }, url =>
            {
                page.HideLoading();
                if (string.IsNullOrEmpty(url) || url == "NORESPONSE")
                {
                    done(false, ResManager.GetResString("SysAPISvcNoResponse"));
                    return;
                }
                if (url.StartsWith("ERR101"))
                {
                    done(false, url.Substring(url.IndexOf('\r') + 1));
                    return;
                }
                MainWindow.WebDAVURL = url;
                MainWindow main = new MainWindow();
                Application.Current.MainWindow = main;
                main.Show();
                done(true, "");
            });
        }

        /// <summary>
        /// Single sign-on: the sign-in page hands over a session (SSOLogon), the profile gives the
        /// user, then as after a logon.
        /// </summary>
        private void btnSSO_Click(object sender, RoutedEventArgs e)
        {
            WebDAVSystem.Instance.SessionID = "";
            new SSOLogon { Owner = this }.ShowDialog();
            string sesID = WebDAVSystem.Instance.SessionID;
            if (string.IsNullOrEmpty(sesID))
                return;
            APIUtil.Instance.SetSesID(sesID);
            AsyncUI.AsyncRun(() => APIUtil.Instance.ApiGetMyProfile(), status =>
            {
                if (status != "0")
                {
                    tbError.Text = ResManager.GetResString("SysAPIInvalidUsrPwd");
                    return;
                }
                TraySession.Remember(WebDAVSystem.Instance.CurrentCustomer.Username, WebDAVSystem.Instance.CurrentCustomer.Password);
                OpenMainWindow(this, (ok, error) =>
                {
                    if (ok)
                        Close();
                    else
                        tbError.Text = error;
                });
            });
        }
    }
}
