/*
 * Shows a balloon with the progress of transfers reported by a TransferListData, and closes itself
 * after a quiet period. ViewDidLoad registers OnUpdateProgressHandle with the data and starts a
 * background polling thread. That thread raises autoCloseAction once more than 5 seconds pass
 * without an update while no alert is shown. Clicking the view raises moreInfoAction. The close
 * button opens an alert, built in ViewDidAppear, that offers to hide progress info or postpone it
 * for 30 minutes. bStopThread, bShowAlertView and startRefreshDate are shared by the UI thread and
 * the polling thread, and SetTransferListData must be called before the view loads.
 */
using System;
using System.Linq;
using Foundation;
using DataContract.Command;
using AppKit;
using System.Threading;
using CoreGraphics;
using CoreAnimation;

namespace MacWebDAVProxy.TransferList
{
    [Register("EditedTransferBalloonController")]
    public class EditedTransferBalloonController : NSViewController
    {
        /// <summary>
        /// Raised with moreInfoAction, autoCloseAction, closeActionWithPostpone or
        /// closeActionWithHide. For autoCloseAction it is invoked from the polling thread, so
        /// handlers run off the main thread in that case.
        /// </summary>
        public delegate void EditedTransferBalloonControllerActionHandler(EditedTransferBalloonControllerAction action);
        public event EditedTransferBalloonControllerActionHandler editedTransferBalloonControllerActionHandler;

        private TransferListData transferListData;
        /// <summary>
        /// The polling thread started by AutoCloseViewController; it ends when it sees bStopThread
        /// set.
        /// </summary>
        private Thread thread;
        /// <summary>
        /// Once set, the polling loop breaks on its next pass, about 300 ms later at most. It is
        /// set before every moreInfoAction, autoCloseAction or Ok-button close, and when the view
        /// is about to disappear.
        /// </summary>
        private bool bStopThread;
        /// <summary>
        /// Time of the last progress update. The auto-close countdown is measured from here, and
        /// the polling thread keeps resetting it while the alert is shown.
        /// </summary>
        private NSDate startRefreshDate;

        /// <summary>
        /// A 350x100 translucent gray view centred behind the alert. It is hidden until
        /// ShowAlertView(true).
        /// </summary>
        private AlertView shadowView;

        private AlertView alertView;
        /// <summary>
        /// The alert is never hidden. It is collapsed to 0x0 through these two constraints and
        /// expanded to 300x80 by ShowAlertView.
        /// </summary>
        private NSLayoutConstraint alertViewHeightLayoutConstraint;
        private NSLayoutConstraint alertViewWidthLayoutConstraint;
        /// <summary>
        /// Tag 1; OnRadioAction uses the tag to tell the two radio buttons apart.
        /// </summary>
        private NSButton hideRadioButton;
        /// <summary>
        /// Tag 2, and selected by default, so Ok postpones unless the user picks the other option.
        /// </summary>
        private NSButton postponeRadioButton;
        /// <summary>
        /// While true, clicks and the close button do nothing, and the auto-close countdown is
        /// held.
        /// </summary>
        private bool bShowAlertView;

        #region Outlets

        [Outlet]
        private NSView clickVew { get; set; }

        [Outlet]
        private NSTextField titleTextField { get; set; }

        [Outlet]
        private TransferInfoView transferInfoView { get; set; }

        [Outlet]
        private TransferOtherInfoView transferOtherInfoView { get; set; }

        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public EditedTransferBalloonController(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        
        // Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public EditedTransferBalloonController(NSCoder coder) : base(coder)
        {
            Initialize();
        }
		
		// Call to load from the XIB/NIB file
		public EditedTransferBalloonController() : base("EditedTransferBalloon", NSBundle.MainBundle)
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}

 		#endregion

 		public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Starts on the progress view with the bar preset to 90 until the first update
            // replaces it.
            ShowTransferInfoView(true);
            transferInfoView.setProgressBarPercent(90);

			// From here on TransferListData delivers updates to OnUpdateProgressHandle; every
			// close path passes null to stop them.
			transferListData.SetUpdateProgressHandle(OnUpdateProgressHandle);
            bStopThread = false;
            // The 5-second auto-close countdown starts at load, so with no updates the balloon
            // closes a little after 5 seconds.
            startRefreshDate = NSDate.Now;
            bShowAlertView = false;

