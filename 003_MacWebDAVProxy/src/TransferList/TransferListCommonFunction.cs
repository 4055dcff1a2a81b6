/*
 * Static helpers that turn transfer values into display text and icons: an image per action, a
 * timestamp string, a duration, a remaining-time label and a parenthesized size.
 */
using System;
using AppKit;
using DataContract.Command;
using TALRORO.Common.Util;

namespace MacWebDAVProxy.TransferList
{
	public class TransferListCommonFunction
	{
		public TransferListCommonFunction()
		{
		}

		public static NSImage GetActionImage(DataContract.Command.TransferAction action)
		{
			NSImage image = null;
			// Actions without a branch here return null.
			if (action == TransferAction.Upload)
			{
				image = (NSImage)NSImage.ImageNamed("upload");
			}
			else if (action == TransferAction.Download)
			{
				image = (NSImage)NSImage.ImageNamed("download");
			}
			else if (action == TransferAction.DeleteFolderOrObject)
			{
				image = (NSImage)NSImage.ImageNamed("delete");
			}
			else if (action == TransferAction.CopyFolderOrObject)
			{
				image = (NSImage)NSImage.ImageNamed("copy");
			}
			else if (action == TransferAction.MoveFolderOrObject)
			{
				image = (NSImage)NSImage.ImageNamed("move");
			}
			else if (action == TransferAction.Warning)
			{
				image = (NSImage)NSImage.ImageNamed("alert");
			}
			else if (action == TransferAction.Error)
			{
				image = (NSImage)NSImage.ImageNamed("error");
			}
			return image;
		}

		public static string DateTimeToString(DateTime time)
		{
			int year = time.Year;
			string timeString = "";
			// A year below 2 means an unset DateTime (year 1), which is shown as the current time
			// instead.
			if (year < 2)
			{
				timeString = string.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now);
			}
			else
			{
				timeString = string.Format("{0:yyyy/MM/dd HH:mm:ss}", time);
			}
			return timeString;
		}

		public static string FormatedTime(long seconds)
		{
			// 3725 s gives 1:02:05; 90000 s is 25 hours, so days is 1 and the result is "1
			// day(s)"; more than 365 days is shown as "1 year".
			int hh = (int)(seconds / 3600);
			int mm = (int)((seconds % 3600) / 60);
			int ss = (int)(seconds % 60);
			int days = hh / 24;
			if (days > 0)
			{
				if (days > 365)
				{
					return 1.ToString() + " year";
				}
				else
				{
					return days.ToString() + " day(s)";
				}
			}
			// Negative input ends here, e.g. −30 s gives ss = −30 and "00:00:00".
			if ((hh < 0) || (mm < 0) || (ss < 0) || (days < 0))
			{
				return "00:00:00";
			}
			return hh.ToString() + ":" + mm.ToString("00") + ":" + ss.ToString("00");
		}

		public static string RemainTime(long time, double percent)
		{
			string leftTime = FormatedTime(time);
			// An unfinished transfer never shows zero time left, e.g. 0 s at 80% gives "Left:
			// 00:00:01".
			if ((percent < 100) && (leftTime == "00:00:00"))
			{
				leftTime = "00:00:01";
			}
			return "Left: " + leftTime;
		}

		public static string StrFileSize(long size)
		{
			string strFilesize = "";
			// -1 marks an unknown size and prints "(Unknown)".
			if (size != -1)
			{
				strFilesize = string.Format("({0})", StringUtil.FormatSize(size, "B"));
			}
			else
			{
				strFilesize = string.Format("({0})", "Unknown");
			}
			return strFilesize;
		}
	}

}
