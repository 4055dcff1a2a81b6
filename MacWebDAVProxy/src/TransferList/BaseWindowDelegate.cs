/*
 * Window delegate that, when its window is about to close, raises monitorCloseEvent for any
 * subscribers, switches the app back to an accessory process and aborts the current modal session.
 */
using AppKit;

namespace MacWebDAVProxy.TransferList
{
    public class BaseWindowDelegate : NSWindowDelegate
    {

        public delegate void MonitorSystemCloseEvent();
        public event MonitorSystemCloseEvent monitorCloseEvent;
        public BaseWindowDelegate()
        {

        }
        public override void WillClose(Foundation.NSNotification notification)
        {
            monitorCloseEvent?.Invoke();
            //设置成后台进程
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
            NSApplication.SharedApplication.AbortModal();
        }
    }

}
