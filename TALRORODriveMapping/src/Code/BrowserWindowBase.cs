using System;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// Base of the windows that host a web page: the derived window hands its WebBrowser to lo,
    /// calls SetEventHandler once, then RedirectTo. The loading overlay shows until the page has
    /// loaded.
    /// </summary>
    public class BrowserWindowBase : WindowBase
    {
        protected WebBrowser lo;
        protected string _url = "";

        /// <summary>
        /// The address RedirectTo(_url) opens when the window loads.
        /// </summary>
        public void SetLoadingURL(string url)
        {
            _url = url;
        }

        protected void SetEventHandler()
        {
            lo.LoadCompleted += Lo_LoadCompleted;
        }

        private void Lo_LoadCompleted(object sender, NavigationEventArgs e)
        {
            OnReadyStateHandler(null);
        }

        protected void RedirectTo(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;
            ShowLoading(GetResString("loopWaitingMsg") + "...");
            lo.Navigate(new Uri(url));
        }

        /// <summary>
        /// Called once the page has loaded, and by windows closing before that with null.
        /// </summary>
        protected virtual void OnReadyStateHandler(mshtml.IHTMLEventObj evtObj)
        {
            HideLoading();
        }

        protected void CloseBrowser()
        {
            if (lo == null)
                return;
            lo.LoadCompleted -= Lo_LoadCompleted;
            lo.Source = null;
        }
    }
}
