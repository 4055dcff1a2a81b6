/*
 * Builds a table cell that holds two overlapping views, one for transfer details and one for other
 * entries, each pinned to all four edges of the cell. Both constructors create the two views at
 * once. Only one view is visible at a time: UpdateCell picks it by the item's action and passes
 * the item on.
 */
using System;
using AppKit;
using Foundation;
using DataContract.Command;
using MacWebDAVProxy.TransferList;


namespace MacWebDAVProxy.TransferList
{
    [Register ("TransferTableCellView")]
    public class TransferTableCellView : NSTableCellView
    {
        private TransferInfoCell infoCell;
        private TransferOtherInfoCell otherInfoCell;

        // Called when created from unmanaged code
        public TransferTableCellView (IntPtr handle) : base (handle)
        {
            Initialize ();
        }

        // Called when created directly from a XIB file
        [Export ("initWithCoder:")]
        public TransferTableCellView (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        private void Initialize()
        {
            Setup ();
        }

        public void Setup()
        {
            CreateInfoCell ();
            CreateOtherInfoCell ();

            // New cells start with the other-entry view visible until UpdateCell chooses.
            ShowTransferInfoView (false);
        }

        /// <summary>
        /// Shows exactly one of the two views: true reveals the details view and hides the other.
        /// </summary>
        public void ShowTransferInfoView(bool bShow)
        {
            infoCell.Hidden = !bShow;
            otherInfoCell.Hidden = bShow;
        }

        public TransferInfoCell GetTransferInfoCell()
        {
            return infoCell;
        }

        private void CreateInfoCell()
        {
            infoCell = new TransferInfoCell ();
            // Autoresizing masks are turned off so only the four edge constraints place the view.
            infoCell.TranslatesAutoresizingMaskIntoConstraints = false;

            // The subview is added before the constraints that name it, as in CreateOtherInfoCell.
            // Both pin the view to all four edges.
            this.AddSubview (infoCell);

            this.AddConstraints (new NSLayoutConstraint[] {
                UILayout.SuperviewLeftAnchor(infoCell, this, 0.0),
                UILayout.SuperviewTopAnchor(infoCell, this, 0.0),
                UILayout.SuperviewRightAnchor(infoCell, this, 0.0),
                UILayout.SuperviewBottomAnchor(infoCell, this, 0.0),
            });
            infoCell.Setup ();
        }

        private void CreateOtherInfoCell()
        {
            otherInfoCell = new TransferOtherInfoCell ();
            otherInfoCell.TranslatesAutoresizingMaskIntoConstraints = false;
                
            this.AddSubview (otherInfoCell);

            this.AddConstraints (new NSLayoutConstraint[] {
                UILayout.SuperviewLeftAnchor(otherInfoCell, this, 0.0),
                UILayout.SuperviewTopAnchor(otherInfoCell, this, 0.0),
                UILayout.SuperviewRightAnchor(otherInfoCell, this, 0.0),
                UILayout.SuperviewBottomAnchor(otherInfoCell, this, 0.0),
            });
            otherInfoCell.Setup ();
        }

        public override void DrawRect (CoreGraphics.CGRect dirtyRect)
        {
            base.DrawRect (dirtyRect);
        }

        /// <summary>
        /// Folder creation and delete entries go to the other-entry view, and every other action
        /// goes to the details view. A null item changes nothing, so a reused cell keeps what it
        /// showed before.
        /// </summary>
        public void UpdateCell(TransferItem item)
        {
            if (item != null)
            {
                if (item.Action == TransferAction.NEW_CLOUD_FOLDER ||
                    item.Action == TransferAction.Delete)
                {
                    ShowTransferInfoView(false);
                    otherInfoCell.UpdateCell (item);
                }
                else
                {
                    ShowTransferInfoView(true);
                    infoCell.UpdateCell (item);
                }
            }
        }

        void ReleaseDesignerOutlets ()
        {
        }
    }
}
