/*
 * Draws a progress indicator by hand: DrawRect paints a bezel and then, for a positive value, a
 * flat bar filling the share of the width given by DoubleValue over the range. Each constructor
 * sets the frame to y 0 and height 33 and sets radius 0, inset 2 and the two colors, which the
 * setters may replace before the next draw.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
	[Register ("TransferProgressBar")]
	public class TransferProgressBar : NSProgressIndicator
	{
        /// <summary>
        /// Corner radius for the bezel and the bar; 0 gives square corners.
        /// </summary>
        public nfloat radius;
        /// <summary>
        /// Gap in points between the bar and each edge of the bounds.
        /// </summary>
        public nfloat inset;
        public CGColor backgroundColor;
        public CGColor progressBarColor;

		public TransferProgressBar(IntPtr handle) : base (handle)
		{
            Initialize();
		}

		public TransferProgressBar(NSCoder coder) : base (coder)
		{
            Initialize();
		}

		public TransferProgressBar() 
		{
            Initialize();
		}

        void Initialize()
        {
            radius = 0.0f;
            inset = 2.0f;
            CGRect rect = this.Frame;
            rect.Y = 0;
            rect.Height = 33;
            this.Frame = rect;
            backgroundColor = UICGColor.CreateColor(234, 236, 240,1);
            progressBarColor = UICGColor.CreateColor(169, 210, 167, 1);
        }

        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);

            DrawBezel();

            {
                double length = this.MaxValue - this.MinValue;
                // The fraction is DoubleValue divided by the range: with MinValue 0, MaxValue 100,
                // DoubleValue 25 and a width of 200, the bar is 200 * 0.25 - 4 = 46 wide and the
                // bounds height minus 4 tall.
                double value = this.DoubleValue > 0 ? this.DoubleValue / length : 0;
                if (value > 0)
                {
                    CGRect progressRect =
                        new CGRect(inset, inset, this.Bounds.Width * value - 2.0f * inset, this.Bounds.Height - 2.0f * inset);
                    DrawProgressWithBounds(progressRect);
                }
            }
        }

        public void SetProgressBarColor( CGColor color)
        {
            this.progressBarColor = color;   
        }

        public void SetBackgroundColor( CGColor color)
        {
            this.backgroundColor = color;
        }

        public void DrawBezel()
        {
            CGContext context = NSGraphicsContext.CurrentContext.CGContext;
            context.SaveState();
            NSBezierPath outerPath =
                NSBezierPath.FromRoundedRect(
                    new CGRect(0.5, 0, this.Bounds.Width - 1, this.Bounds.Height - 1), radius, radius);

            // The outline stroke is clipped to the band from mid-height to the top edge, and
            // RestoreState removes the clip before the fill below.
            NSBezierPath.ClipRect(new CGRect(0, this.Bounds.Height/2.0, this.Bounds.Width, this.Bounds.Height/2.0));
            context.SetFillColor(UICGColor.CreateColor(0, 0, 255, 0.2f));
            outerPath.Stroke();
            context.RestoreState();

            NSBezierPath path =
                NSBezierPath.FromRoundedRect(
                    new CGRect(0, 0, this.Bounds.Width, this.Bounds.Height - 1), radius, radius);
            // AppleInterfaceStyle is unset in the light appearance, so the configured background
            // is used; any value, as in the dark appearance, fills black.
            string interfaceStyle = NSUserDefaults.StandardUserDefaults.StringForKey("AppleInterfaceStyle");
            if (String.IsNullOrEmpty(interfaceStyle))
            {
                context.SetFillColor(backgroundColor);
            }
            else
            {
                context.SetFillColor(UICGColor.BlackColor());
            }

            path.Fill();

            var maxX = this.Bounds.GetMaxX();
            var maxY = this.Bounds.GetMaxY();

            // Four black strokes outline the full bounds.
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(0,0), new CGPoint(maxX,0));
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(maxX,0), new CGPoint(maxX,maxY));
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(0,maxY), new CGPoint(maxX,maxY));
            DrawLine(context, UICGColor.BlackColor(), new CGPoint(0,0), new CGPoint(0,maxY));
            
        }

        public void DrawLine( CGContext context, CGColor color, CGPoint movePoint, CGPoint linePoint)
        {
            CGPath path = new CGPath();
            path.MoveToPoint(movePoint);
            path.AddLineToPoint(linePoint);
            context.SetFillColor(color);
            context.SetStrokeColor(color);
            // With only two points, closing the subpath adds a segment back along the same line.
            path.CloseSubpath();
            context.AddPath(path);
            context.DrawPath(CGPathDrawingMode.Stroke);
        }

        public void DrawProgressWithBounds(CGRect frame)
        {

            // Very small values give a negative width, e.g. 200 * 0.01 - 4 = -2, and then nothing
            // is drawn.
            if (frame.Width < 0 || frame.Height < 0)
            {
                return;
            }
            NSBezierPath progressRect =
               NSBezierPath.FromRoundedRect(frame,
                   this.radius, this.radius);

            // Both gradient stops use the same color, so the bar is a flat fill.
            NSGradient gradient =
                new NSGradient(NSColor.FromCGColor(progressBarColor),
                               NSColor.FromCGColor(progressBarColor));
            gradient.DrawInBezierPath(progressRect, 90f);
        }
    }
}
