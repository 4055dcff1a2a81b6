/*
 * A plain view that paints its dirty area in one solid color: the window background color, unless
 * SetBackgroundColor replaces it.
 */
using Foundation;
using AppKit;
using CoreGraphics;

namespace MacWebDAVProxy.TransferList
{
	public class AlertView : NSView
	{
        private NSColor backgroundColor;
		public AlertView()
		{
			backgroundColor = NSColor.WindowBackground;
		}

        public void SetBackgroundColor(NSColor color)
        {
            // Takes effect on the next draw; this setter does not request a redraw.
            backgroundColor = color;
        }

		public override void DrawRect(CGRect dirtyRect)
		{
			base.DrawRect(dirtyRect);

			CGContext context = NSGraphicsContext.CurrentContext?.CGContext;
			if (context == null)
			{
				return;
			}
            backgroundColor.SetFill();
			context.FillRect(dirtyRect);

		}
	}
}
