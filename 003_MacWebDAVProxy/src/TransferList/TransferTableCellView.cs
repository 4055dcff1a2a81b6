/*
 * Row view for the transfer table: both constructors create a TransferInfoCell and a
 * TransferOtherInfoCell, each pinned to all four edges so they overlap exactly. Only one is
 * visible at a time; UpdateCell picks which one from the item's action and passes it the item.
 */
using System;
using CoreGraphics;
using DataContract.Command;
using Foundation;
using AppKit;

namespace MacWebDAVProxy.TransferList
{
    [Register("TransferTableCellView")]
    public class TransferTableCellView : NSTableCellView
    {

        TransferInfoCell infoCell;

        TransferOtherInfoCell otherInfoCell;

        public TransferTableCellView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public TransferTableCellView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
            Setup();
        }

        public void Setup()
        {
            CreateInfoCell();
            CreateOtherInfoCell();
            // Starts with the other-info view visible until an item is shown.
            ShowTransferInfoView(false);
        }

        public void ShowTransferInfoView(bool bShow)
        {
            // The two views are always set to opposite visibility.
            infoCell.Hidden = !bShow;
            otherInfoCell.Hidden = bShow;
        }

        public TransferInfoCell GetTransferInfoCell()
        {
            return this.infoCell;
        }

        void CreateInfoCell()
        {
            this.infoCell = new TransferInfoCell();
            // Turned off so the four edge constraints alone size the subview to the cell.
            this.infoCell.TranslatesAutoresizingMaskIntoConstraints = false;
            AddSubview(this.infoCell);
            this.AddConstraints(
                new NSLayoutConstraint[] {
                    UILayout.SuperviewLeftAnchor(this.infoCell, this , 0 ,1 ),
                    UILayout.SuperviewTopAnchor(this.infoCell, this , 0 ,1 ),
                    UILayout.SuperviewRightAnchor(this.infoCell, this, 0 ,1 ),
                    UILayout.SuperviewBottomAnchor(this.infoCell, this, 0 ,1 ),
                });
            // Setup runs after the subview is added and constrained.
            infoCell.Setup();
        }

        void CreateOtherInfoCell()
        {
            this.otherInfoCell = new TransferOtherInfoCell();
            this.otherInfoCell.TranslatesAutoresizingMaskIntoConstraints = false;
            this.AddSubview(this.otherInfoCell);
            this.AddConstraints(
                new NSLayoutConstraint[] {
                    UILayout.SuperviewLeftAnchor(this.otherInfoCell, this , 0 ,1 ),
                    UILayout.SuperviewTopAnchor(this.otherInfoCell, this , 0 ,1 ),
                    UILayout.SuperviewRightAnchor(this.otherInfoCell, this, 0 ,1 ),
                    UILayout.SuperviewBottomAnchor(this.otherInfoCell, this, 0 ,1 ),
                });
            otherInfoCell.Setup();
        }

        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);
        }

        public void UpdateCell( TransferItem item)
        {
            // A null item, e.g. from an out-of-range row, leaves the reused view showing whatever
            // it showed before.
            if (null != item)
            {
                // Edits and local-location actions use the other-info layout; every other action,
                // such as uploads, gets the info view.
                if(item.Action == TransferAction.EDIT ||item.Action == TransferAction.LOCATION_LOCAL )
                {
                    ShowTransferInfoView(false);
                    otherInfoCell.UpdateCell(item);
                }
                else
                {
                    ShowTransferInfoView(true);
                    infoCell.UpdateCell(item);
                }
            }
        }
        private void ReleaseDesignerOutlets()
        {
        }
    }
}
