/*
 * Action codes for a transfer balloon controller and a transfer list window controller; each enum
 * starts at zero.
 */
namespace MacWebDAVProxy.TransferList
{
	public enum EditedTransferBalloonControllerAction
	{
		moreInfoAction = 0,
		closeActionWithHide,
		closeActionWithPostpone,
		autoCloseAction,
	}

	public enum TransferListWindowControllerAction
	{
		setDisplayCountAction = 0,
		clearAllItemsAction,
		notShowProgressInfoAction,
		closeAction
	}
}
