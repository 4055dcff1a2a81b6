/*
 * Native-registered NSWindow subclass. When created from a nib through initWithCoder it sets its
 * own title; otherwise it only defers to the base class.
 */
using System;
using Foundation;
using AppKit;
using WebDAVProxyCore;
using WebDAVProxyCore.Util;
using WebDAVProxyCore.Command;
using TALRORO.Common;

namespace MacWebDAVProxy
{
	[Register("MainWindow")]
	public class MainWindow : NSWindow
	{
		public MainWindow(IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public MainWindow(NSCoder coder) : base(coder)
		{
            Title = "WellaNo Cloud Drive Mapping Tool ";
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}
	}
}
