using Foundation;
using System.CodeDom.Compiler;

namespace MacWebDAVProxy.TransferList
{
    [Register ("TransferOtherInfoView")]
    partial class TransferOtherInfoView
    {
        [Outlet]
        AppKit.NSImageView imageView { get; set; }


        [Outlet]
        AppKit.NSTextField msgTextField { get; set; }


        [Outlet]
        AppKit.NSView view { get; set; }
        
        void ReleaseDesignerOutlets ()
        {
            if (view != null) {
                view.Dispose ();
                view = null;
            }

            if (msgTextField != null) {
                msgTextField.Dispose ();
                msgTextField = null;
            }

            if (imageView != null) {
                imageView.Dispose ();
                imageView = null;
            }
        }
    }
}
