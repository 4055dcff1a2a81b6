/*
 * Shows the account balance in an options panel and lets the user open the deposit page or reload
 * the balance. The balance grid is bound to the shared view model's Balance once the panel loads.
 * Deposit opens an auto-logon URL built from the API host and the current WebDAV session id.
 * Refresh clears the binding, fetches the profile and reloads the view model in the background,
 * then hides the loading indicator and asks the main window to refresh the account view.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using DataContract;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.Options;
using TALRORO.DriveMapping.Control;
using AsyncUI = TALRORO.Common.Util.AsyncUI;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// Interaction logic for AccountBalance.xaml
    /// </summary>
    public partial class AccountBalance : OptionControlBase
    {
        public AccountBalance()
        {
            InitializeComponent();
            toIntitilizeData = true;
        }

        protected override void MyAccount_Loaded(object sender, EventArgs e)
        {
            // The binding is queued on the dispatcher rather than set inline, and any exception
            // from reading the view model is shown in a message box instead of escaping the Loaded
            // handler.
            this.Dispatcher.BeginInvoke((DelegateDispatcher)(()=>
            {
                try
                {
                    gridAccountBlance.DataContext = ViewModel.StaticView.vmBasicInfo.Balance;
                }
                catch (Exception ex1)
                {
                    MessageBox.Show(ex1.Message);
                }
                
            }));
        }
        /// <summary>
        /// Returns a fresh panel rather than this one, so each caller of the base class gets its
        /// own instance.
        /// </summary>
        public override OptionControlBase NewInstance()
        {
            return  new AccountBalance();
        }

        private void btnDeposit_Click(object sender, RoutedEventArgs e)
        {
            CustomMsgBox.Show(GetResString("msgWinsettingstr"), _windowBase,"");
            // The session id and the deposit page path travel as query parameters of one URL, and
            // Process.Start hands that URL to the system's default handler.
            var url = new Uri(string.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/secure/Deposit.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            Process.Start(url.AbsoluteUri);
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The loading text is shown only when the panel is visible, while HideLoading always
            // runs in the completion callback.
            if(IsVisible)
                ShowLoading(GetResString("btnRefresh")+"...");
            // Clearing the binding first keeps the old balance off screen while the reload runs.
            gridAccountBlance.DataContext = null;
            AsyncUI.AsyncRun(() =>
            {
                // The profile is fetched before the view model reloads, in that order, inside the
                // same background step; the result is always true.
                Singleton<APIUtil>.Instance.ApiGetMyProfile();
                ViewModel.StaticView.vmBasicInfo.LoadData();
                return true;
            },(res) =>
            {
                HideLoading();
                MainWindow._mainW.MyaccountRefresh();
            });
        }
    }
}
