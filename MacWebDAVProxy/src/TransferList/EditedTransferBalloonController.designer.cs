using Foundation;
using System.CodeDom.Compiler;

namespace MacWebDAVProxy.TransferList
{
    [Register ("EditedTransferBalloonController")]
    partial class EditedTransferBalloonController
    {
        [Outlet]
        AppKit.NSView clickVew { get; set; }


        [Outlet]
        AppKit.NSTextField titleTextField { get; set; }


        [Outlet]
        MacWebDAVProxy.TransferList.TransferInfoView transferInfoView { get; set; }


        [Outlet]
        MacWebDAVProxy.TransferList.TransferOtherInfoView transferOtherInfoView { get; set; }

        [Action ("closeAction:")]
        partial void closeAction (Foundation.NSObject sender);

        [Action ("moreInfoAction:")]
        partial void moreInfoAction (Foundation.NSObject sender);
        
        void ReleaseDesignerOutlets ()
        {
            if (titleTextField != null) {
                titleTextField.Dispose ();
                titleTextField = null;
            }

            if (transferInfoView != null) {
                transferInfoView.Dispose ();
                transferInfoView = null;
            }

            if (transferOtherInfoView != null) {
                transferOtherInfoView.Dispose ();
                transferOtherInfoView = null;
            }

            if (clickVew != null) {
                clickVew.Dispose ();
                clickVew = null;
            }
        }
    }
}
