/*
 * Shows a transfer-progress balloon that follows live updates from a TransferListData and closes
 * itself after a quiet period. ViewDidLoad subscribes OnUpdateProgressHandle to the data source
 * and starts a background polling thread. Each update restarts the idle timer and switches between
 * the progress view and the error view on the main thread. The close button opens an in-view
 * confirmation panel built in ViewDidAppear, which lets the user hide the balloon for good or
 * postpone it for 30 minutes. Every way out stops the polling loop, detaches the update handler
 * and raises editedTransferBalloonControllerActionHandler with the chosen action.
 */
using System;
using Foundation;
using AppKit;

namespace MacWebDAVProxy.TransferList
{
    public partial class EditedTransferBalloonController : NSViewController
    {
        /// <summary>
        /// Must be set through SetTransferListData before the view loads, because ViewDidLoad
        /// subscribes to it at once.
        /// </summary>
        TransferListData transferListData;
        System.Threading.Thread thread;
        /// <summary>
        /// Read and written by the polling thread, the UI handlers and SetStopThread. Once it is
        /// true, the polling loop exits on its next pass.
        /// </summary>
        bool bStopThread;
        /// <summary>
        /// Time of the last progress update. The polling thread measures the idle time against it.
        /// </summary>
        NSDate startRefreshDate;
        AlertView shadowView;
        AlertView alertView;
        /// <summary>
        /// Kept so that ShowAlertView can grow the panel from 0x0 to 300x80 and back without
        /// rebuilding it.
        /// </summary>
        NSLayoutConstraint alertViewHeightLayoutConstraint;
        NSLayoutConstraint alertViewWidthLayoutConstraint;
        NSButton hideRadioButton;
        NSButton postponeRadioButton;
        /// <summary>
        /// True while the confirmation panel is visible. Clicks are ignored and the auto-close
        /// timer stays frozen.
        /// </summary>
        bool bShowAlertView;

        public delegate void EditedTransferBalloonControllerActionHandler(EditedTransferBalloonControllerAction action);
        /// <summary>
        /// Raised for moreInfoAction, autoCloseAction, closeActionWithPostpone and
        /// closeActionWithHide. The autoCloseAction call comes from the polling thread, not the
        /// main thread.
        /// </summary>
        public event EditedTransferBalloonControllerActionHandler editedTransferBalloonControllerActionHandler;

        public EditedTransferBalloonController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public EditedTransferBalloonController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        public EditedTransferBalloonController() : base("EditedTransferBalloon", NSBundle.MainBundle)
        {
            Initialize();
        }

        void Initialize()
        {

        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            ShowTransferInfoView(true);

            // Starts the bar at 90 percent until the first real update arrives.
            transferInfoView.setProgressBarPercent(90);

            // From here on, progress reports arrive in OnUpdateProgressHandle until one of the
            // exit paths passes null.
            transferListData.SetUpdateProgressHandle(OnUpdateProgressHandle);

            bStopThread = false;
            // Starts the idle timer before the polling thread reads it.
            startRefreshDate = NSDate.Now;

            bShowAlertView = false;

            AutoCloseViewController();
        }

        void HandleMouseClick()
        {
            ShowEventListView();
        }

        /// <summary>
        /// Leaves the balloon in favour of the detailed list. It stops polling and unsubscribes
        /// first, so no further updates or an auto-close can follow the moreInfoAction.
        /// </summary>
        void ShowEventListView()
        {
            System.Console.WriteLine("Mouse Clicked");

            // While the confirmation panel is open, the balloon underneath does not react to
            // clicks.
            if (bShowAlertView == true)
            {
                return;
            }

            bStopThread = true;
            transferListData.SetUpdateProgressHandle(null);
            editedTransferBalloonControllerActionHandler(EditedTransferBalloonControllerAction.moreInfoAction);
        }

        partial void closeAction(NSObject sender)
        {
            if (bShowAlertView == true)
            {
                return;
            }

            // Refreshes the panel colour in case the system appearance changed after the panel was
            // built.
            supportDarkMode();
            ShowAlertView(true);
        }

        partial void moreInfoAction(NSObject sender)
        {
            ShowEventListView();
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            // The confirmation panel only exists from this point on, so closeAction depends on the
            // view having appeared first.
            CreateAlertView();
        }

        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();

            System.Console.WriteLine("ViewDidDisappear");
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();

            // Ends the polling loop within about one 300 ms sleep.
            bStopThread = true;
        }

        public void SetTransferListData(TransferListData listData)
        {
            transferListData = listData;
        }

