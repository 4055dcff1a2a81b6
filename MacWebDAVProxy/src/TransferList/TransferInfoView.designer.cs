using Foundation;
using System.CodeDom.Compiler;

namespace MacWebDAVProxy.TransferList
{
    [Register ("TransferInfoView")]
    partial class TransferInfoView
    {
        [Outlet]
        AppKit.NSImageView actionImageView { get; set; }


        [Outlet]
        AppKit.NSTextField pathTextField { get; set; }


        [Outlet]
        MacWebDAVProxy.TransferList.TransferProgressBar progressBar { get; set; }


        [Outlet]
        AppKit.NSImageView resultImageView { get; set; }


        [Outlet]
        AppKit.NSTextField sizeTextField { get; set; }


        [Outlet]
        AppKit.NSTextField speedTextField { get; set; }


        [Outlet]
        AppKit.NSView view { get; set; }
        
        void ReleaseDesignerOutlets ()
        {
            if (progressBar != null) {
                progressBar.Dispose ();
                progressBar = null;
            }

            if (view != null) {
                view.Dispose ();
                view = null;
            }

            if (pathTextField != null) {
                pathTextField.Dispose ();
                pathTextField = null;
            }

            if (sizeTextField != null) {
                sizeTextField.Dispose ();
                sizeTextField = null;
            }

            if (actionImageView != null) {
                actionImageView.Dispose ();
                actionImageView = null;
            }

            if (speedTextField != null) {
                speedTextField.Dispose ();
                speedTextField = null;
            }

            if (resultImageView != null) {
                resultImageView.Dispose ();
                resultImageView = null;
            }
        }
    }
}
