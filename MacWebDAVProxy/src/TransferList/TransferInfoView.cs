/*
 * Shows the progress of one transfer item in a nib-loaded view: its name, an action icon, a
 * coloured progress bar, and either the size and speed or a finish or error icon. AllowToUpdate
 * keeps the view on one item until that item reaches 100 percent or fails. Only after that can
 * another item take its place, and for the current item only rising percentages are drawn.
 * mTransferItemID and mPrecentage hold the item being shown and its last drawn percentage.
 */
using System;

using Foundation;
using AppKit;
using CoreGraphics;
using DataContract.Command;

namespace MacWebDAVProxy.TransferList
{
    public partial class TransferInfoView : NSView
    {
        string mTransferItemID;
        double mPrecentage;

        public TransferInfoView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public TransferInfoView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
            mTransferItemID = "";
            mPrecentage = 0;

            NSArray nibObjects;
            // Loads the nib's contents and sizes its root view to fill this view.
            bool bOK = NSBundle.MainBundle.LoadNibNamed("TransferInfoView", this, out nibObjects);

            view.Frame = new CGRect(0, 0, Frame.Size.Width, Frame.Size.Height);
            AddSubview(view);

            TextFieldAttributes(pathTextField);
            TextFieldAttributes(sizeTextField);
            TextFieldAttributes(speedTextField);
        }

        void TextFieldAttributes(NSTextField textField)
        {
            supportDarkMode(textField);
        }

        /// <summary>
        /// Only before macOS 11 is the text colour set explicitly, from the AppleInterfaceStyle
        /// default. On later systems the nib colours are kept.
        /// </summary>
        void supportDarkMode(NSTextField textField)
        {
            NSOperatingSystemVersion version = NSProcessInfo.ProcessInfo.OperatingSystemVersion;
            if (version.Major < 11)
            {
                string isDarkMode = NSUserDefaults.StandardUserDefaults.StringForKey("AppleInterfaceStyle");
                if (string.IsNullOrEmpty(isDarkMode))
                {
                    textField.TextColor = NSColor.Black;
                }
                else
                {
                    textField.TextColor = NSColor.White;
                }
            }
        }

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

        public void Update(TransferItem item)
        {
            if (AllowToUpdate(item) == false)
            {
                return;
            }

            mTransferItemID = item.TransferItemID;

            string displayName;
            if (string.IsNullOrEmpty(item.ObjName))
            {
                // Takes the last path segment, using '/' first and then '\\'. For "dir/a.txt",
                // startIndex is 3 and len is 9, giving Substring(4, 5) = "a.txt". With neither
                // separator, startIndex is -1 and the whole path is shown.
                int startIndex = item.ObjPath.LastIndexOf('/');
                if (startIndex == -1)
                {
                    startIndex = item.ObjPath.LastIndexOf("\\");
                }
                int len = item.ObjPath.Length;
                displayName = item.ObjPath.Substring(startIndex + 1, len - startIndex - 1);
            }
            else
            {
                displayName = item.ObjName;
            }
            pathTextField.StringValue = displayName;

            bool bError = false;
            if (string.IsNullOrEmpty(item.Message) == false)
            {
                bError = true;
            }

            NSImage actionImage = TransferListCommonFunction.GetActionImage(item.Action);
            if (actionImage != null)
            {
                actionImageView.Image = actionImage;
            }
            System.Console.WriteLine(string.Format("-----TransferAction:{0}, {1}", item.ObjPath, item.Precentage));

            // Any message counts as an error. The bar turns red at full and mPrecentage becomes
            // 100, so the next different item is accepted.
            if (bError == true)
            {
                ShowSpeedTextField(false);
                resultImageView.Image = NSImage.ImageNamed("error");
                progressBar.SetProgressBarColor(UICGColor.CreateColor(250, 159, 162, 1.0f));
                progressBar.DoubleValue = 0;
                progressBar.DoubleValue = 100;
                mPrecentage = 100;
            }
            else
            {
                progressBar.SetProgressBarColor(UICGColor.CreateColor(169, 210, 167, 1.0f));
                // Percentages below 1 are drawn as an empty bar.
                if (item.Precentage >= 1)
                {
                    progressBar.DoubleValue = item.Precentage;
                }
                else
                {
                    progressBar.DoubleValue = 0;
                }

                if(item.Action == TransferAction.Upload 
                    || item.Action == TransferAction.Download)
                {
                   sizeTextField.StringValue = TransferListCommonFunction.StrFileSize(item.ObjSize);
                }
                else
                {
                    sizeTextField.StringValue = "";
                }
                
                speedTextField.StringValue = item.Speed;
                ShowSpeedTextField(true);
                // A finished item swaps the speed text for the finish icon and pins the bar at
                // 100.
                if (item.Precentage >= 100 && string.IsNullOrEmpty(item.Message))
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

        void ShowSpeedTextField(bool bShow)
        {
            speedTextField.Hidden = !bShow;
            resultImageView.Hidden = bShow;
        }

        /// <summary>
        /// Suppose item A is shown at 40 percent. A at 30 is rejected, A at 50 is accepted, A at 40
        /// is rejected, and B at any value is rejected. Once A reaches 100, A at 100 and any other
        /// item are accepted. An empty current ID accepts anything.
        /// </summary>
        bool AllowToUpdate(TransferItem item)
        {
            if (string.IsNullOrEmpty(mTransferItemID))
            {
                return true;
            }

            if(item == null)
            {
                return false;
            }

            if (item.TransferItemID == mTransferItemID && item.Precentage < mPrecentage)
            {
                return false;
            }

            if (item.TransferItemID == mTransferItemID)
            {
                if (item.Precentage > mPrecentage || item.Precentage >= 100)
                {
                    return true;
                }
            }

            if (item.TransferItemID != mTransferItemID && mPrecentage >= 100)
            {
                return true;
            }

            return false;
        }
    }
}