        public void SetStopThread(bool bStop)
        {
            System.Console.WriteLine("SetStopThread");
            bStopThread = bStop;
        }

        /// <summary>
        /// Polls every 300 ms. If more than 5 seconds pass with no update, it unsubscribes, waits
        /// 500 ms and raises autoCloseAction. For example, with the last update at t=0, a pass at
        /// t=5.1 s triggers the close, and setting bStopThread makes the next pass break out.
        /// </summary>
        void AutoCloseViewController()
        {
            thread = new System.Threading.Thread(() =>
            {
                while (true)
                {
                    if (bStopThread == true)
                    {
                        System.Console.WriteLine("ThreadStart - break");
                        break;
                    }

                    // Resetting the start time on every pass keeps the balloon open for as long as
                    // the user has the panel up.
                    if (bShowAlertView == true)
                    {
                        startRefreshDate = NSDate.Now;
                    }

                    NSDate now = NSDate.Now;
                    double seconds = now.GetSecondsSince(startRefreshDate);
                    if (seconds > 5)
                    {
                        bStopThread = true;
                        transferListData.SetUpdateProgressHandle(null);
                        System.Threading.Thread.Sleep(500);
                        editedTransferBalloonControllerActionHandler(EditedTransferBalloonControllerAction.autoCloseAction);
                    }
                    else
                    {
                        System.Console.WriteLine("ThreadStart");
                        System.Threading.Thread.Sleep(300);
                    }
                }
            });

            thread.Start();
        }

        /// <summary>
        /// Casts the base view to the nib's EditedTransferBalloon type.
        /// </summary>
        public new EditedTransferBalloon View
        {
            get { return (EditedTransferBalloon)base.View; }
        }

        /// <summary>
        /// Called by TransferListData. A null item is ignored and does not reset the idle timer.
        /// </summary>
        void OnUpdateProgressHandle(DataContract.Command.TransferItem item)
        {
            if (item != null)
            {
                // Each update restarts the 5-second auto-close countdown.
                startRefreshDate = NSDate.Now;
                // UI changes are marshalled to the main thread, because the timer reset above runs
                // on the caller's thread.
                InvokeOnMainThread(() =>
                {
                    titleTextField.StringValue = "Files " + item.Action.ToString();
                    
                    // Error and Unknown actions go to the error view. Every other action goes to
                    // the progress view.
                    if (item.Action == DataContract.Command.TransferAction.Error
                        || item.Action == DataContract.Command.TransferAction.Unknown)
                    {
                        System.Console.WriteLine("-----TransferAction.Error");
                        ShowTransferInfoView(false);
                        transferOtherInfoView.Update(item);
                    }
                    else
                    {
                        System.Console.WriteLine("-----TransferAction.progress");
                        ShowTransferInfoView(true);
                        transferInfoView.Update(item);
                    }
                });
            }
        }

        /// <summary>
        /// The two views share one spot, so exactly one of them is visible at a time.
        /// </summary>
        void ShowTransferInfoView(bool bShow)
        {
            transferInfoView.Hidden = !bShow;
            transferOtherInfoView.Hidden = bShow;
        }

