/*
 * Window controller whose parameterless constructor loads the nib named MainWindow. Its other
 * constructors and AwakeFromNib only pass through to the base class.
 */
using System;

using AppKit;
using Foundation;

namespace MacWebDAVProxy
{
	[Register("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		public MainWindowController(IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public MainWindowController(NSCoder coder) : base(coder)
		{
		}

		public MainWindowController() : base("MainWindow")
		{
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}

		public new MainWindow Window
		{
			get { return null; }
		}
	}
}
