/*
 * Number formatter that admits only digit characters while the user types.
 */
using Foundation;
using System.Linq;

namespace MacWebDAVProxy.TransferList
{
	public class TextFieldOnlyIntegerValueFormatter : NSNumberFormatter
	{
		public TextFieldOnlyIntegerValueFormatter
			()
		{

		}
		public override bool IsPartialStringValid(string partialString, out string newString, out NSString error)
		{
			newString = partialString;
			error = new NSString("");
			if (partialString.Length == 0)
				return true;

			if (partialString.All(char.IsDigit))
				return true;
			else
			{
				// Rejecting with a digits-only newString replaces the typed text, so "12a3"
				// becomes "123"; char.IsDigit also accepts non-ASCII decimal digits.
				newString = new string(
						  partialString.Where(char.IsDigit).ToArray()
						);
				return false;
			}
		}
	}

}