        /// <summary>
        /// Builds the confirmation panel in code. The grey 350x100 backdrop starts hidden. The
        /// alert starts at 0x0 and, once ShowAlertView sets it to 300x80, holds a 40-point options
        /// strip at the top and a 40-point button strip at the bottom, which together fill it
        /// exactly.
        /// </summary>
        void CreateAlertView()
        {
            shadowView = new AlertView();
            shadowView.SetBackgroundColor(NSColor.FromCGColor(UICGColor.CreateColor(100, 100, 100, 0.4f)));
            shadowView.TranslatesAutoresizingMaskIntoConstraints = false;
            View.AddSubview(shadowView);
            shadowView.AddConstraints(new[]
            {
                    UILayout.CreateHeight(shadowView, 100),
                    UILayout.CreateWidth(shadowView, 350),
                });
            View.AddConstraints(new[]
            {
                    UILayout.CreateCenterX(shadowView, View, 0),
                    UILayout.CreateCenterY(shadowView, View, 0)
            });
            shadowView.Hidden = true;




            alertView = new AlertView();
            alertView.TranslatesAutoresizingMaskIntoConstraints = false;
            alertView.SetBackgroundColor(NSColor.FromCGColor(UICGColor.CreateColor(228, 230, 234, 1.0f)));
            View.AddSubview(alertView);
            // Zero-size constraints keep the panel invisible without hiding it. ShowAlertView
            // changes only these constants.
            alertViewHeightLayoutConstraint = UILayout.CreateHeight(alertView, 0);
            alertViewWidthLayoutConstraint = UILayout.CreateWidth(alertView, 0);
            alertView.AddConstraints(new[]
            {
                    alertViewHeightLayoutConstraint,
                    alertViewWidthLayoutConstraint
                });

            alertView.Layer = new CoreAnimation.CALayer();
            alertView.WantsLayer = true;
            alertView.Layer.CornerRadius = 5;
            alertView.Layer.BackgroundColor = UICGColor.CreateColor(228, 230, 234, 1.0f);
            alertView.Layer.ShadowColor = UICGColor.BlackColor();
            alertView.Layer.ShadowOffset = new CoreGraphics.CGSize(0, 0);
            alertView.Layer.ShadowRadius = 5;

            View.AddConstraints(new[]
            {
                    UILayout.CreateCenterX(alertView, View, 0),
                    UILayout.CreateCenterY(alertView, View, 0)
                });

            NSView optionView = new NSView();
            optionView.TranslatesAutoresizingMaskIntoConstraints = false;
            alertView.AddSubview(optionView);
            optionView.AddConstraints(new[]
            {
                    UILayout.CreateHeight(optionView, 40),
                    UILayout.CreateWidth(optionView, 300),
                } );
            alertView.AddConstraints(new[]
            {
                    UILayout.SuperviewTopAnchor(optionView, alertView, 0, 1),
                    UILayout.SuperviewLeftAnchor(optionView, alertView, 0, 1),
                    UILayout.SuperviewRightAnchor(optionView, alertView, 0, 1),
                });

            hideRadioButton = new NSButton();
            hideRadioButton.TranslatesAutoresizingMaskIntoConstraints = false;
            hideRadioButton.SetButtonType(NSButtonType.Radio);
            hideRadioButton.Title = "Don't show progress info again";
            optionView.AddSubview(hideRadioButton);
            hideRadioButton.AddConstraints(new[]
            {
                    UILayout.CreateHeight(hideRadioButton, 20),
                    UILayout.CreateWidth(hideRadioButton, 280),
                } );
            optionView.AddConstraints(new[]
            {
                    UILayout.SuperviewLeftAnchor(hideRadioButton, optionView, 8, 1),
                    UILayout.SuperviewTopAnchor(hideRadioButton, optionView, 0, 1),
                });
            hideRadioButton.State = NSCellStateValue.Off;
            // The tags are what OnRadioAction uses to tell the two buttons apart: 1 for hide, 2
            // for postpone.
            hideRadioButton.Tag = 1;
            hideRadioButton.Activated += OnRadioAction;




            postponeRadioButton = new NSButton();
            postponeRadioButton.TranslatesAutoresizingMaskIntoConstraints = false;
            postponeRadioButton.SetButtonType(NSButtonType.Radio);
            postponeRadioButton.Title = "Don't show progress info for 30 minutes";
            optionView.AddSubview(postponeRadioButton);
            postponeRadioButton.AddConstraints(new[]
            {
                    UILayout.CreateHeight(postponeRadioButton, 20),
                    UILayout.CreateWidth(postponeRadioButton, 280),
                } );
            optionView.AddConstraints(new[]
            {
                    UILayout.SuperviewLeftAnchor(postponeRadioButton, optionView, 8, 1),
                    UILayout.SuperviewBottomAnchor(postponeRadioButton, optionView, 0, 1),
                });
            // Postpone is the default choice.
            postponeRadioButton.State = NSCellStateValue.On;
            postponeRadioButton.Tag = 2;
            postponeRadioButton.Activated += OnRadioAction;



            NSView buttonView = new NSView();
            buttonView.TranslatesAutoresizingMaskIntoConstraints = false;
            alertView.AddSubview(buttonView);
            buttonView.AddConstraints(new[]
            {
                    UILayout.CreateHeight(buttonView, 40),
                    UILayout.CreateWidth(buttonView, 300),
                } );
            alertView.AddConstraints(new[]
            {
                    UILayout.SuperviewLeftAnchor(buttonView, alertView, 0, 1),
                    UILayout.SuperviewRightAnchor(buttonView, alertView, 0, 1),
                    UILayout.SuperviewBottomAnchor(buttonView, alertView, 0, 1),
                });

            NSButton cancelButton = new NSButton();
            cancelButton.SetButtonType(NSButtonType.MomentaryPushIn);
            cancelButton.BezelStyle = NSBezelStyle.TexturedSquare;
            cancelButton.TranslatesAutoresizingMaskIntoConstraints = false;
            buttonView.AddSubview(cancelButton);
            cancelButton.Title = "Cancel";
            cancelButton.Bordered = true;
            cancelButton.AddConstraints(new[]
            {
                    UILayout.CreateHeight(cancelButton, 30),
                    UILayout.CreateWidth(cancelButton, 55),
                } );
            // Cancel sits 60 points left of the strip's centre and Ok sits 60 points right of it,
            // so the two 55-wide buttons do not overlap.
            buttonView.AddConstraints(new[]
            {
                    UILayout.CreateCenterX(cancelButton, buttonView, -60),
                    UILayout.CreateCenterY(cancelButton, buttonView, 0)
                });
            cancelButton.Activated += OnCancelAction;




            NSButton OKButton = new NSButton();
            OKButton.SetButtonType(NSButtonType.MomentaryPushIn);
            OKButton.BezelStyle = NSBezelStyle.TexturedSquare;
            OKButton.TranslatesAutoresizingMaskIntoConstraints = false;
            buttonView.AddSubview(OKButton);
            OKButton.Title = "Ok";
            OKButton.Bordered = true;
            OKButton.AddConstraints(new[]
            {
                    UILayout.CreateHeight(OKButton, 30),
                    UILayout.CreateWidth(OKButton, 55),
                } );
            buttonView.AddConstraints(new[]
            {
                    UILayout.CreateCenterX(OKButton, buttonView, 60),
                    UILayout.CreateCenterY(OKButton, buttonView, 0)
                });
            OKButton.Activated += OnOkAction;

            supportDarkMode();
        }

