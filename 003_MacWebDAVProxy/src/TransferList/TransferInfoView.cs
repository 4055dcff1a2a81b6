/*
 * Shows one transfer in a view loaded from the TransferInfoView nib: the name, action icon,
 * progress bar, size, and either the speed or a result icon. Update passes each item through
 * AllowToUpdate first. For the item being shown, progress never moves backwards, and a different
 * item replaces it only once the shown one has reached 100. Items with a non-empty Message are
 * drawn as errors with a full red-tinted bar. Finished items get the "finish" image instead of the
 * speed.
 */
using System;
using System.Linq;
using Foundation;
using AppKit;
using CoreGraphics;
using DataContract.Command;

namespace MacWebDAVProxy.TransferList
{
    [Register("TransferInfoView")]
    public class TransferInfoView : NSView
    {
        /// <summary>
        /// ID of the item currently shown; empty means nothing has been shown yet, and
        /// AllowToUpdate then accepts anything.
        /// </summary>
        private string mTransferItemID;
        /// <summary>
        /// Last percentage shown. Error items store 100 here so a different item can take over
        /// afterwards.
        /// </summary>
        private double mPrecentage;

        #region Outlets

        [Outlet]
        private NSImageView actionImageView { get; set; }

        [Outlet]
        private NSTextField pathTextField { get; set; }

        [Outlet]
        private TransferProgressBar progressBar { get; set; }

        [Outlet]
        private NSImageView resultImageView { get; set; }

        [Outlet]
        private NSTextField sizeTextField { get; set; }

        [Outlet]
        private NSTextField speedTextField { get; set; }

        [Outlet]
        private NSView view { get; set; }

        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public TransferInfoView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public TransferInfoView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
            mTransferItemID = "";
            mPrecentage = 0;

            NSArray topLevelObjects;
            // Loads the nib with this view as owner, which fills the outlets used on the next
            // lines.
            bool bResult = NSBundle.MainBundle.LoadNibNamed("TransferInfoView", this, out topLevelObjects);

            // The nib's root view is sized to this view's frame at load time.
            view.Frame = new CGRect(0, 0, this.Frame.Size.Width, this.Frame.Size.Height);
            this.AddSubview(view);

            TextFieldAttributes(pathTextField);
            TextFieldAttributes(sizeTextField);
            TextFieldAttributes(speedTextField);
        }


        void TextFieldAttributes(NSTextField textField)
        {
            supportDarkMode(textField);
        }

        void supportDarkMode(NSTextField textField)
        {
            // Text colours are set by hand only on systems whose major version is below 11.
            if (NSProcessInfo.ProcessInfo.OperatingSystemVersion.Major < 11)
            {
                string appleInterfaceStyle = NSUserDefaults.StandardUserDefaults.StringForKey("AppleInterfaceStyle");

                if (String.IsNullOrEmpty(appleInterfaceStyle))
                {
                    textField.TextColor = NSColor.Black;
                }
                else
                {
                    textField.TextColor = NSColor.White;
                }
            }
        }

