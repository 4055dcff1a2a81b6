/*
 * Draws a flat horizontal progress bar in place of the standard indicator. DrawRect first paints
 * the rounded track through DrawBezel. Then, when there is progress, it sizes an inset rectangle
 * from DoubleValue and fills it through DrawProgressWithBounds, and subclasses can override either
 * step. radius and inset are public and start at zero; the two colors are set once in Initialize.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;


namespace MacWebDAVProxy.TransferList
{
	public class BaseProgressBar : NSProgressIndicator
	{
		public nfloat radius;
		public nfloat inset;

		public CGColor backgroundColor;
		public CGColor progressBarColor;

		public BaseProgressBar(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		public BaseProgressBar(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		public BaseProgressBar()
		{
			Initialize();
		}

		void Initialize()
		{
			radius = 0f;
			inset = 0;

			CGRect frame = Frame;
			// Every constructor pins the bar to y 0 with a height of 33, keeping the current x and
			// width.
			Frame = new CGRect(frame.X, 0, frame.Width, 33);
			backgroundColor = UICGColor.CreateColor(0xea, 0xec, 0xf0, 1);
			progressBarColor = UICGColor.CreateColor(169, 210, 167, 1);
		}

		public void SetProgressBarColor(CGColor color)
		{
			progressBarColor = color;
		}

		public override void DrawRect(CGRect dirtyRect)
		{
			base.DrawRect(dirtyRect);
			DrawBezel();
			double range = MaxValue - MinValue;
			// fraction is DoubleValue divided by the range, without subtracting MinValue; with
			// range 0–100, value 40 and a 200-point width, the bar is 80 points wide minus twice
			// the inset, and a value of 0 or less draws no bar.
			double fraction = DoubleValue > 0.0 ? (DoubleValue / range) : 0.0;
			if (fraction > 0.0)
			{
				//draw the inset rect
				CGRect r = new CGRect(inset, inset, Bounds.Width * (nfloat)fraction - 2 * inset, Bounds.Height - 2 * inset);
				DrawProgressWithBounds(r);
			}
		}

		public virtual void DrawBezel()
		{
			CGContext ctx = NSGraphicsContext.CurrentContext.CGContext;
			ctx.SaveState();
			ctx.RestoreState();

			NSBezierPath bp = NSBezierPath.FromRoundedRect(new CGRect(0, 0, Bounds.Width, Bounds.Height - 1), radius, radius);

			// AppleInterfaceStyle holds a value only under the dark appearance, so the track is
			// black there and uses backgroundColor otherwise.
			string mode = NSUserDefaults.StandardUserDefaults.StringForKey("AppleInterfaceStyle");
			if (string.IsNullOrEmpty(mode))
			{
				ctx.SetFillColor(backgroundColor);
			}
			else
			{
				ctx.SetFillColor(UICGColor.BlackColor());
			}
			bp.Fill();
		}

		/// <summary>
		/// Strokes one straight segment in color; the fill color set here has no effect on a
		/// stroke.
		/// </summary>
		public virtual void DrawLine(CGContext context, CGColor color, CGPoint movePoint, CGPoint linePoint)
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

		public virtual void DrawProgressWithBounds(CGRect frame)
		{
			// A small fraction with a nonzero inset can give a negative width, e.g. 1% of 200
			// points with inset 3 is 2 − 6 = −4, and such a bar is skipped.
			if ((frame.Width < 0) || (frame.Height < 0))
			{
				return;
			}
			NSBezierPath bp = NSBezierPath.FromRoundedRect(frame, radius, radius);

			// Gradient background
			NSGradient gradiantFill = new NSGradient(NSColor.FromCGColor(progressBarColor), NSColor.FromCGColor(progressBarColor));
			// Both gradient stops are the same color, so the bar is a solid fill.
			gradiantFill.DrawInBezierPath(bp, (nfloat)90);
		}

	}
}
