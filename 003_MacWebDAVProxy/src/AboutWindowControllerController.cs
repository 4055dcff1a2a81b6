/*
 * Window controller whose parameterless constructor loads the nib named AboutWindowController. Its
 * Window property returns the loaded window cast to AboutWindowController, so a window of any
 * other class fails the cast.
 */
using System;

using AppKit;
using Foundation;

namespace MacWebDAVProxy
{
	[Register("AboutWindowControllerController")]
	public class AboutWindowControllerController : NSWindowController
	{
		public AboutWindowControllerController(IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public AboutWindowControllerController(NSCoder coder) : base(coder)
		{
		}

		public AboutWindowControllerController() : base("AboutWindowController")
		{
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

		}

		public new AboutWindowController Window
		{
			get { return (AboutWindowController)base.Window; }
		}
	}
}
