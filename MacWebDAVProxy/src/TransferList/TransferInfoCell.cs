/*
 * Builds and refreshes one row of the transfer list. Setup creates a progress bar as the backdrop
 * and an action icon, lays out the name, size, speed and time fields around it, and adds two
 * overlapping right-hand panels, only one of which is visible at a time. UpdateCell then maps a
 * TransferItem onto these views in one of three states: failed (a message is present), finished
 * (100 or more) and in progress. Setup must run once before UpdateCell, because every subview
 * field is null until it does. The Create methods must keep Setup's order, since each one
 * positions itself against views made earlier.
 */
using System;
using AppKit;
using CoreGraphics;
using DataContract.Command;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
    public class TransferInfoCell : NSView
    {
        /// <summary>
        /// Added first in Setup and constrained to the cell's left, top, right and bottom, so it
        /// lies under every later subview and serves as the row's coloured fill.
        /// </summary>
        BaseProgressBar progressBar = null;
        BaseTextField pathTextField = null;
        BaseTextField sizeTextField = null;
        NSImageView actionImageView = null;
        BaseTextField statusTextField = null;
        NSLayoutConstraint statusFieldLeftLayoutConstraint = null;
        BaseTextField timeTextField = null;
        /// <summary>
        /// Holds the percent and time-left fields. It covers the same area as
        /// transferFileStatusView, and ShowTransferFileStatusView keeps exactly one of the two
        /// visible.
        /// </summary>
        BaseView fileResultView = null;
        BaseTextField percentTextField = null;
        BaseTextField timeLeftTextField = null;
        BaseView transferFileStatusView = null;
        NSImageView resultImageView = null;
        BaseTextField tipTextField = null;
        /// <summary>
        /// Written only by addTooTip; UpdateCell makes its own decision with a local variable of
        /// the same name.
        /// </summary>
        bool bErrorMessage = false;
        public TransferInfoCell()
        {
          
        }

        /// <summary>
        /// The order is required: the size field is placed against actionImageView, the path field
        /// against sizeTextField, the time field against statusTextField, and both panels against
        /// timeTextField, so each referenced view must already exist.
        /// </summary>
        public void Setup()
        {
            CreateProgressBar();
            CreateActionImageView();
            CreateSizeTextField();
            CreatePathTextField();
            CreateStatusTextField();
            CreateTimeTextField();
            CreateTransferFileStatusView();
            CreateFileResultView();
            // The cell starts with the result-icon panel showing and the percent panel hidden.
            ShowTransferFileStatusView(true);
            bErrorMessage = false;
        }
        /// <summary>
        /// 创建进度条
        /// </summary>
        void CreateProgressBar()
        {
            progressBar = new BaseProgressBar();
            progressBar.TranslatesAutoresizingMaskIntoConstraints = false;


            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.SuperviewLeftAnchor(progressBar,this,0,1),
                UILayout.SuperviewTopAnchor(progressBar,this,0,1),
                UILayout.SuperviewRightAnchor(progressBar,this,0,1),
                UILayout.SuperviewBottomAnchor(progressBar,this,0,1),
            });
            this.AddSubview(progressBar);
        }
        /// <summary>
        /// 创建名称框
        /// </summary>
        void CreatePathTextField()
        {
            pathTextField = new BaseTextField();
            pathTextField.TranslatesAutoresizingMaskIntoConstraints = false;
            pathTextField.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateHeight(pathTextField,22,1)
            });
            // The path field has no fixed width: its left follows the cell and its right is tied
            // to the size field, so it takes the remaining space and truncates long names.
            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.SuperviewLeftAnchor(pathTextField,this,0,1),
                UILayout.RelateRightAnchor(pathTextField, sizeTextField, 4, 1),
                 UILayout.CreateCenterY(pathTextField, this, 0),

            });
            this.AddSubview(pathTextField);
            pathTextField.StringValue = "";
        }
        /// <summary>
        /// 创建大小框
        /// </summary>
        void CreateSizeTextField()
        {
            sizeTextField = new BaseTextField();
            sizeTextField.TranslatesAutoresizingMaskIntoConstraints = false;
            sizeTextField.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateHeight(sizeTextField,22,1),
                UILayout.CreateWidth(sizeTextField,80,1),
            });
            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.RelateRightAnchor(sizeTextField,actionImageView,8,1),
                UILayout.CreateCenterY(sizeTextField, this, 0),
                
            });
            this.AddSubview(sizeTextField);
            sizeTextField.StringValue = "";
        }
        /// <summary>
        /// 创建action框
        /// </summary>
        void CreateActionImageView()
        {
            actionImageView = new NSImageView();
            actionImageView.TranslatesAutoresizingMaskIntoConstraints = false;
            actionImageView.AllowsExpansionToolTips = true;
            this.AddSubview(actionImageView);
            actionImageView.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateHeight(actionImageView,20,1),
                UILayout.CreateWidth(actionImageView,20,1),
            });
            // The action icon is the layout anchor for the row. It is placed by the cell's
            // horizontal centre with a -8 offset, and the size and status fields are positioned
            // against it.
            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateCenterX(actionImageView, this, -8),
                UILayout.CreateCenterY(actionImageView, this, 0),
            });
        }
        /// <summary>
        /// 创建状态框
        /// </summary>
        void CreateStatusTextField()
        {
            statusTextField = new BaseTextField();
            statusTextField.TranslatesAutoresizingMaskIntoConstraints = false;
            this.AddSubview(statusTextField);
            statusTextField.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateWidth(statusTextField,60,1),
                UILayout.CreateHeight(statusTextField,20,1),
            });
            statusFieldLeftLayoutConstraint = UILayout.RelateLeftAnchor(statusTextField, actionImageView, 14, 1);
            AddConstraints(new NSLayoutConstraint[]
            {
                statusFieldLeftLayoutConstraint,
                UILayout.CreateCenterY(statusTextField, this, 0),
            });
            statusTextField.StringValue = "";
        }
        /// <summary>
        /// 创建时间框
        /// </summary>
        void CreateTimeTextField()
        {
            timeTextField = new BaseTextField();
            timeTextField.TranslatesAutoresizingMaskIntoConstraints = false;
            this.AddSubview(timeTextField);
            timeTextField.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateWidth(timeTextField,130,1),
                UILayout.CreateHeight(timeTextField,20,1),
            });
            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.RelateLeftAnchor(timeTextField,statusTextField, 0, 1),
                UILayout.CreateCenterY(timeTextField, this, 0),
            });
            timeTextField.StringValue = "";
        }

        /// <summary>
        /// 创建文件传输后展示的结果
        /// </summary>
        void CreateFileResultView()
        {
            fileResultView = new BaseView();
            fileResultView.TranslatesAutoresizingMaskIntoConstraints = false;
            AddSubview(fileResultView);
            // Uses the same four constraints as transferFileStatusView, so the two panels overlap
            // exactly.
            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.RelateLeftAnchor(fileResultView,timeTextField, 8, 1),
                UILayout.SuperviewTopAnchor(fileResultView, this, 0, 1),
                UILayout.SuperviewBottomAnchor(fileResultView, this, 0, 1),
                UILayout.SuperviewRightAnchor(fileResultView, this, 0, 1),
            });
            // Both child fields are added into fileResultView, so it must exist first. Percent
            // comes before time-left because the time-left field is positioned against
            // percentTextField.
            CreatePercentTextField();
            CreateTimeLeftTextField();
        }
        /// <summary>
        /// 创建百分比框
        /// </summary>
        void CreatePercentTextField()
        {
            percentTextField = new BaseTextField();
            percentTextField.TranslatesAutoresizingMaskIntoConstraints = false;
            fileResultView.AddSubview(percentTextField);
            percentTextField.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateWidth(percentTextField,40,1),
                UILayout.CreateHeight(percentTextField,20,1),
            });
            fileResultView.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.SuperviewLeftAnchor(percentTextField,fileResultView, 0, 1),
                UILayout.CreateCenterY(percentTextField, fileResultView, 0),
            });
            percentTextField.StringValue = "";
        }
        /// <summary>
        /// 创建剩余时间框
        /// </summary>
        void CreateTimeLeftTextField()
        {
            timeLeftTextField = new BaseTextField();
            timeLeftTextField.TranslatesAutoresizingMaskIntoConstraints = false;
            fileResultView.AddSubview(timeLeftTextField);
            timeLeftTextField.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateWidth(timeLeftTextField,50,1),
                UILayout.CreateHeight(timeLeftTextField,20,1),
            });
            fileResultView.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.SuperviewRightAnchor(timeLeftTextField,fileResultView,0,1),
                UILayout.CreateCenterY(timeLeftTextField, fileResultView, 0),
                UILayout.RelateLeftAnchor(timeLeftTextField,percentTextField,4,1),
            });
            timeLeftTextField.StringValue = "";
        }

        void CreateTransferFileStatusView()
        {
            transferFileStatusView = new BaseView();
            transferFileStatusView.TranslatesAutoresizingMaskIntoConstraints = false;
            AddSubview(transferFileStatusView);
            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.RelateLeftAnchor(transferFileStatusView,timeTextField, 8, 1),
                UILayout.SuperviewTopAnchor(transferFileStatusView, this, 0, 1),
                UILayout.SuperviewBottomAnchor(transferFileStatusView, this, 0, 1),
                UILayout.SuperviewRightAnchor(transferFileStatusView, this, 0, 1),
            });
            // The result icon lives inside this panel and is centred in it.
            CreateResultImageView();
        }
        /// <summary>
        /// 创建传输的结果
        /// </summary>
        void CreateResultImageView()
        {
            resultImageView = new NSImageView();
            resultImageView.TranslatesAutoresizingMaskIntoConstraints = false;
            transferFileStatusView.AddSubview(resultImageView);

            resultImageView.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateHeight(resultImageView,20,1),
                UILayout.CreateWidth(resultImageView,20,1),
            });
            transferFileStatusView.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateCenterY(resultImageView, transferFileStatusView, 0),
                UILayout.CreateCenterX(resultImageView, transferFileStatusView, 0),
            });
        }

        void CreateTipTextField()
        {
            tipTextField = new BaseTextField();
            tipTextField.TranslatesAutoresizingMaskIntoConstraints = false;
            AddSubview(tipTextField);
            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.SuperviewLeftAnchor(tipTextField, this, 28, 1),
                UILayout.SuperviewTopAnchor(tipTextField, this, 0, 1),
                UILayout.SuperviewRightAnchor(tipTextField, this, 0, 1),
                UILayout.SuperviewBottomAnchor(tipTextField, this, 0, 1),
            });
            tipTextField.BackgroundColor = NSColor.Clear; 
        }

        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);
            var contenx = NSGraphicsContext.CurrentContext?.CGContext;
            // Without a current graphics context nothing is filled; the base drawing has already
            // run by then.
            if (contenx == null)
            {
                return;
            }
            // Paints the dirty area grey. The progress bar and fields are subviews, so they draw
            // over this fill.
            contenx.SetFillColor(UICGColor.GreyColor());
            contenx.FillRect(dirtyRect);
        }


        //设置是否展示传输文件的状态和文件结果
        public void ShowTransferFileStatusView(bool bShow)
        {
            // Passing true shows the result-icon panel and hides the percent panel; passing false
            // does the reverse.
            transferFileStatusView.Hidden = !bShow;
            fileResultView.Hidden = bShow;
        }

        //添加tootip
        void addTooTip(TransferItem item, bool bError)
        {
            bErrorMessage = bError;
            if (!bError)
            {
                pathTextField.ToolTip = ("File path:" + item.ObjPath);
                // Reads sizeTextField.StringValue, so it must run after UpdateCell has written the
                // size. For actions other than upload or download, this tooltip is just "Size: ".
                sizeTextField.ToolTip = ("Size: " + sizeTextField.StringValue);
                actionImageView.ToolTip = item.Action.ToString();
            }
            else
            {
                // In error mode all three tooltips are cleared to empty strings.
                pathTextField.ToolTip = "";
                sizeTextField.ToolTip = "";
                actionImageView.ToolTip = "";
            }
        }
        public void UpdateCell(TransferItem item)
        {
            var fileName = "";
            // When ObjName is empty, the name is cut from ObjPath after the last '/', falling back
            // to the last '\\', so ObjPath must then be non-null. For example, "a/b/c.txt" gives
            // index 3 and length 9, and Substring(4, 5) returns "c.txt".
            if (string.IsNullOrEmpty(item.ObjName))
            {
                var index = item.ObjPath.LastIndexOf('/');
                // With neither separator, index stays -1 and Substring(0, length) returns the
                // whole path. A path ending in a separator yields an empty name.
                if (index == -1)
                {
                    index = item.ObjPath.LastIndexOf("\\");
                }
                var count = item.ObjPath.Length;
                fileName = item.ObjPath.Substring(index + 1, count - index - 1);
            }
            else
            {
                fileName = item.ObjName;
            }
            pathTextField.StringValue = fileName;
            // This local shadows the field. It is true whenever item.Message is non-empty, and
            // that alone selects the failed state below.
            bool bErrorMessage = false;
            if(!string.IsNullOrEmpty(item.Message))
            {
                bErrorMessage = true;
            }
            // Size is shown only for uploads and downloads; other actions get a blank size field.
            if (item.Action == TransferAction.Upload || item.Action == TransferAction.Download)
            {
                sizeTextField.StringValue = TransferListCommonFunction.StrFileSize(item.ObjSize);
            }
            else
            {
                sizeTextField.StringValue = "";
            }
            var image = TransferListCommonFunction.GetActionImage(item.Action);
            // If the image is null, the icon and its tooltip keep whatever they held before.
            if (image != null)
            {
                actionImageView.Image = image;
                actionImageView.ToolTip = item.Action.ToString();
            }
            timeTextField.StringValue = TransferListCommonFunction.DateTimeToString(item.TransferTime);
            // Failed state: the result panel shows the "error" image, the bar is set to 100 in the
            // pink colour, and the speed text is cleared.
            if (bErrorMessage)
            {
                ShowTransferFileStatusView(true);
                progressBar.SetProgressBarColor(UICGColor.CreateColor(250, 159, 162));
                progressBar.DoubleValue = 100;
                statusTextField.StringValue = "";
                resultImageView.Image = NSImage.ImageNamed("error");
            }
            else
            {
                progressBar.SetProgressBarColor(UICGColor.CreateColor(169,210,167));
                // Values below 1, including fractions such as 0.5, show an empty bar; from 1
                // upward the value is used directly.
                if (item.Precentage >= 1)
                {
                    progressBar.DoubleValue = item.Precentage;
                }
                else
                {
                    progressBar.DoubleValue = 0;
                }
                statusTextField.StringValue = item.Speed;
                // This branch is reached only with an empty Message, so Precentage alone decides:
                // 100 or more shows the "finish" icon and a full bar.
                if (item.Precentage >= 100 && string.IsNullOrEmpty(item.Message))
                {
                    ShowTransferFileStatusView(true);
                    resultImageView.Image = NSImage.ImageNamed("finish");
                    progressBar.DoubleValue = 100;
                }
                else
                {
                    // In progress: the cell switches to the percent panel. The int cast drops any
                    // fraction, so 57.8 is shown as "57%".
                    ShowTransferFileStatusView(false);
                    var perPercent = (int)item.Precentage;
                    if(perPercent>100)
                    {
                        perPercent = 100;
                    }
                    percentTextField.StringValue = perPercent.ToString()+ "%";
                    timeLeftTextField.StringValue = TransferListCommonFunction.RemainTime(item.RemainingTime, item.Precentage);
                }
                // Called only from the non-failed branch, so bError is false here and the path,
                // size and action tooltips are always filled.
                addTooTip(item, bErrorMessage);
            }
            
           
        }
    }
}
