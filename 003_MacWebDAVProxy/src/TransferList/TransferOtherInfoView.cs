/*
 * Shows an error or filtered-out transfer in a view loaded from the TransferOtherInfoView nib,
 * with the item's name and the "error" image. DrawRect fills an inset rectangle with a solid pink
 * colour, then strokes a black line along each of the four edges of the bounds.
 */
using System;
using System.Linq;
using Foundation;
using AppKit;
using CoreGraphics;
using DataContract.Command;

namespace MacWebDAVProxy.TransferList
{
    [Register("TransferOtherInfoView")]
    public class TransferOtherInfoView : NSView
    {
        /// <summary>
        /// insert is the inset in points between the bounds and the filled background. radius is
        /// its corner radius, and 0 gives square corners.
        /// </summary>
        private nfloat insert;
        private nfloat radius;

        #region Outlets

        [Outlet]
        private NSImageView imageView { get; set; }

        [Outlet]
        private NSTextField msgTextField { get; set; }

        [Outlet]
        private NSView view { get; set; }

        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public TransferOtherInfoView(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        
        // Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public TransferOtherInfoView(NSCoder coder) : base(coder)
        {
            Initialize();
        }
		
		// Shared initialization code
		void Initialize()
		{
            NSArray topLevelObjects;
            // Loads the nib with this view as owner, which fills the outlets used next.
            bool bResult = NSBundle.MainBundle.LoadNibNamed("TransferOtherInfoView", this, out topLevelObjects);

            view.Frame = new CGRect(0, 0, this.Frame.Size.Width, this.Frame.Size.Height);
            this.AddSubview(view);

            insert = 2;
            radius = 0;
        }
		
		#endregion

        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);

            // Example: bounds of 300x60 with insert 2 give a fill rectangle of (2, 2, 296, 56).
            CGRect rect = new CGRect(insert, insert, this.Bounds.Width - 2 * insert, this.Bounds.Height - 2 * insert);
            DrawBackgroundWithBounds(rect);

            CGContext context = NSGraphicsContext.CurrentContext?.CGContext;
            // Without a current graphics context only the background is drawn and the border is
            // skipped.
            if (context == null) return;

            // The border runs along the outer edges of Bounds, outside the inset fill.
            nfloat width = this.Bounds.GetMaxX();
            nfloat height = this.Bounds.GetMaxY();

            DrawLine(context, UICGColor.BlackColor(), new CGPoint(0, 0), new CGPoint(width, 0));
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(width, 0), new CGPoint(width, height));
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(0, height), new CGPoint(width, height));
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(0, 0), new CGPoint(0, height));
        }

        /// <summary>
        /// Strokes a single segment in the given colour. Closing the two-point subpath only adds
        /// the segment back to its start, so the result is still one line.
        /// </summary>
        void DrawLine(CGContext context, CGColor color, CGPoint movePoint, CGPoint linePoint)
        {
            CGPath path = new CGPath();
            path.MoveToPoint(movePoint);

            path.AddLineToPoint(linePoint);

            context.SetFillColor(color);
            context.SetStrokeColor(color);

            path.CloseSubpath();

            context.AddPath(path);
            context.DrawPath(CGPathDrawingMode.Stroke);
        }

        void DrawBackgroundWithBounds(CGRect frame)
        {
            NSBezierPath path = NSBezierPath.FromRoundedRect(frame, radius, radius);
            // Both gradient stops use the same colour, so this draws a solid fill.
            NSGradient gradient = new NSGradient(NSColor.FromCGColor(UICGColor.CreateColor(250, 159, 162, 1)), NSColor.FromCGColor(UICGColor.CreateColor(250, 159, 162, 1)));
            gradient.DrawInBezierPath(path, 90);
        }



        /// <summary>
        /// The name comes from ObjName, or else from the text after the last '/' in ObjPath. With
        /// no '/', loc is -1 and the whole path is used.
        /// </summary>
        public void Update(TransferItem item)
        {
            string displayName = "";
            if (String.IsNullOrEmpty(item.ObjName))
            {
                int loc = item.ObjPath.LastIndexOf('/');
                int len = item.ObjPath.Length;
                displayName = item.ObjPath.Substring(loc + 1, len - loc - 1);
            }
            else
            {
                displayName = item.ObjName;
            }

            msgTextField.StringValue = displayName;
            imageView.Image = NSImage.ImageNamed("error");
        }

        #region Release Designer Outlets

        private void ReleaseDesignerOutlets()
        {
            if (view != null)
            {
                view.Dispose();
                view = null;
            }

            if (msgTextField != null)
            {
                msgTextField.Dispose();
                msgTextField = null;
            }

            if (imageView != null)
            {
                imageView.Dispose();
                imageView = null;
            }
        }

        #endregion
    }
}
