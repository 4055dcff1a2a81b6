/*
 * A plain NSView subclass that the transfer cells use as a container panel; its drawing defers
 * entirely to NSView.
 */
using CoreGraphics;
using AppKit;
namespace MacWebDAVProxy.TransferList
{
	public class BaseView:NSView
	{
		
		public BaseView()
		{
		}
		public void SetBackgroundColor(CGColor color)
		{
		}
        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);
            
        }


    }
}
