/*
 * Draws an error panel loaded from a nib. It fills a rectangle inset by 2 points with a solid pink
 * gradient and strokes a black border along the edges of the bounds. Update shows the failed
 * item's name with the error image.
 */
using System;

using Foundation;
using AppKit;
using CoreGraphics;
using DataContract.Command;

namespace MacWebDAVProxy.TransferList
{
    public partial class TransferOtherInfoView : NSView
    {
        /// <summary>
        /// Inset applied on each side of the fill. With 200x50 bounds, the fill is drawn at (2,2)
        /// with a size of 196x46.
        /// </summary>
        private nfloat insert;
        private nfloat radius;

        public TransferOtherInfoView (IntPtr handle) : base (handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public TransferOtherInfoView (NSCoder coder) : base (coder)
        {
            Initialize();
        }

        void Initialize()
        {
            NSArray nibObjects;
            bool bOK = NSBundle.MainBundle.LoadNibNamed("TransferOtherInfoView", this, out nibObjects);

            view.Frame = new CGRect(0, 0, Frame.Size.Width, Frame.Size.Height);
            AddSubview(view);

            insert = 2;
            radius = 0;
        }

        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);

            CGRect frame = new CGRect(insert, insert, Bounds.Width - 2 * insert, Bounds.Height - 2 * insert);
            DrawBackgroundWithBounds(frame);

            // Without a current graphics context the border is skipped, but the background has
            // already been drawn.
            CGContext context = NSGraphicsContext.CurrentContext?.CGContext;
            if(context == null)
            {
                return;
            }

            nfloat maxX = Bounds.GetMaxX();
            nfloat maxY = Bounds.GetMaxY();
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(0, 0), new CGPoint(maxX, 0));
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(maxX, 0), new CGPoint(maxX, maxY));
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(0, maxY), new CGPoint(maxX, maxY));
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(0, 0), new CGPoint(0, maxY));
        }

        /// <summary>
        /// Strokes a single segment. Closing a two-point subpath only adds the segment back to its
        /// start.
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
            // Start and end colours are the same, so the gradient draws a flat fill.
            NSGradient myGradient = new NSGradient(NSColor.FromCGColor(UICGColor.CreateColor(250, 159, 162, 1.0f)), NSColor.FromCGColor(UICGColor.CreateColor(250, 159, 162, 1.0f)));
            myGradient.DrawInBezierPath(path, 90);
        }

        public void Update(TransferItem item)
        {
            string displayName;
            if (string.IsNullOrEmpty(item.ObjName))
            {
                // Only '/' is searched. A path with no slash gives startIndex -1 and is shown
                // whole.
                int startIndex = item.ObjPath.LastIndexOf('/');
                int len = item.ObjPath.Length;
                displayName = item.ObjPath.Substring(startIndex + 1, len - startIndex - 1);
            }
            else
            {
                displayName = item.ObjName;
            }
            msgTextField.StringValue = displayName;

            imageView.Image = NSImage.ImageNamed("error");
        }
    }
}
