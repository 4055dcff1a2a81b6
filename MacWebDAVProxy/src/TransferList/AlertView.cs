/*
 * Plain view that fills the area AppKit asks it to redraw with a settable color, starting from the
 * window background color, and draws nothing when no graphics context is current.
 */
using AppKit;
using CoreGraphics;

namespace MacWebDAVProxy.TransferList
{
	public class AlertView : NSView
	{
		NSColor backgroundColor;
		public AlertView()
		{
			backgroundColor = NSColor.WindowBackground;
		}

		public void SetBackgroundColor(NSColor color)
		{
			backgroundColor = color;
		}

		public override void DrawRect(CGRect dirtyRect)
		{
			base.DrawRect(dirtyRect);
			var context = NSGraphicsContext.CurrentContext?.CGContext;
			if (context == null)
			{
				return;
			}

			backgroundColor.SetFill();
			context.FillRect(dirtyRect);
		}
	}
}
