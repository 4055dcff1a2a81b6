using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using TALRORO.DriveMapping.Code;

namespace TALRORO.DriveMapping
{
    /// <summary>
    /// Interaction logic for SSOLogon.xaml
    /// </summary>
    public partial class SSOLogon : BrowserWindowBase
    {
        public SSOLogon() : base ()
        {
            InitializeComponent();

            lo = browserSSO;
            lo.Navigated += new NavigatedEventHandler(Wbr_Navigated);
        }
        private void Wbr_Navigated(object sender, NavigationEventArgs e)
        {
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
        }

        private void GotoLogonPage()
        {
            // Appending the current ticks makes each call build a different URL, so repeated
            // visits request a new address.
            this.RedirectTo(APIUtil.api_host + "/secure/software-signin.aspx?t=" + DateTime.Now.Ticks);
        }


        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        private void BrowserWindowBase_Loaded(object sender, RoutedEventArgs e)
        {
              browserSSO.Margin = new Thickness(0, 0, 0, 0);
              // Sizes the browser from the window rather than layout; for a 600x400 window with a
              // 40-high bottom area it becomes 595 wide and 328 high.
              browserSSO.Width = this.Width - 5;
              browserSSO.Height = this.Height - bottomArea.Height - 32;

            // The helper gets this window and is assigned before the first navigation, so the
            // sign-in page can reach it from script.
            ObjectForScriptingHelper h = new ObjectForScriptingHelper(this);
            browserSSO.ObjectForScripting = h;
            SetEventHandler();

            GotoLogonPage();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Refresh reloads the sign-in page with new ticks rather than replaying the current
            // page.
            GotoLogonPage();
        }

        protected void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
