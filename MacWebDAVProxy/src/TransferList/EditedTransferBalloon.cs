using System;
using Foundation;
using AppKit;

namespace MacWebDAVProxy.TransferList
{
    /// <summary>
    /// Root view of the "EditedTransferBalloon" nib; the controller's typed View.
    /// </summary>
    [Register("EditedTransferBalloon")]
    public class EditedTransferBalloon : NSView
    {
        public EditedTransferBalloon(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public EditedTransferBalloon(NSCoder coder) : base(coder)
        {
        }
    }
}
