/*
 * Custom AppKit pieces for the transfer list: a progress bar that paints its own rounded track and
 * fill, a formatter that admits only digits, and a text field delegate that logs each edit. The
 * bar draws the track in DrawBezel, then a fill sized from its value, both shaped by the public
 * radius and inset fields.
 */
using System;
using System.Linq;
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

		public BaseProgressBar(System.IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public BaseProgressBar(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		public BaseProgressBar()
		{
			Initialize();
		}

		private void Initialize()
		{
			radius = 0;
			inset = 0;
			CGRect frame = Frame;
			// Every instance is forced to y 0 and a height of 33, whatever frame it was created
			// with.
			Frame = new CGRect(frame.X, 0, frame.Width, 33);
			backgroundColor = UICGColor.CreateColor(234, 236, 240, 1);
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
			var wid = MaxValue - MinValue;
			// Example: a range of 0 to 100, a value of 25, a width of 200 and an inset of 2 give a
			// fill 46 wide starting at x 2; a value of zero or less draws no fill.
			var percent = DoubleValue > 0 ? DoubleValue / wid : 0;
			if (percent > 0)
			{
				CGRect rect = new CGRect(inset, inset, (float)(Bounds.Width * percent) - (nfloat)(2 * inset), Bounds.Height - (nfloat)(2 * inset));
				DrawProgressWithBounds(rect);
			}
		}

		public virtual void DrawBezel()
		{
			CGContext context = NSGraphicsContext.CurrentContext.CGContext;
			context.SaveState();
			context.RestoreState();
			NSBezierPath bezelPath = NSBezierPath.FromRoundedRect(new CGRect(0, 0, Bounds.Width, Bounds.Height - 1), radius, radius);
			// A non-empty AppleInterfaceStyle default is taken as dark mode, and the track is
			// filled black instead of backgroundColor.
			string IsDarkMode = NSUserDefaults.StandardUserDefaults.StringForKey("AppleInterfaceStyle");
			if(string.IsNullOrEmpty(IsDarkMode))
			{
				context.SetFillColor(backgroundColor);
			}
			else
			{
				context.SetFillColor(UICGColor.BlackColor());
			}
			bezelPath.Fill();
		}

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
			// Negative sizes occur when the filled part is narrower than twice the inset.
			if (frame.Width < 0 || frame.Height < 0)
			{
				return;
			}
			NSBezierPath progressPath = NSBezierPath.FromRoundedRect(frame, radius, radius);
			// Both gradient stops use the same color, so the fill is solid.
			NSGradient nSGradient = new NSGradient(NSColor.FromCGColor(progressBarColor), NSColor.FromCGColor(progressBarColor));
			nSGradient.DrawInBezierPath(progressPath, 90);
		}
	}

	public class TextFieldOnlyIntegerValueFormatter : NSNumberFormatter
	{
		public override bool IsPartialStringValid(string partialString, out string newString, out NSString error)
		{
			newString = partialString;
			error = new NSString("");
			if (partialString.Length == 0)
			{
				return true;
			}
			if (partialString.All(char.IsDigit))
			{
				return true;
			}
			// Rejects the edit and offers the digits alone, e.g. "12a3" becomes "123".
			newString = new string(partialString.Where(char.IsDigit).ToArray());
			return false;
		}
	}

	public class BaseTextFieldDelegate : NSTextFieldDelegate
	{
		[Export("controlTextDidChange:")]
		public void controlTextDidChange(NSNotification notification)
		{
			if (notification.Object is NSTextField textfield)
			{
				System.Console.WriteLine("Text Changed : " + textfield.StringValue);
			}
		}
	}
}
