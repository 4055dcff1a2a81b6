/*
 * Declares the NSWindow subclass that the transfer list nib creates by its registered name; its
 * constructors only pass the native handle or coder to the base class.
 */
using System;
using AppKit;
using Foundation;
using DataContract.Command;
using TALRORO.Common;

namespace MacWebDAVProxy.TransferList
{
    [Register ("TransferListWindow")]
    public class TransferListWindow : NSWindow
    {
        // Called when created from unmanaged code
        public TransferListWindow (IntPtr handle) : base (handle)
        {
        }

        [Export ("initWithCoder:")]
        public TransferListWindow (NSCoder coder) : base (coder)
        {
        }

        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();
        }
    }
}
