/*
 * Window controller registered as MainWindowController. Its parameterless constructor loads the
 * nib named MainWindow; the other two constructors serve the Objective-C runtime and nib
 * unarchiving.
 */
using System;

using Foundation;
using AppKit;

namespace MacWebDAVProxy
{
	[Register ("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		public MainWindowController (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder) {}

		public MainWindowController () : base ("MainWindow") {}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}
		//strongly typed window accessor
		public new MainWindow Window {
            get { return null; }
		}
	}
}
