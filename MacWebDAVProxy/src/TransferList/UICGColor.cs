/*
 * Static helpers that return new CGColor instances. The fixed colours use 0–1 components, while
 * CreateColor takes 0–255 channel values and divides each by 255; for example,
 * CreateColor(128,128,128) matches GreyColor.
 */
using CoreGraphics;
namespace MacWebDAVProxy.TransferList
{
	public class UICGColor
	{
		public UICGColor()
		{
		}

		static public CGColor WhiteColor()
		{
			CGColor color = new CGColor(1.0f, 1.0f, 1.0f);
			return color;
		}
		static public CGColor BlackColor()
		{
			CGColor color = new CGColor(0x01 / 255.0f, 0x01 / 255.0f, 0x01 / 255.0f);
			return color;
		}
		static public CGColor RedColor()
		{
			CGColor color = new CGColor(1, 0, 0);
			return color;
		}
		static public CGColor BlueColor()
		{
			CGColor color = new CGColor(0, 0, 1);
			return color;
		}
		static public CGColor YellowColor()
		{
			CGColor color = new CGColor(1, 1, 0);
			return color;
		}
		static public CGColor PurpleColor()
		{
			CGColor color = new CGColor(128 / 255.0f, 0 / 255.0f, 128 / 255.0f);
			return color;
		}
		static public CGColor GreyColor()
		{
			CGColor color = new CGColor(128 / 255.0f, 128 / 255.0f, 128 / 255.0f);
			return color;
		}
		/// <summary>
		/// Alpha is passed through unscaled, so it stays in the 0–1 range while r, g and b use
		/// 0–255.
		/// </summary>
		static public CGColor CreateColor(float r,float g,float b, float alpha = 1)
		{
			CGColor color = new CGColor(r/255.0f,g / 255.0f, b / 255.0f, alpha);
			return color;
		}
	}
}
