/*
 * A borderless, transparent, read-only label that truncates long text at the end and can show the
 * full text as a tooltip.
 */
using AppKit;
namespace MacWebDAVProxy.TransferList
{
	public class BaseTextField:NSTextField
	{
		public BaseTextField()
		{
			Bordered = false;
			BackgroundColor = NSColor.Clear;
			LineBreakMode = NSLineBreakMode.TruncatingTail;
			Editable = false;
            AllowsExpansionToolTips = true;
		}
	}
}