            // The thread reads bStopThread, bShowAlertView and startRefreshDate, so these must be
            // set before it starts.
            AutoCloseViewController();
            AddClickEventForClickView();
        }

        public void AddClickEventForClickView()
        {
            // The click view gets a layer with a clear background before the click recognizer is
            // attached.
            clickVew.WantsLayer = true;
            clickVew.Layer.BackgroundColor = NSColor.Clear.CGColor;

            NSClickGestureRecognizer clickGestureRecognizer = new NSClickGestureRecognizer(HandleMouseClick);
            clickVew.AddGestureRecognizer(clickGestureRecognizer);
        }

        void HandleMouseClick()
        {
            ShowEventListView();
        }

        void ShowEventListView()
        {
            Console.WriteLine("Mouse Clicked");

            // Ignored while the alert is up, so a click cannot close the balloon behind the alert.
            if (bShowAlertView)
            {
                // current showAlerView, direct to return
            }
            else
            {
                // The thread is stopped and the handler unregistered before moreInfoAction is
                // raised. This keeps a late auto-close or progress update from reaching this
                // controller after it hands over.
                bStopThread = true;
                transferListData.SetUpdateProgressHandle(null);

                editedTransferBalloonControllerActionHandler.Invoke(EditedTransferBalloonControllerAction.moreInfoAction);
            }
        }


        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // The alert views are created only here. closeAction, ShowAlertView and
            // supportDarkMode use alertView and shadowView, so they need ViewDidAppear to have run
            // first.
            CreateAlertView();
        }

        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            Console.WriteLine("ViewDidDisappear");
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            // Ends the polling loop whenever the view is going away, however it was closed.
            bStopThread = true;
        }

        [Action("closeAction:")]
        void closeAction(NSObject sender)
        {
            if (bShowAlertView)
            {
                // current showAlerView, direct to return
            }
            else
            {
                // The alert layer is recoloured for the current light or dark appearance just
                // before it is shown.
                supportDarkMode();
                ShowAlertView(true);
            }
        }

        [Action("moreInfoAction:")]
        void moreInfoAction(NSObject sender)
        {
            ShowEventListView();
        }

        /// <summary>
        /// Must be called before the view loads, because ViewDidLoad and the polling thread call
        /// into transferListData.
        /// </summary>
        public void SetTransferListData(TransferListData listData)
        {
            transferListData = listData;
        }

        /// <summary>
        /// Lets the owner end the polling loop from outside; passing false after the loop has
        /// exited does not restart it.
        /// </summary>
        public void SetStopThread(bool bStop)
        {
            Console.WriteLine("SetStopThread");
            bStopThread = bStop;
        }

        void AutoCloseViewController()
        {
            // Polls every 300 ms; the loop ends only by seeing bStopThread.
            thread = new Thread(() =>
            {
                while(true)
                {
                    if (bStopThread)
                    {
                        Console.WriteLine("ThreadStart - break");
                        break;
                    }
                    // Keeping the start time fresh while the alert shows means that after Cancel
                    // the full 5 seconds start again.
                    if (bShowAlertView)
                    {
                        startRefreshDate = NSDate.Now;
                    }
                    NSDate now = NSDate.Now;
                    // Example: the last update is at t=0. A check at t=5.1 gives 5.1 > 5 and
                    // closes; a check at t=4.9 sleeps and retries. The close therefore starts
                    // between 5 s and about 5.3 s after the last update.
                    double timeInterval = now.GetSecondsSince(startRefreshDate);

                    if (timeInterval > 5)
                    {
                        // Sets the stop flag itself, so after the event the next pass breaks. The
                        // handler is unregistered first so no update arrives during the 500 ms
                        // wait before autoCloseAction.
                        bStopThread = true;
                        transferListData.SetUpdateProgressHandle(null);
                        Thread.Sleep(500);
                        editedTransferBalloonControllerActionHandler.Invoke(EditedTransferBalloonControllerAction.autoCloseAction);
                    }
                    else
                    {
                        Console.WriteLine("ThreadStart");
                        Thread.Sleep(300);
                    }
                }
            });
            thread.Start();
        }

        #region Properties

        /// <summary>
        /// Exposes the root view as the EditedTransferBalloon type.
        /// </summary>
        public new EditedTransferBalloon View
        {
            get { return (EditedTransferBalloon)base.View; }
        }

        #endregion

        #region Method
        /// <summary>
        /// Null items are ignored and do not reset the countdown. The timestamp is updated on the
        /// calling thread, and only the view changes are marshalled onto the main thread.
        /// </summary>
        void OnUpdateProgressHandle(TransferItem item)
        {
            if (item != null)
            {
                startRefreshDate = NSDate.Now;

                InvokeOnMainThread(() =>
                {
                    // The action enum is appended by name, for example "Files Upload".
                    titleTextField.StringValue = "Files " + item.Action;

                    // Error and FilterOut items use the other-info view; every other action uses
                    // the progress view.
                    if (item.Action == TransferAction.Error || item.Action == TransferAction.FilterOut)
                    {
                        Console.WriteLine("-----TransferAction.Error");
                        ShowTransferInfoView(false);
                        transferOtherInfoView.Update(item);
                    }
                    else
                    {
                        Console.WriteLine("-----TransferAction.progress");
                        ShowTransferInfoView(true);
                        transferInfoView.Update(item);
                    }
                });
            }
        }

        /// <summary>
        /// Exactly one of the two info views is visible at a time.
        /// </summary>
        void ShowTransferInfoView(bool bShow)
        {
            transferInfoView.Hidden = !bShow;
            transferOtherInfoView.Hidden = bShow;
        }

        /// <summary>
        /// Builds the alert in code. A gray shadow view sits centred behind it, and the alert
        /// itself starts at 0x0. A 300x40 top area holds the two radio buttons and a 300x40 bottom
        /// area holds Cancel and Ok, so together they fill the 300x80 size set by ShowAlertView.
        /// </summary>
        void CreateAlertView()
        {
            // ShadowView
            shadowView = new AlertView();
            shadowView.SetBackgroundColor(NSColor.FromCGColor(UICGColor.CreateColor(100, 100, 100, 0.4f)));
            shadowView.TranslatesAutoresizingMaskIntoConstraints = false;
            View.AddSubview(shadowView);

            shadowView.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateHeight(shadowView, 100, 1),
                UILayout.CreateWidth(shadowView, 350, 1)
            });

            View.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateCenterX(shadowView, View, 0),
                UILayout.CreateCenterY(shadowView, View, 0)
            });

            shadowView.Hidden = true;

            // AlertView
            alertView = new AlertView();
            alertView.TranslatesAutoresizingMaskIntoConstraints = false;
            alertView.SetBackgroundColor(NSColor.FromCGColor(UICGColor.CreateColor(228, 230, 234, 1)));
            View.AddSubview(alertView);

            alertViewHeightLayoutConstraint = UILayout.CreateHeight(alertView, 0, 1);
            alertViewWidthLayoutConstraint = UILayout.CreateWidth(alertView, 0, 1);

            alertView.AddConstraints(new NSLayoutConstraint[]{
                alertViewHeightLayoutConstraint,
                alertViewWidthLayoutConstraint
            });

            // The alert gets its own CALayer for the rounded corners and shadow; supportDarkMode
            // later recolours this layer.
            alertView.Layer = new CALayer();
            alertView.WantsLayer = true;

            alertView.Layer.CornerRadius = 5;
            alertView.Layer.BackgroundColor = UICGColor.CreateColor(228, 230, 234, 1);
            alertView.Layer.ShadowColor = UICGColor.BlackColor();
            alertView.Layer.ShadowOffset = new CGSize(0, 0);
            alertView.Layer.ShadowRadius = 5;

            View.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateCenterX(alertView, View, 0),
                UILayout.CreateCenterY(alertView, View, 0)
            });

            // event view of alert
            NSView eventView = new NSView();
            eventView.TranslatesAutoresizingMaskIntoConstraints = false;
            alertView.AddSubview(eventView);
            eventView.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateHeight(eventView, 40, 1),
                UILayout.CreateWidth(eventView, 300, 1)
            });
            alertView.AddConstraints(new NSLayoutConstraint[]{
                UILayout.SuperviewTopAnchor(eventView, alertView, 0, 1),
                UILayout.SuperviewLeftAnchor(eventView, alertView, 0, 1),
                UILayout.SuperviewRightAnchor(eventView, alertView, 0, 1)
            });

            // radio button
            hideRadioButton = new NSButton();
            hideRadioButton.TranslatesAutoresizingMaskIntoConstraints = false;
            hideRadioButton.SetButtonType(NSButtonType.Radio);
            hideRadioButton.Title = "Don't show progress info again";
            eventView.AddSubview(hideRadioButton);
            hideRadioButton.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateHeight(hideRadioButton, 20, 1),
                UILayout.CreateWidth(hideRadioButton, 280, 1)
            });
            // The hide option is pinned to the top of the radio area, 8 points from the left.
            eventView.AddConstraints(new NSLayoutConstraint[]{
                UILayout.SuperviewLeftAnchor(hideRadioButton, eventView, 8, 1),
                UILayout.SuperviewTopAnchor(hideRadioButton, eventView, 0, 1)
            });
            hideRadioButton.State = NSCellStateValue.Off;
            hideRadioButton.Tag = 1;
            hideRadioButton.Activated += OnRadioAction;

            postponeRadioButton = new NSButton();
            postponeRadioButton.TranslatesAutoresizingMaskIntoConstraints = false;
            postponeRadioButton.SetButtonType(NSButtonType.Radio);
            postponeRadioButton.Title = "Don't show progress info for 30 minutes";
            eventView.AddSubview(postponeRadioButton);
            postponeRadioButton.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateHeight(postponeRadioButton, 20, 1),
                UILayout.CreateWidth(postponeRadioButton, 280, 1)
            });
            // The postpone option is pinned to the bottom of the same 40-point area, so the two
            // 20-point buttons stack without overlap.
            eventView.AddConstraints(new NSLayoutConstraint[]{
                UILayout.SuperviewLeftAnchor(postponeRadioButton, eventView, 8, 1),
                UILayout.SuperviewBottomAnchor(postponeRadioButton, eventView, 0, 1)
            });
            postponeRadioButton.State = NSCellStateValue.On;
            postponeRadioButton.Tag = 2;
            postponeRadioButton.Activated += OnRadioAction;


            // event view of alert
            NSView buttonEventView = new NSView();
            buttonEventView.TranslatesAutoresizingMaskIntoConstraints = false;
            alertView.AddSubview(buttonEventView);
            buttonEventView.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateHeight(buttonEventView, 40, 1),
                UILayout.CreateWidth(buttonEventView, 300, 1)
            });
            alertView.AddConstraints(new NSLayoutConstraint[]{
                UILayout.SuperviewLeftAnchor(buttonEventView, alertView, 0, 1),
                UILayout.SuperviewRightAnchor(buttonEventView, alertView, 0, 1),
                UILayout.SuperviewBottomAnchor(buttonEventView, alertView, 0, 1)
            });


            // ok/cancel button
            NSButton cancelButton = new NSButton();
            cancelButton.SetButtonType(NSButtonType.MomentaryPushIn);
            cancelButton.BezelStyle = NSBezelStyle.TexturedSquare;
            cancelButton.TranslatesAutoresizingMaskIntoConstraints = false;
            buttonEventView.AddSubview(cancelButton);
            cancelButton.Title = "Cancel";
            cancelButton.Bordered = true;
            cancelButton.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateHeight(cancelButton, 30, 1),
                UILayout.CreateWidth(cancelButton, 55, 1)
            });
            // Offset -60 from the centre puts Cancel on the left; Ok uses +60 to sit on the right.
            buttonEventView.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateCenterX(cancelButton, buttonEventView, -60),
                UILayout.CreateCenterY(cancelButton, buttonEventView, 0)
            });
            cancelButton.Activated += OnCancelAction;


            NSButton okButton = new NSButton();
            okButton.SetButtonType(NSButtonType.MomentaryPushIn);
            okButton.BezelStyle = NSBezelStyle.TexturedSquare;
            okButton.TranslatesAutoresizingMaskIntoConstraints = false;
            buttonEventView.AddSubview(okButton);
            okButton.Title = "Ok";
            okButton.Bordered = true;
            okButton.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateHeight(okButton, 30, 1),
                UILayout.CreateWidth(okButton, 55, 1)
            });
            buttonEventView.AddConstraints(new NSLayoutConstraint[]{
                UILayout.CreateCenterX(okButton, buttonEventView, 60),
                UILayout.CreateCenterY(okButton, buttonEventView, 0)
            });
            okButton.Activated += OnOkAction;

            // Applies the current appearance to the new alert layer.
            supportDarkMode();
        }

        /// <summary>
        /// Keeps the two radio buttons exclusive. Tag 1 selects hide; any other tag selects
        /// postpone.
        /// </summary>
        void OnRadioAction(object sender, EventArgs e)
        {
            NSButton button = (NSButton)sender;
            if (button.Tag == 1)
            {
                hideRadioButton.State = NSCellStateValue.On;
                postponeRadioButton.State = NSCellStateValue.Off;
            }
            else
            {
                hideRadioButton.State = NSCellStateValue.Off;
                postponeRadioButton.State = NSCellStateValue.On;
            }
        }

        /// <summary>
        /// Only collapses the alert. The balloon stays open, and the countdown restarts from the
        /// moment the alert closes.
        /// </summary>
        void OnCancelAction(object sender, EventArgs e)
        {
            ShowAlertView(false);
        }

        /// <summary>
        /// Stops polling and unregisters updates before any close event. Postpone is checked first,
        /// so it wins if both buttons were somehow on.
        /// </summary>
        void OnOkAction(object sender, EventArgs e)
        {
            bStopThread = true;
            transferListData.SetUpdateProgressHandle(null);

            if (postponeRadioButton.State == NSCellStateValue.On)
            {
                // TransferListData is told to postpone the progress view for 30 minutes before the
                // owner is asked to close.
                transferListData.SetProgressViewPostponeMinutes(30);
                editedTransferBalloonControllerActionHandler.Invoke(EditedTransferBalloonControllerAction.closeActionWithPostpone);
            }
            else if (hideRadioButton.State == NSCellStateValue.On)
            {
                // Hiding is stored as a setting in TransferListData rather than as a postponement.
                transferListData.SetDisplayProgressView(false);
                editedTransferBalloonControllerActionHandler.Invoke(EditedTransferBalloonControllerAction.closeActionWithHide);
            }
        }

        /// <summary>
        /// Setting bShowAlertView here is what makes the polling thread hold the countdown and the
        /// click and close handlers ignore input.
        /// </summary>
        void ShowAlertView(bool bShow)
        {
            bShowAlertView = bShow;

            if (bShow)
            {
                shadowView.Hidden = false;
                alertViewHeightLayoutConstraint.Constant = 80;
                alertViewWidthLayoutConstraint.Constant = 300;
            }
            else
            {
                shadowView.Hidden = true;
                alertViewHeightLayoutConstraint.Constant = 0;
                alertViewWidthLayoutConstraint.Constant = 0;
            }
            // Constraint constants changed, so the root view is marked for layout to apply the new
            // alert size.
            View.NeedsLayout = true;
        }

        void AddDetectmacOSAppearanceModeNotification()
        {
            // Observes the system-wide theme-change notification so darkModeChanged: recolours the
            // alert. RemoveDetectmacOSAppearanceModeNotification removes the same observer.
            NSDistributedNotificationCenter.GetDefaultCenter().AddObserver(this, new ObjCRuntime.Selector("darkModeChanged:"), "AppleInterfaceThemeChangedNotification", null);
        }

        [Export("darkModeChanged:")]
        void darkModeChanged(NSNotification notif)
        {
            supportDarkMode();
        }

        /// <summary>
        /// An empty or missing AppleInterfaceStyle default is treated as light and gets a light
        /// gray background. Any other value gets the dark background.
        /// </summary>
        void supportDarkMode()
        {
            string appleInterfaceStyle = NSUserDefaults.StandardUserDefaults.StringForKey("AppleInterfaceStyle");

            if (String.IsNullOrEmpty(appleInterfaceStyle))
            {
                alertView.Layer.BackgroundColor = UICGColor.CreateColor(228, 230, 234, 1);
            }
            else
            {
                alertView.Layer.BackgroundColor = UICGColor.CreateColor(28, 31, 35, 1);
            }
        }

        void RemoveDetectmacOSAppearanceModeNotification()
        {
            NSDistributedNotificationCenter.GetDefaultCenter().RemoveObserver(this, "AppleInterfaceThemeChangedNotification", null);
        }

        #endregion

        #region Release Designer Outlets

        /// <summary>
        /// Disposes each designer outlet that is still set and clears it, so a repeated call skips
        /// the ones already released.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (titleTextField != null)
            {
                titleTextField.Dispose();
                titleTextField = null;
            }

            if (transferInfoView != null)
            {
                transferInfoView.Dispose();
                transferInfoView = null;
            }

            if (transferOtherInfoView != null)
            {
                transferOtherInfoView.Dispose();
                transferOtherInfoView = null;
            }

            if (clickVew != null)
            {
                clickVew.Dispose();
                clickVew = null;
            }
        }

        #endregion
	}
}