        #endregion

        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);
        }

        public void setProgressBarPercent(double value)
        {
            progressBar.DoubleValue = value;
        }

        public void SetProgressViewBackground(CGColor color)
        {
            progressBar.SetBackgroundColor(color);
        }

        /// <summary>
        /// The name is taken from ObjName, or else from the last path segment of ObjPath.
        /// </summary>
        public void Update(TransferItem item)
        {
            if (AllowToUpdate(item) == false)
                return;

            mTransferItemID = item.TransferItemID;

            string displayName = "";
            if (String.IsNullOrEmpty(item.ObjName))
            {
                // Example: "a/b/c.txt" gives loc=3 and len=9, so Substring(4, 5) is "c.txt". With
                // no '/' the last backslash is tried, and with neither, loc=-1 yields the whole
                // path.
                int loc = item.ObjPath.LastIndexOf('/');
                if (loc == -1)
                {
                    loc = item.ObjPath.LastIndexOf("\\");
                }
                int len = item.ObjPath.Length;
                displayName = item.ObjPath.Substring(loc + 1, len - loc - 1);
            }
            else
            {
                displayName = item.ObjName;
            }

            pathTextField.StringValue = displayName;

            bool bShowError = false;
            if (!String.IsNullOrEmpty(item.Message))
                bShowError = true;


            // If no image exists for the action, the previous icon stays.
            NSImage image = TransferListCommonFunction.GetActionImage(item.Action);
            if (image != null)
            {
                actionImageView.Image = image;
            }

            Console.WriteLine(String.Format("-----TransferAction:{0}, {1}", item.ObjPath, item.Precentage));

            // Errors hide the speed and show the "error" result image in its place.
            if (bShowError)
            {
                ShowSpeedTextField(false);

                // set progressBar background color
                resultImageView.Image = NSImage.ImageNamed("error");
                progressBar.SetProgressBarColor(UICGColor.CreateColor(250, 159, 162, 1));

                // revise progress bar
                progressBar.DoubleValue = 0;
                progressBar.DoubleValue = 100;
                // Recording 100 lets AllowToUpdate accept a different item next.
                mPrecentage = 100;
            }
            else
            {
                // set progressBar background color
                progressBar.SetProgressBarColor(UICGColor.CreateColor(169, 210, 167, 1));

                // Percentages below 1 are shown as an empty bar.
                if (item.Precentage >= 1)
                {
                    // set progress to progress bar
                    progressBar.DoubleValue = item.Precentage;
                }
                else
                {
                    // revise progress value to 0
                    progressBar.DoubleValue = 0;
                }

                // object size
                if (item.Action == TransferAction.Download || item.Action == TransferAction.Upload)
                {
                    sizeTextField.StringValue = TransferListCommonFunction.StrFileSize(item.ObjSize);
                }
                else
                {
                    sizeTextField.StringValue = "";
                }


                speedTextField.StringValue = item.Speed;
                ShowSpeedTextField(true);


                // set result image
                if (item.Precentage >= 100 && String.IsNullOrEmpty(item.Message))
                {
                    resultImageView.Image = NSImage.ImageNamed("finish");
                    ShowSpeedTextField(false);

                    if (progressBar.DoubleValue != 100)
                    {
                        progressBar.DoubleValue = 100;
                    }
                }

                mPrecentage = item.Precentage;
            }
        }

        /// <summary>
        /// Exactly one of the speed text and the result image is visible.
        /// </summary>
        void ShowSpeedTextField(bool bShow)
        {
            speedTextField.Hidden = !bShow;
            resultImageView.Hidden = bShow;
        }

        /// <summary>
        /// Example with item A shown at 40: A at 30 is rejected, A at 60 is accepted, and A at 40
        /// is rejected. B is rejected while A is below 100 and accepted once A reaches 100. An A at
        /// 100 or more is always accepted.
        /// </summary>
        bool AllowToUpdate(TransferItem item)
        {
            if (String.IsNullOrEmpty(mTransferItemID))
            {
                return true;
            }
            else
            {
                if (item == null)
                    return false;

                if (item.TransferItemID == mTransferItemID && item.Precentage < mPrecentage)
                    return false;
                if (item.TransferItemID == mTransferItemID && (item.Precentage > mPrecentage || item.Precentage >= 100))
                    return true;
                if (item.TransferItemID != mTransferItemID && mPrecentage >= 100)
                    return true;
            }
            return false;
        }


        #region Release Designer Outlets

        /// <summary>
        /// Disposes each designer outlet that is still set and clears its reference.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (progressBar != null)
            {
                progressBar.Dispose();
                progressBar = null;
            }

            if (view != null)
            {
                view.Dispose();
                view = null;
            }

            if (pathTextField != null)
            {
                pathTextField.Dispose();
                pathTextField = null;
            }

            if (sizeTextField != null)
            {
                sizeTextField.Dispose();
                sizeTextField = null;
            }

            if (actionImageView != null)
            {
                actionImageView.Dispose();
                actionImageView = null;
            }

            if (speedTextField != null)
            {
                speedTextField.Dispose();
                speedTextField = null;
            }
            
            if (resultImageView != null)
            {
                resultImageView.Dispose();
                resultImageView = null;
            }
        }

        #endregion
    }
}
