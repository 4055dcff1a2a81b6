/*
 * Option page that binds its profile grid to the current customer held by the WebDAVSystem
 * singleton. On refresh it reloads the profile through the API and the basic-info view model via
 * AsyncUI.AsyncRun, then asks the main window to refresh the account view.
 */
using TALRORO.DriveMapping.Code.Options;
using TALRORO.DriveMapping.ViewModel;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using TALRORO.DriveMapping.Code;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// MyProfile.xaml 的交互逻辑
    /// </summary>
    public partial class MyProfile : OptionControlBase
    {
        public MyProfile()
        {
            InitializeComponent();
            // Base-class flag set on every new instance, including those made by NewInstance.
            toIntitilizeData = true;
        }

        protected override void MyAccount_Loaded(object sender, EventArgs e)
        {
            // Queued on the dispatcher rather than run inline. Any failure while binding is shown
            // to the user in a message box.
            Dispatcher.BeginInvoke(new DelegateDispatcher(() =>
            {
                try
                {
                    gridMyProfile.DataContext = Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer;

                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }));
        }

        public override OptionControlBase NewInstance()
        {
            return new MyProfile();
        }

        private void btnRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The loading overlay is shown only when the page is visible, but HideLoading is
            // called in either case.
            if (this.IsVisible)
            {
                this.ShowLoading(OptionControlBase.GetResString("btnRefresh") + "...");
            }
            // Cleared before the fetch so the grid shows no old profile while the request runs.
            gridMyProfile.DataContext = null;

            AsyncUI.AsyncRun(() =>
            {
                Code.Singleton<APIUtil>.Instance.ApiGetMyProfile();
                StaticView.vmBasicInfo.LoadData();
                return true;
            }, (res) =>
            {
                this.HideLoading();
                MainWindow._mainW.MyaccountRefresh();
            });
        }

    }
}
