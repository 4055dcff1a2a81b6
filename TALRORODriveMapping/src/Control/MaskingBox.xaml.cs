/*
 * Shows a loading overlay window with an optional countdown and an optional cancel button. When
 * IsTimer is set before ShowWindow, a one-second timer counts down from 300 seconds and writes the
 * remaining time into the tip. At zero it reports Cancle(false) and closes the window. Assigning
 * TokenOfCancellation shows the cancel button. A click on it cancels the token, reports
 * Cancle(true) and closes the window, after which HideWindow no longer closes it.
 */
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using System;
using System.Threading;
using System.Windows;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// MaskingBox.xaml 的交互逻辑
    /// </summary>
    public partial class MaskingBox:Window
    {
        /// <summary>
        /// 是否计时
        /// </summary>
        public bool IsTimer = false;
        /// <summary>
        /// Resource format string whose first placeholder receives the remaining time text.
        /// </summary>
        string message = ResManager.GetResString("WaitingAuthentication");
        /// <summary>
        /// Seconds left in the countdown. It drops once per tick and is never reset, so a window
        /// counts down only once.
        /// </summary>
        private int time = 300;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so the handler can update controls
        /// directly.
        /// </summary>
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer(); 
        private string mMsg = "Loading...";

        /// <summary>
        /// Invoked with false on timeout and with true on a cancel click, with no null check, so it
        /// must be assigned before either can happen.
        /// </summary>
        public Action<bool> Cancle;
        
        public MaskingBox()
        {
            InitializeComponent();
            loading.Visibility = Visibility.Hidden;
            this.ContentRendered += new EventHandler((o, e) =>
            {
            });
        }

        public string Message
        {
            get { return mMsg; }
            set
            {
                mMsg = value;
                loading.LoadingTipMessage = mMsg;
                AdjustLayout();
            }
        }
        
        private void timer_Tick(object sender, EventArgs e)
        {
            
            // At zero the close is delayed by a one-second background wait, so the "0 s" text
            // written just below stays visible before the window closes.
            if (time == 0)
            {
                AsyncUI.AsyncRun(
                    () =>
                    {
                        System.Threading.Thread.Sleep(1000);
                        return true;
                    },
                    (res) =>
                    {
                        timer.Stop();
                        Cancle(false);
                        this.Close();
                    }
                    );
            }
            // After zero is shown, time drops to -1, so any later ticks before the timer stops do
            // nothing.
            if (time >= 0)
            {
                if (time < 60)
                {
                    loading.LoadingTipMessage = string.Format(message, time.ToString() + " s");
                }
                else
                {
                    timeLeft(time);
                }
                time--;
            }
        }
        #region 

        /// <summary>
        /// Formats whole minutes and any leftover seconds: 125 gives "2 mins 5 s", 61 gives "1 min
        /// 1 s", and 60 gives "1 min", leaving out zero seconds.
        /// </summary>
        private void timeLeft(int timeLeft)
        {
            int min = timeLeft / 60;
            int sec = timeLeft % 60;

            string str = "";
            if (min> 1)
            {
                str = min.ToString() + " mins";
            }
            else
            {
                str = min.ToString() + " min";
            }
            if (sec > 1)
            {
                str = str + " " + sec.ToString() + " s";
            }
            else if(sec==1)
            {
                str = str + " " + sec.ToString() + " s";
            }
            loading.LoadingTipMessage = string.Format(message, str);
        }
        #endregion

        public void ShowWindow()
        {
            loading.Visibility = Visibility.Visible;
            ShowCancelButton();
            
            if (IsTimer)
            {
                loading.LoadingTip.TextAlignment = TextAlignment.Left;
                timer.Interval = 1000;
                timer.Tick += new EventHandler(timer_Tick);
                timer.Start();
             }
            // Timed windows are shown modally, so ShowWindow does not return until the countdown
            // or a cancel closes the window.
            if (IsTimer)
            {
                this.ShowDialog();
            }
            else
            {
                this.Show();
            }
           

           
        }
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            AdjustLayout();
        }

        private void AdjustLayout()
        {           
        }
        /// <summary>
        /// Skips closing once the cancel button has already closed the window.
        /// </summary>
        public void HideWindow()
        {
            if (IsTimer)
            {
                timer.Stop();
            }
            if (!bClosedByCancellationToken)
            {
                loading.Visibility = Visibility.Collapsed;
                this.Close();
            }                      
        }

        private CancellationTokenSource _tokenOfCancellation;
        public CancellationTokenSource TokenOfCancellation
        {
            set
            {
                _tokenOfCancellation = value;
                ShowCancelButton();
            }
        }
        private void ShowCancelButton()
        {
            Cancel.Visibility = this._tokenOfCancellation != null ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// HideWindow runs before the flag is set, so this click still closes the window. Setting
        /// the flag afterwards makes later HideWindow calls leave the closed window alone.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (_tokenOfCancellation != null)
            {
                _tokenOfCancellation.Cancel();
            }
            Cancle(true);
            HideWindow();
            bClosedByCancellationToken = true;
        }
        /// <summary>
        /// try to get a resolution for reported issue of Bug7057166
        /// </summary>
        public void ShowTopMostWithWin32API()
        {
            // Showing first gives the window a handle for the Win32 call below.
            if(!this.IsVisible)
                this.Show();
            //set topmost
            this.Topmost = true;
            //get the window handle
            IntPtr windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            if (windowHandle != IntPtr.Zero)
            {
                //call win32 api to set the window as topmost and activate the window
                Win32APIUtil.SetWindowTopMostAndActive(windowHandle);
            }
            else
            {
                //the window is not loaded, just activate it
                this.Activate();
            }
        }

        private bool bClosedByCancellationToken;
    }
}
