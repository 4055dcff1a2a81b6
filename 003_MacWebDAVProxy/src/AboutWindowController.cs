/*
 * Native-registered NSWindow subclass used for nib loading. Its constructors and overrides only
 * pass through to the base class, so it adds no behavior of its own.
 */
using System;

using AppKit;
using Foundation;

namespace MacWebDAVProxy
{
	[Register("AboutWindowController")]
	public class AboutWindowController : NSWindow
	{
		public AboutWindowController(IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public AboutWindowController(NSCoder coder) : base(coder)
		{
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

		}

        public override void PerformClose(NSObject sender)
        {
            base.PerformClose(sender);
        }
    }
}
