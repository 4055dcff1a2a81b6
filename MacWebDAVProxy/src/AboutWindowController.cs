/*
 * Two nib-backed AppKit classes for the about window: a window subclass, and a controller that
 * loads the nib named AboutWindowController and casts its window to that subclass. Every override
 * here only calls its base method.
 */
using Foundation;
using System;
using AppKit;

namespace MacWebDAVProxy
{
    [Register("AboutWindowController")]
    public class AboutWindowController : NSWindow
    {
        public AboutWindowController (IntPtr handle) : base (handle)
        {
        }
        [Export ("initWithCoder:")]
        public AboutWindowController (NSCoder coder) : base(coder)
        {
        }
        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();
        }

        public override void PerformClose (NSObject sender)
        {
            base.PerformClose (sender);
        }
    }


    [Register("AboutWindowControllerController")]
    public class AboutWindowControllerController : NSWindowController
    {
        public AboutWindowControllerController (IntPtr handle) : base (handle)
        {
        }

        [Export ("initWithCoder:")]
        public AboutWindowControllerController (NSCoder coder) : base (coder) {}

        /// <summary>
        /// Loads the nib named AboutWindowController. The nib's window must be of the
        /// AboutWindowController class, or the cast in the Window accessor fails.
        /// </summary>
        public AboutWindowControllerController () : base ("AboutWindowController") {}

        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();
        }
        //strongly typed window accessor
        public new AboutWindowController Window {
            get { return (AboutWindowController)base.Window; }
        }
    }
}
