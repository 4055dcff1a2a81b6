/*
 * Window controller that, once its window has loaded, makes the app a regular foreground
 * application, brings it to the front and installs a BaseWindowDelegate. That delegate later
 * returns the app to accessory mode when the window closes.
 */
using System;
using AppKit;
using CoreGraphics;
using DataContract.Command;
using Foundation;
namespace MacWebDAVProxy.TransferList
{
    public class BaseWindowController : NSWindowController
    {
        public BaseWindowController(IntPtr handle) : base(handle)
        {

        }
        [Export("initWithCoder:")]
        public BaseWindowController(NSCoder coder) : base(coder)
        {

        }
        public BaseWindowController(string windowNibName) : base(windowNibName)
        {

        }
        public override void WindowDidLoad()
        {
            base.WindowDidLoad();
            //设置成普通应用程序，才能监听到window Close事件
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;

            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
            // A new delegate is created on each load and is not kept elsewhere here, so close
            // subscribers must reach it through Window.Delegate.
            Window.Delegate = new BaseWindowDelegate();

        }
        public void CloseWindowController()
        {
            Window.Close();
        }
    }
}
