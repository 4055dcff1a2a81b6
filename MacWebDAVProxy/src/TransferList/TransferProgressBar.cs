/*
 * Draws a flat horizontal progress bar instead of the system style. Each DrawRect first paints the
 * bezel: a light or black background framed by black lines. It then fills a rounded rectangle from
 * the left, whose width follows DoubleValue as a share of the value range. Colours, corner radius
 * and inset are public fields and take effect on the next draw.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
    [Register("TransferProgressBar")]
    public class TransferProgressBar : NSProgressIndicator
    {
        /// <summary>
        /// Corner radius shared by the border, background and fill; 0 gives square corners.
        /// </summary>
        public nfloat radius;
        /// <summary>
        /// Gap in points between the bar's edges and the filled part, on every side.
        /// </summary>
        public nfloat inset;
        public CGColor backgroundColor;
        public CGColor progressBarColor;

        // Called when created from unmanaged code
        public TransferProgressBar (IntPtr handle) : base (handle)
        {
            Initialize ();
        }

        public TransferProgressBar (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        private void Initialize ()
        {
            radius = 0;
            inset = 2;

            // Forces the height to 33 points and moves Y to 0, keeping X and width.
            CGRect rect = this.Frame;
            this.Frame = new CGRect (rect.X, 0, rect.Width, 33);

            backgroundColor = UICGColor.CreateColor (234, 236, 240, 1.0f);
            progressBarColor = UICGColor.CreateColor (169, 210, 167, 1.0f);
        }

        public TransferProgressBar ()
        {
            Initialize ();
        }

        public override void DrawRect (CGRect dirtyRect)
        {
            base.DrawRect (dirtyRect);

            DrawBezel ();
            // Progress is DoubleValue divided by the range. With Min 0, Max 100 and value 25 it is
            // 0.25, so on a 200-point bar the fill starts at (2, 2) and is 200 × 0.25 − 4 = 46
            // points wide and 4 points shorter than the bar. A value of zero or below draws only
            // the bezel.
            double range = MaxValue - MinValue;
            double progress = (DoubleValue > 0) ? DoubleValue / range : 0.0;

            if (progress > 0) {
                CGRect outFrame = new CGRect (inset, inset,
                    Bounds.Width * progress - 2 * inset,
                    Bounds.Height - 2 * inset);

                DrawProgressWithBounds (outFrame);
            }
        }

        public void SetProgressBarColor (CGColor color)
        {
            progressBarColor = color;
        }

        public void SetBackgroundColor (CGColor color)
        {
            backgroundColor = color;
        }

        public void DrawBezel ()
        {
            var context = NSGraphicsContext.CurrentContext.CGContext;

            // State is saved so that clipping to the upper half limits only the border stroke.
            // RestoreState removes the clip before the background is filled.
            context.SaveState ();

            var borderRect = NSBezierPath.FromRoundedRect (
                                 new CGRect (0.5f, 0, Bounds.Width - 1, Bounds.Height - 1),
                                 radius, radius);

            NSBezierPath.ClipRect (new CGRect (0, Bounds.Height / 2, Bounds.Width, Bounds.Height / 2));

            context.SetFillColor (UICGColor.CreateColor (0, 0, 255, 0.2f));

            borderRect.Stroke ();
            context.RestoreState ();

            // Draw the bg
            var rect = NSBezierPath.FromRoundedRect (
                          new CGRect (0, 0, Bounds.Width, Bounds.Height - 1),
                          radius, radius);

            // The system sets this key when dark appearance is on. With no value the configured
            // background colour is used; with any value the background is black.
            string osxMode = NSUserDefaults.StandardUserDefaults.StringForKey ("AppleInterfaceStyle");

            if (string.IsNullOrEmpty (osxMode)) {
                context.SetFillColor (backgroundColor);
            } else {
                context.SetFillColor (UICGColor.BlackColor ());
            }

            rect.Fill ();

            nfloat maxX = Bounds.GetMaxX ();
            nfloat maxY = Bounds.GetMaxY ();

            // Frames the bounds with four black lines, one along each edge.
            DrawLine (context, UICGColor.BlackColor (), new CGPoint (0.0f, 0.0f), new CGPoint (maxX, 0));
            DrawLine (context, UICGColor.BlackColor (), new CGPoint (maxX, 0), new CGPoint (maxX, maxY));
            DrawLine (context, UICGColor.BlackColor (), new CGPoint (0, maxY), new CGPoint (maxX, maxY));
            DrawLine (context, UICGColor.BlackColor (), new CGPoint (0.0f, 0.0f), new CGPoint (0, maxY));
        }

        public void DrawLine (CGContext context, CGColor color, CGPoint movePoint, CGPoint linePoint)
        {
            // Strokes a single segment; the colour is set for both fill and stroke before drawing.
            CGPath pathRect = new CGPath ();

            pathRect.MoveToPoint (movePoint);
            pathRect.AddLineToPoint (linePoint);

            context.SetFillColor (color);
            context.SetStrokeColor (color);
            pathRect.CloseSubpath ();
            context.AddPath (pathRect);
            context.DrawPath (CGPathDrawingMode.Stroke);
        }

        public void DrawProgressWithBounds (CGRect frame)
        {
            // A fill narrower than twice the inset gives a negative width, and then nothing is
            // drawn: 1 % of 200 points is 2 − 4 = −2.
            if (frame.Width < 0.0f || frame.Height < 0.0f)
                return;

            NSBezierPath rect = NSBezierPath.FromRoundedRect (frame, radius, radius);
            // Both gradient stops use the same colour, so the result is a solid fill within the
            // rounded path.
            NSGradient grad = new NSGradient (NSColor.FromCGColor (progressBarColor),
                                  NSColor.FromCGColor (progressBarColor));

            grad.DrawInBezierPath (rect, 90);
        }
    }
}