        /// <summary>
        /// The two buttons live in the same container but are made exclusive by hand. Tag 1 selects
        /// hide, and any other tag selects postpone.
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

        void OnCancelAction(object sender, EventArgs e)
        {
            ShowAlertView(false);
        }

        /// <summary>
        /// Stops polling and unsubscribes whichever option is chosen. Postpone is checked first, so
        /// it wins if both buttons were somehow on.
        /// </summary>
        void OnOkAction(object sender, EventArgs e)
        {
            bStopThread = true;
            transferListData.SetUpdateProgressHandle(null);

            if (postponeRadioButton.State == NSCellStateValue.On)
            {
                transferListData.SetProgressViewPostponeMinutes(30);
                editedTransferBalloonControllerActionHandler(EditedTransferBalloonControllerAction.closeActionWithPostpone);
            }
            else if (hideRadioButton.State == NSCellStateValue.On)
            {
                transferListData.SetDisplayProgressView(false);
                editedTransferBalloonControllerActionHandler(EditedTransferBalloonControllerAction.closeActionWithHide);
            }
        }

        /// <summary>
        /// Shows or hides the panel by resizing its constraints. The flag also blocks clicks and
        /// freezes the auto-close timer.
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

            // Asks for a new layout pass so the changed constraint constants take effect.
            View.NeedsLayout = true;
        } 

        /// <summary>
        /// Listens for the system's distributed appearance-change notification and routes it to
        /// darkModeChanged. RemoveDetectmacOSAppearanceModeNotification undoes this registration.
        /// </summary>
        void AddDetectmacOSAppearanceModeNotification()
        {
            NSDistributedNotificationCenter.GetDefaultCenter().AddObserver(this, new ObjCRuntime.Selector("darkModeChanged:"), "AppleInterfaceThemeChangedNotification", null);
        }

        [Export("darkModeChanged:")]
        void darkModeChanged(NSNotification notif)
        {
            supportDarkMode();
        }

        /// <summary>
        /// An empty or missing AppleInterfaceStyle default means the light appearance, which gets
        /// the light grey panel colour. Any other value gets the dark panel colour.
        /// </summary>
        void supportDarkMode()
        {
            string isDarkMode = NSUserDefaults.StandardUserDefaults.StringForKey("AppleInterfaceStyle");
            if (string.IsNullOrEmpty(isDarkMode))
            {
                alertView.Layer.BackgroundColor = UICGColor.CreateColor(228, 230, 234, 1.0f);
            }
            else
            {
                alertView.Layer.BackgroundColor = UICGColor.CreateColor(28, 31, 35, 1f);
            }
        }

        void RemoveDetectmacOSAppearanceModeNotification()
        {
            NSDistributedNotificationCenter.GetDefaultCenter().RemoveObserver(this, "AppleInterfaceThemeChangedNotification", null);
        }
    }
}
