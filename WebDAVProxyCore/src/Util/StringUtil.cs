/*
 * Thin wrappers that fix some arguments of the shared helpers: StrToLong and StrToDouble pass 0,
 * FormatSize passes "B", while StrToInt hands on the caller's defaultValue.
 */
using System;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// String conversions of the proxy, for code that imports only WebDAVProxyCore.Util; each
    /// member forwards to TALRORO.Common.Util.StringUtil.
    /// </summary>
    public static class StringUtil
    {
        /// <summary>
        /// defaultValue is optional, so a caller that omits it forwards 0, the same value the long
        /// and double wrappers hard-code.
        /// </summary>
        public static int StrToInt(object value, int defaultValue = 0)
        {
            return TALRORO.Common.Util.StringUtil.StrToInt(value, defaultValue);
        }

        public static long StrToLong(object value)
        {
            // This wrapper has no default parameter, so a caller that needs another second
            // argument must call the shared helper directly.
            return TALRORO.Common.Util.StringUtil.StrToLong(value, 0);
        }

        public static double StrToDouble(object value)
        {
            return TALRORO.Common.Util.StringUtil.StrToDouble(value, 0);
        }

        public static DateTime StrToDate(string value)
        {
            return TALRORO.Common.Util.StringUtil.StrToDate(value);
        }

        public static DateTime UTCStringFullToDate(string value)
        {
            return TALRORO.Common.Util.StringUtil.UTCStringFullToDate(value);
        }

        public static string FormatSize(long size)
        {
            // The second argument is fixed, so every size formatted through this class gets the
            // same unit string.
            return TALRORO.Common.Util.StringUtil.FormatSize(size, "B");
        }

        public static string GetMd5HashString(string value)
        {
            return TALRORO.Common.Util.StringUtil.GetMd5HashString(value);
        }

        public static string DecryptCustomString(string value)
        {
            return TALRORO.Common.Util.StringUtil.DecryptCustomString(value);
        }

        /// <summary>
        /// separator is a string, not a char; FileLockingManager splits settings values on "|"
        /// through the shared form of this call.
        /// </summary>
        public static string[] StrToStrArray(string value, string separator)
        {
            return TALRORO.Common.Util.StringUtil.StrToStrArray(value, separator);
        }
    }
}
