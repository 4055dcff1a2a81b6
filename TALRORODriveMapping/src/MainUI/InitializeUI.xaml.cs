using System.Windows;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// Start page of reseller builds: logs on with the stored user at once (the reseller's host and
    /// texts are fetched by the logon), or hands over to the logon page.
    /// </summary>
    public partial class InitializeUI : WindowBase
    {
        public InitializeUI()
        {
            _enableMin = false;
            _bSupportResizeWindow = false;
            InitializeComponent();
        }

        private void InitializeUI_Loaded(object sender, RoutedEventArgs e)
        {
            string username = WebDAVConfigHelper.Singleleton.GetValue("Username");
            string password = WebDAVConfigHelper.Singleleton.GetValue("Password");
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                new Logon().Show();
                Close();
                return;
            }
            Logon.Run(this, username, password, true, (ok, error) =>
            {
                if (!ok)
                {
                    Logon logon = new Logon();
                    logon.Show();
                    logon.tbError.Text = error;
                }
                Close();
            });
        }
    }
}
