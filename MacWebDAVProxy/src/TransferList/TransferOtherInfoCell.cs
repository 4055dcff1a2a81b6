/*
 * Builds a simpler transfer row with a name field, a time field and an icon panel, drawn on a pink
 * background. Setup creates the views in a fixed order: the name and time fields are positioned
 * against the action icon, and the icon panel against the time field. UpdateCell must follow
 * Setup. It hides the action icon, which still anchors the layout, puts the action's image into
 * the right-hand result icon, and uses item.Message as the name's tooltip.
 */
using System;
using AppKit;
using CoreGraphics;
using DataContract.Command;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
    //传输结束信息
    public class TransferOtherInfoCell : NSView
    {
        BaseTextField pathTextField = null;
        NSImageView actionImageView = null;
        BaseTextField timeTextField = null;
        NSImageView resultImageView = null;
        public TransferOtherInfoCell()
        {
        }

        public void Setup()
        {
            CreateActionImageView();
            CreatePathTextField();
            CreateTimeTextField();
            CreateResultImageView();
        }
        /// <summary>
		/// 创建action框
		/// </summary>
        void CreateActionImageView()
        {
            actionImageView = new NSImageView();
            actionImageView.TranslatesAutoresizingMaskIntoConstraints = false;
            
            this.AddSubview(actionImageView);
            actionImageView.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateHeight(actionImageView,20,1),
                UILayout.CreateWidth(actionImageView,20,1),
            });
            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateCenterX(actionImageView, this, -8),
                UILayout.CreateCenterY(actionImageView, this, 0),
            });
        }
        /// <summary>
        /// 创建名称框
        /// </summary>
        void CreatePathTextField()
        {
            pathTextField = new BaseTextField();
            pathTextField.TranslatesAutoresizingMaskIntoConstraints = false;
            this.AddSubview(pathTextField);
            pathTextField.AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.CreateHeight(pathTextField,22,1)
            });
            // The name field's right side is tied to the action icon, so the name spans from the
            // cell's left edge up to that icon's slot.
            AddConstraints(new NSLayoutConstraint[]
            {
                
                UILayout.CreateCenterY(pathTextField, this, 0),
                UILayout.RelateRightAnchor(pathTextField, actionImageView, 8, 1),
                UILayout.SuperviewLeftAnchor(pathTextField,this,0,1),
                

            });
            pathTextField.StringValue = "";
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
            // Positioned against the action icon with an offset of 74, since this row has no size
            // or status field between them.
            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.RelateLeftAnchor(timeTextField,actionImageView, 74, 1),
                UILayout.CreateCenterY(timeTextField, this, 0),
            });
            timeTextField.StringValue = "";
        }
        void CreateResultImageView()
        {
            // The panel is held only by the view hierarchy and no field keeps it, so its content
            // is reachable only through resultImageView.
            BaseView transferFileStatusView = new BaseView();
            transferFileStatusView.TranslatesAutoresizingMaskIntoConstraints = false;
            AddSubview(transferFileStatusView);
            AddConstraints(new NSLayoutConstraint[]
            {
                UILayout.RelateLeftAnchor(transferFileStatusView,timeTextField, 8, 1),
                UILayout.SuperviewTopAnchor(transferFileStatusView, this, 0, 1),
                UILayout.SuperviewBottomAnchor(transferFileStatusView, this, 0, 1),
                UILayout.SuperviewRightAnchor(transferFileStatusView, this, 0, 1),
            });
           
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
        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);
            var contenx = NSGraphicsContext.CurrentContext?.CGContext;
            if (contenx == null)
            {
                return;
            }
            // Fills the dirty area with RGB 250,159,162, the same colour TransferInfoCell gives a
            // failed item's progress bar.
            contenx.SetFillColor(UICGColor.CreateColor(250, 159, 162));
            contenx.FillRect(dirtyRect);
        }
        public void UpdateCell(TransferItem item)
        {
            // Hidden on every update, but a hidden view still takes part in Auto Layout, so the
            // name and time fields keep their positions.
            actionImageView.Hidden = true;
            var fileName = "";
            if (string.IsNullOrEmpty(item.ObjName))
            {
                // Only '/' is searched here, and ObjPath must be non-null. With no '/', index is
                // -1 and Substring(0, length) returns the whole path, so a backslash-only path
                // stays whole.
                var index = item.ObjPath.LastIndexOf('/');
                var count = item.ObjPath.Length;
                fileName = item.ObjPath.Substring(index + 1, count - index - 1);
            }
            else
            {
                fileName = item.ObjName;
            }
            pathTextField.StringValue = fileName;
            pathTextField.ToolTip = item.Message;
            timeTextField.StringValue = TransferListCommonFunction.DateTimeToString(item.TransferTime);
            
            // The action image goes into resultImageView, not into the hidden actionImageView. A
            // null image leaves the previous icon in place.
            var image = TransferListCommonFunction.GetActionImage(item.Action);
            if (image != null)
            {
                resultImageView.Image = image;
            }
        }
    }
}
