/*
 * Text field delegate whose only behavior is writing the field's current text to the console; the
 * Export attribute lets AppKit call it after every edit.
 */
using System;
using AppKit;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
	public class BaseTextFieldDelegate : NSTextFieldDelegate
	{
		public BaseTextFieldDelegate
			()
		{

		}
                
        //DidChange事件
        [Export("controlTextDidChange:")]
        public void controlTextDidChange(NSNotification notification)
        {  
            NSTextField textField = notification.Object as NSTextField;
            Console.WriteLine("Text Changed : " + textField.StringValue);
        }
    }
}
