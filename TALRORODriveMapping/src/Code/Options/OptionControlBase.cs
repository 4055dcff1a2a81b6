/*
 * Base class for option pages shown inside an OptionWindow. RenderButtons must run first, because
 * it stores the window that the loading, close and other helpers use. It moves every Button from
 * the page's "bottomBtns" panel into the window's own button area. When toIntitilizeData is set,
 * it also asks StaticView to load data, with two overridable callbacks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TALRORO.DriveMapping.Options;
using TALRORO.DriveMapping.ViewModel;

namespace TALRORO.DriveMapping.Code.Options
{
    public abstract class OptionControlBase : UserControl
    {
        /// <summary>
        /// Set only by RenderButtons; HideLoading, ShowLoading and btnClose_Click dereference it,
        /// so they rely on RenderButtons having run.
        /// </summary>
        protected OptionWindow _windowBase;
        /// <summary>
        /// When true, RenderButtons calls StaticView.InitialAll with MyAccount_Loaded and
        /// Settings_Loaded as the callbacks.
        /// </summary>
        protected bool toIntitilizeData = false;
        public abstract OptionControlBase NewInstance();

        protected void HideLoading()
        {
            _windowBase.HideLoading();
        }

        protected void ShowLoading(string msg)
        {
            _windowBase.ShowLoading(msg, true, null, false);
        }

        public static String GetResString(String key)
        {
            return WindowBase.GetResString(key);
        }

        public void RenderButtons(OptionWindow windowBase)
        {
            _windowBase = windowBase;
            _windowBase.ClearButtonArea();
            StackPanel pnl = (StackPanel)this.FindName("bottomBtns");

            // The buttons are collected first so the panel's children are not changed while they
            // are being enumerated.
            List<Button> btns = new List<Button>();

            // The cast requires every child of the panel to be a Button; any other element throws
            // InvalidCastException.
            foreach (Button e in pnl.Children)
            {
                btns.Add(e);
            }

            foreach (Button btn in btns)
            {
                // Each button is detached from the panel before AddButton, because a WPF element
                // can have only one logical parent.
                pnl.Children.Remove(btn);
                _windowBase.AddButton(btn);
            }

            if (toIntitilizeData)
            {
                StaticView.InitialAll(new EventHandler(MyAccount_Loaded), new EventHandler(Settings_Loaded));
            }
        }

        protected virtual void MyAccount_Loaded(object sender, EventArgs e)
        {

        }

        protected virtual void Settings_Loaded(object sender, EventArgs e)
        {

        }

        protected void btnClose_Click(object sender, RoutedEventArgs e)
        {
            _windowBase.Close();
        }


        protected void btnFeedBack_Click(object sender, RoutedEventArgs e)
        {
            // Opens the feedback page over HTTPS with the host and session ID taken from
            // WellaNoSystem.
            System.Diagnostics.Process.Start(String.Format("Https://{0}/mobileapp/feedback/feedback.aspx?sesID={1}&Client=OBRAZO", Common.WellaNoSystem.Instance.Host, Common.WellaNoSystem.Instance.SessionID));
        }
    }
}
