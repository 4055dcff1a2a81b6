/*
 * Window class registered under the Objective-C name TransferListWindow so the nib can create it;
 * both constructors and AwakeFromNib only pass through to NSWindow.
 */
using System;
using AppKit;
using CoreGraphics;
using CoreSpotlight;
using DataContract.Command;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
	[Register ("TransferListWindow")]
	public class TransferListWindow : NSWindow
	{
		public TransferListWindow (IntPtr handle) : base (handle)
		{
        }

 		[Export ("initWithCoder:")]
        public TransferListWindow (NSCoder coder) : base (coder)
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }
    }
}
