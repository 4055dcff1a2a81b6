/*
 * Nib-backed window class registered with the Objective-C runtime as MainWindow. When it is
 * unarchived from a nib, it sets its title bar text.
 */
using System;

using Foundation;
using AppKit;

namespace MacWebDAVProxy
{
    [Register ("MainWindow")]
    public class MainWindow : NSWindow
    {
        public MainWindow (IntPtr handle) : base (handle)
        {
        }

        [Export ("initWithCoder:")]
        public MainWindow (NSCoder coder) : base (coder) {
            this.Title = "WellaNo Cloud Drive Mapping Tool ";

        }

        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();
        }
    }
}
