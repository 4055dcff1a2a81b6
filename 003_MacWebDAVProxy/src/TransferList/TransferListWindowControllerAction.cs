/*
 * Four window action codes, numbered 0 to 3 in declaration order.
 */
namespace MacWebDAVProxy.TransferList
{
	public enum TransferListWindowControllerAction
	{
		setDisplayCountAction = 0,
		clearAllItemsAction,
		notShowProgressInfoAction,
		closeAction
	}
}
