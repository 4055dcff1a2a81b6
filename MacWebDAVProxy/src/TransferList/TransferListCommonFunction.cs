/*
 * Static helpers that turn transfer data into display text and images: an icon per transfer
 * action, a timestamp, a remaining-time label built on FormatedTime, and a size in parentheses.
 */
using System;
using AppKit;
using CoreGraphics;
using DataContract.Command;
using TALRORO.Common.Util;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
	public class TransferListCommonFunction
	{
		public TransferListCommonFunction() { }

		public static NSImage GetActionImage(TransferAction action)
		{
			NSImage nsImage = null;
			if (action == TransferAction.Upload)
			{
				nsImage = NSImage.ImageNamed("upload");
			}
			else if (action == TransferAction.Download)
			{
				nsImage = NSImage.ImageNamed("download");

			}
			else if (action == TransferAction.Delete)
			{
				nsImage = NSImage.ImageNamed("delete");
			}
			else if (action == TransferAction.Copy)
			{
				nsImage = NSImage.ImageNamed("copy");
			}
			else if (action == TransferAction.Move)
			{
				nsImage = NSImage.ImageNamed("move");
			}
			else if (action == TransferAction.Warning)
			{
				nsImage = NSImage.ImageNamed("alert");
			}
			else if (action == TransferAction.Error)
			{
				nsImage = NSImage.ImageNamed("error");
			}
			// Actions without a branch above get null, so callers must cope with no image.
			return nsImage;
		}

		public static string DateTimeToString(DateTime time)
		{
			var year = time.Year;
			var strDate = "";
			// A year of 1, as in a default DateTime, is shown as the current time instead.
			if (year < 2)
			{
				strDate = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss}";
			}
			else
			{
				strDate = $"{time:yyyy/MM/dd HH:mm:ss}";
			}
			return strDate;
		}

		public static string FormatedTime(Int64 seconds)
		{
			var hour = (int)(seconds / 3600);
			var minutes = (int)((seconds % 3600) / 60);
			var second = (int)(seconds % 60);
			// Example: 3725 s gives "1:02:05"; 90000 s gives 25 hours, so day is 1 and "1 day(s)"
			// is returned; more than 365 days always shows "1 year".
			int day = hour / 24;
			if (day > 0)
			{
				if (day > 365)
				{
					return 1.ToString() + " year";
				}
				return day.ToString() + " day(s)";
			}
			// Negative input such as -5 yields hour 0 and second -5, and is shown as zero.
			if (hour < 0 || minutes < 0 || second < 0 || day < 0)
			{
				return "00:00:00";
			}
			return hour.ToString() + ":" + minutes.ToString("00") + ":" + second.ToString("00");
		}

		public static string RemainTime(Int64 time, double percent)
		{
			var leftTime = FormatedTime(time);
			// Keeps an unfinished transfer from showing no time left; e.g. 0 s at 99.5% shows
			// "Left: 00:00:01".
			if (percent < 100 && leftTime == "00:00:00")
			{
				leftTime = "00:00:01";
			}
			return "Left: " + leftTime;
		}

		public static String StrFileSize(long size)
		{
			String strFileSize = "";
			// -1 marks an unknown size and gives "(Unknown)".
			if (size != -1)
			{
				strFileSize = string.Format("({0})", size.FormatSize("B"));
			}
			else
			{
				strFileSize = string.Format("({0})", "Unknown");
			}
			return strFileSize;
		}
	}
}
