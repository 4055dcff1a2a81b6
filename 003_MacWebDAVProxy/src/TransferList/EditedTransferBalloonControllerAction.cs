/*
 * Four action codes, numbered 0 to 3 in declaration order.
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

}
