/*
 * Static helpers that turn raw values into display text and back. Durations, byte sizes, server
 * paths and fixed-decimal numbers are formatted, while strings, boxed database values and
 * delimited lists are parsed into numbers, booleans, chars, dates and arrays. The scalar parsers
 * turn null, DBNull, blank or unparsable input into a neutral value (0, false, '\0' or a fixed
 * fallback date) instead of throwing, and the list parsers return null for empty text. FormatSize
 * relies on FormatCurrency for its two-decimal ranges, and the object date parser falls through to
 * the string one. The only outside state read is the API host setting that FormatPath consults.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using TALRORO.Common;

namespace TALRORO.DriveMapping.Code
{
    public class StringUtil
    {
        /// <summary>
        /// Splits the absolute second count into hours, minutes and seconds, and switches to whole
        /// days once a day is reached. Example: 3725 gives 01:02:05, 90061 gives 25 hours, so day
        /// is 1 and the result is "1 day(s)", and anything over 365 days collapses to "1 year".
        /// </summary>
        public static string FormatedTime(long seconds)
        {
            // Negative durations are shown by their magnitude, with no sign.
            if (seconds < 0)
            {
                seconds = 0 - seconds;
            }

            int hour = (int)(seconds / 3600);
            int min = (int) ((seconds % 3600) / 60);
            int sec = (int)  (seconds % 60);

            // The hours printed below are always under 24, because 24 or more hours makes day
            // positive and takes the day branch.
            int day = hour / 24;
            if (day > 0)
            {
                if (day > 365)
                {
                    return "1 year";
                }

                return day + " day(s)";
            }

            return hour.ToString("00")  + ":" + min.ToString("00") + ":" + sec.ToString("00");
        }

        /// <summary>
        /// Normalizes a server path to forward slashes, one leading slash and no trailing slash,
        /// and maps null or empty to the root "/". Example: \\srv\a\ becomes "//srv/a/", then
        /// "/sharedtome/srv/a/" when the host test fails, then "/sharedtome/srv/a".
        /// </summary>
        public static string FormatPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "/";
            }

            if (!string.IsNullOrEmpty(path))
            {
                path = path.Replace("\\", "/");
            }

            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }

            // A path that starts with two slashes is moved under a share prefix, and Substring(1)
            // keeps one of the two slashes. Which prefix is used depends on the API host text.
            if (path.StartsWith("//") && !path.StartsWith("/wellanoshare") && !path.StartsWith("/sharedtome"))
            {
                // IndexOf > 0 means that a match at the very first character of api_host does not
                // count.
                if (APIUtil.api_host.IndexOf("wellano") > 0)
                {
                    path = "/wellanoshare" + path.Substring(1);
                }
                else
                {
                    path = "/sharedtome" + path.Substring(1);
                }
            }
            
            // Only one trailing slash is removed, and the length check keeps the root "/" intact.
            if (path.Length > 1 && path.LastIndexOf("/") == path.Length - 1)
            {
                path = path.Substring(0, path.LastIndexOf("/"));
            }
            
            return path;
        }

        // in Byte
        public static string FormatSize(long size, string strunit = "B")
        {
            // Picks a unit from binary thresholds on the magnitude and puts the minus sign back at
            // the end. Under 1 KiB it prints raw bytes. Under 1 MiB it prints whole kilobytes with
            // truncating division, so 2047 gives "1 KB". From 1 to 10 MiB it prints two decimals
            // through FormatCurrency, so 1572864 gives "1.50 MB". Up to 1 GiB it prints whole
            // megabytes, and above that gigabytes with two decimals. strunit is the suffix after
            // the prefix letter.
            bool negative = false;
            if (size < 0)
            {
                negative = true;
                size = 0 - size;
            }

            if (size == 0)
            {
                // Zero is reported as "0 K" plus the unit, not as bytes.
                return "0 K" + strunit;
            }

            string result;
            if (size < 1024)
            {
                result = size.ToString() + " " + strunit;
            }
            else if (size < 1048576)
            {
                result = (size / 1024).ToString() + " K" + strunit;
            }
            else if (size < 10485760)
            {
                result = StringUtil.FormatCurrency((double)size / 1048576.0d, 2) + " M" + strunit;
            }
            else if (size < 1073741824)
            {
                result = (size / 1048576).ToString() + " M" + strunit;
            }
            else
            {
                result = StringUtil.FormatCurrency((double)size / 1073741824.0d, 2) + " G" + strunit;
            }

            if (negative)
            {
                return "-" + result;
            }

            return result;
        }

        /// <summary>
        /// Parses "number unit" text with exactly one space between the parts, such as "1.5 MB",
        /// which gives 1572864. Extra spaces, no space ("1.5MB"), an unparsable number or a unit
        /// other than B, KB, MB or GB returns 0. Any fraction of a byte is truncated toward zero by
        /// the cast.
        /// </summary>
        public static long ConvertSizeToBytes(string sizeString)
        {
            if (string.IsNullOrEmpty(sizeString))
            {
                return 0;
            }
            string[] strs = sizeString.Split(new char[] { ' ' });
            if (strs.Length != 2)
            {
                return 0;
            }

            double si;
            if (!Double.TryParse(strs[0], out si))
            {
                return 0;
            }

            switch (strs[1].ToUpper())
            {
                case "B":
                    return (long)si;
                case "KB":
                    return (long)(si * 1024);
                case "MB":
                    return (long)(si * 1024 * 1024);
                case "GB":
                    return (long)(si * 1024 * 1024 * 1024);
                default:
                    return 0;
            }
        }

		/// <summary>
		/// 格式化金额到小数点后decimals位
		/// </summary>
        public static string FormatCurrency(double money0, int decimals)
        {
            // d ends up as 10^-(decimals+1), so adding 5*d adds half a unit in the last kept
            // place. This makes the later truncation round half up on the magnitude. Example with
            // decimals 2: 3.14659 gives d=0.001, money=3.15159 and _i=3.
            double d = 0.1;
            for (int i = 0; i < decimals; i++)
                d *= 0.1;
            double money;
            if (money0 >= 0)
                money = money0;
            else
                money = 0 - money0;

            money += 5 * d;
            int _i = (int)money;
            // The fraction is printed as 1 plus the fraction so that its digits can be cut by
            // position after "1." while keeping leading zeros. A fraction of 0.05159 prints as
            // "1.05159", and taking from index 2 yields "05".
            string s = (1 + money - _i)+"";
            string str;
            // If the text is just "1", no fractional digits were produced, so only the integer
            // part is returned.
            if (s.Length < 2)
            {
                str = _i + "";
            }
            else if (s.Length > 2 + decimals)
            {
                str = _i + "." + s.Substring(2, decimals);
            }
            else
            {
                str = _i + "." + s.Substring(2);
            }

            // The sign is added after the magnitude is formatted, so -1.234 with 2 decimals
            // becomes 1.239, then "1.239", then "-1.23".
            if (money0 >= 0)
                return str;
            else
                return "-" + str;
        }

        /// <summary>
        /// Returns 0 for null, empty, a single space, or any text int.Parse rejects, including
        /// values outside the int range. "0" and "1" are answered without parsing. Parsing follows
        /// the current culture and allows surrounding white space, so " 42 " gives 42.
        /// </summary>
        public static int StrToInt(string str)
        {
            int ret = 0;
            if ( string.IsNullOrEmpty(str) || str == "0"|| str==" ")
			{
                return 0;
			}
            if (str == "1")
			{
                return 1;
			}

            try
            {
                ret = int.Parse(str);
            }
            catch
            {
                return 0;
            }
            return ret;
        }

        /// <summary>
        /// A boxed bool becomes 1 or 0 and a boxed int is unboxed directly. Any other value goes
        /// through its ToString text: a boxed long 7 gives 7, a long beyond the int range gives 0,
        /// and a boxed double 3.5 gives 0 because "3.5" is not an integer.
        /// </summary>
        public static int StrToInt(object str)
        {
            if (str == null) 
                return 0;

            if (str is DBNull)
                return 0;

            int ret = 0;
            try
            {
                if (str is bool)
                {
                    ret = (bool)str ? 1 : 0;
                }
                else if (str is int)
                {
                    return (int)(str);
                }
                else
                {
                    string s = str.ToString();
                    if (s == "" || s == "0" || s==" ")
                        return 0;
                    if (s == "1")
                        return 1;
                    ret = int.Parse(s);
                }
            }
            catch
            {
                return 0;
            }

            return ret;
        }

        /// <summary>
        /// Same rules as the string StrToInt, over the long range.
        /// </summary>
        public static long StrToLong(string str)
        {
            long ret = 0;
            if (string.IsNullOrEmpty(str) || str == "0" || str == " ")
            {
                return 0;
            }
            if (str == "1")
            {
                return 1;
            }

            try
            {
                ret = long.Parse(str);
            }
            catch
            {
                return 0;
            }
            return ret;
        }

        /// <summary>
        /// Boxed long and int are returned directly. Other types go through their text, so a boxed
        /// double 2.0 prints "2" and gives 2, while 2.5 gives 0.
        /// </summary>
        public static long StrToLong(object str)
        {
            if (str == null)
                return 0;
            
            if (str is DBNull)
                return 0;

            long ret = 0;
            try
            {
                if (str is bool)
                {
                    ret = (bool)str ? 1 : 0;
                }
                else if (str is long)
                {
                    return (long)(str);
                }
                else if (str is int)
                {
                    return (int)(str);
                }
                else
                {
                    string s = str.ToString();
                    if (s == "" || s == "0" || s == " ")
                        return 0;
                    if (s == "1")
                        return 1;

                    ret = long.Parse(s);
                }
            }
            catch
            {
                return 0;
            }
            return ret;
        }

        /// <summary>
        /// Boxed double and long are returned directly, while a boxed int or decimal goes through
        /// its text, for example 5 becomes "5" and then 5.0. "0" and "0.0" short-circuit. Other
        /// text uses double.Parse in the current culture, so whether "." or "," marks the decimal
        /// follows that culture.
        /// </summary>
        public static double StrToDouble(object str)
        {
            if (str == null)
                return 0;

            if (str is DBNull)
                return 0;

            double ret = 0;
            try
            {
                if (str is bool)
                {
                    ret = (bool)str ? 1 : 0;
                }
                else if (str is double || str is long)
                {
                    return str is long ? (long)str : (double)str;
                }
                else
                {
                    string s = str.ToString();
                    if (s == "" || s == "0" || s == "0.0")
                        return 0;
                    ret = double.Parse(s);
                }
            }
            catch
            {
                return 0;
            }
            return ret;
        }

        /// <summary>
        /// Only "true" in any letter case, or "1", gives true. "yes", "on", "0" and all other text
        /// give false.
        /// </summary>
        public static bool StrToBool(object str)
        {
            if (str == null) 
                return false;
            if (str is DBNull)
                return false;
            if (str is bool)
                return (bool)str;

            string s = str.ToString() ?? "";
            s = s.ToLower();
            if (s == "true" || s == "1")
                return true;
            else
                return false;
        }

        /// <summary>
        /// A longer string yields its first character, so "abc" gives 'a'. A one-character string
        /// is returned through char.Parse. Null or empty text gives '\0', and so does DBNull, whose
        /// text is empty.
        /// </summary>
        public static char StrToChar(object str)
        {
            if (str == null)
                return '\0';

            string s = str.ToString() ?? "";
            if (string.IsNullOrEmpty(s))
                return '\0';
            else if (s.Length > 1)
                return s[0];
            else
            {
                try
                {
                    return char.Parse(s);
                }
                catch
                {
                    return '\0';
                }
            }
        }

        /// <summary>
        /// null and DBNull give the fixed fallback date. Any other non-DateTime value is parsed
        /// from its text by the string overload.
        /// </summary>
        public static DateTime StrToDate(object str)
        {
            if (str == null) 
                return new DateTime(1971, 1, 1);
            if (str is DBNull)
                return new DateTime(1971, 1, 1);
            if (str is DateTime)
                return (DateTime)str;
            return StrToDate(str.ToString());
        }

        /// <summary>
        /// Dates before the fixed cutoff count as unset and become an empty string. Later dates use
        /// the current culture's default format.
        /// </summary>
        public static string DateToStr(DateTime dt)
        {
            DateTime dt1aaa;
            dt1aaa = new DateTime(1980, 1, 1);
            if (dt < dt1aaa)
                return "";
            else
                return dt.ToString();
        }

        /// <summary>
        /// ToUniversalTime treats a DateTime whose Kind is Unspecified as local time before
        /// converting it.
        /// </summary>
        public static string DateToUTCStringFull(DateTime dt)
        {
            // In the default pattern, "/" prints the current culture's date separator, not
            // necessarily a slash.
            return DateToUTCStringFull(dt, "MM/dd/yyyy HH:mm:ss.fffffff");
        }

        public static string DateToUTCStringFull(DateTime dt, string format)
        {
            return dt.ToUniversalTime().ToString(format);
        }

        /// <summary>
        /// Reverses DateToUTCStringFull by parsing the text and converting it with ToLocalTime.
        /// Text parsed without zone information has Kind Unspecified, which ToLocalTime treats as
        /// UTC. Null or empty text, or text neither attempt can parse, gives the fixed fallback
        /// date.
        /// </summary>
        public static DateTime UTCStringFullToDate(string str) 
        {
            DateTime ret = new DateTime(1971, 1, 1);
            if (str == null || str == "")
                return ret;
            try
            {
                DateTimeFormatInfo df1 = new DateTimeFormatInfo();
                df1.FullDateTimePattern = "MM/dd/yyyy HH:mm:ss.fffffff";
                DateTime dt;
                try
                {
                    // DateTime.Parse is not an exact parse. The pattern set on df1 only guides it,
                    // so other layouts that the format info recognizes are accepted too.
                    dt = DateTime.Parse(str, df1);
                }
                catch (FormatException)
                {
                    // The second try uses the HTTP-style date form. If it also fails, its
                    // FormatException reaches the outer catch, which returns the fallback.
                    DateTimeFormatInfo df2 = new DateTimeFormatInfo();
                    df2.FullDateTimePattern = "ddd, dd MMM yyyy HH:mm:ss GMT";
                    dt = DateTime.Parse(str, df2);
                }

                return dt.ToLocalTime();
            }
            catch
            {
                return ret;
            }

        }

        /// <summary>
        /// Uses the same cutoff as DateToStr. Earlier dates count as invalid, including the
        /// fallback date that the parsers return.
        /// </summary>
        public static bool IsValidDate(DateTime dt)
        {
            DateTime dt1aaa;
            dt1aaa = new DateTime(1980, 1, 1);
            if (dt < dt1aaa)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Accepts only dotted-decimal IPv4 text with four parts, no leading zeros and each part
        /// 0–255, where the first part must be 1–255. A first part of 0, a part such as "01", or
        /// only three parts fail the match.
        /// </summary>
        public static bool IsValidIP(string ipAddr)
        {
            if (string.IsNullOrEmpty(ipAddr))
            {
                return false;
            }
            Regex _Regex = new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$");  
            return _Regex.IsMatch(ipAddr);
        }

        /// <summary>
        /// Parses with DateTime.Parse in the current culture. Null, empty, a single space or
        /// unparsable text gives the fixed fallback date.
        /// </summary>
        public static DateTime StrToDate(string str)
        {
            DateTime ret = new DateTime(1971, 1, 1);
            if (string.IsNullOrEmpty(str) || str == " ")
                return ret;
            try
            {
                ret = DateTime.Parse(str);
            }
            catch
            {
                return ret;
            }
            return ret;
        }

        public static string IntArrToString(int[] IDs)
        {
            return IntArrToString(IDs, ',');
        }

        public static string LongArrToString(long[] IDs)
        {
            return LongArrToString(IDs, ',');
        }

        /// <summary>
        /// Null or empty input gives null rather than an empty string. Otherwise the elements are
        /// joined with the separator, so {1, 2, 3} gives "1,2,3".
        /// </summary>
        public static string IntArrToString(int[] IDs, char separator)
        {
            string ret = "";
            if (IDs == null || IDs.Length == 0)
            {
                return null;
            }

            if (IDs.Length == 1)
                return IDs[0] + "";
            ret = IDs[0] + "";
            for (int i = 1; i < IDs.Length; i++)
            {
                ret += separator + IDs[i].ToString();
            }


            return ret;
        }

        /// <summary>
        /// Same joining rules as IntArrToString, for long values.
        /// </summary>
        public static string LongArrToString(long[] IDs, char separator)
        {
            string ret = "";
            if (IDs == null || IDs.Length == 0)
            {
                return null;
            }

            if (IDs.Length == 1)
                return IDs[0] + "";
            ret = IDs[0] + "";
            for (int i = 1; i < IDs.Length; i++)
            {
                ret += separator + IDs[i].ToString();
            }


            return ret;
        }

        public static string IntArrToString(string[] IDs)
        {
            return IntArrToString(IDs, ',');
        }

        /// <summary>
        /// Joins strings as they are, with no check that they are numbers. A null element becomes
        /// an empty piece, so {"a", null, "b"} gives "a,,b".
        /// </summary>
        public static string IntArrToString(string[] IDs, char separator)
        {
            string ret = "";
            if (IDs == null || IDs.Length == 0)
            {
                return null;
            }

            if (IDs.Length == 1)
                return IDs[0] + "";
            ret = IDs[0] + "";
            for (int i = 1; i < IDs.Length; i++)
            {
                ret += separator + IDs[i];
            }


            return ret;
        }

        public static string StrArrToString(string[] IDs)
        {
            return StrArrToString(IDs, ',');
        }

		/// <summary>
		/// 将string数组转换为字符串
		/// </summary>
		/// <param name="IDs">string数组</param>
		/// <param name="separator">分隔符</param>
		/// <returns>返回的字符串</returns>
        public static string StrArrToString(string[] IDs, char separator)
        {
            // Same rules as IntArrToString(string[], char): null for an empty or null array, and
            // null elements become empty pieces.
            string ret = "";
            if (IDs == null || IDs.Length == 0)
            {
                return null;
            }

            if (IDs.Length == 1)
                return IDs[0] + "";
            ret = IDs[0] + "";
            for (int i = 1; i < IDs.Length; i++)
            {
                ret += separator + IDs[i];
            }
            return ret;
        }

        /// <summary>
        /// 将string数组转换为字符串
        /// </summary>
        /// <param name="IDs">string数组</param>
        /// <param name="separator">分隔符</param>
        /// <returns>返回的字符串</returns>
        public static string StrArrToString(string[] IDs, string separator)
        {
            // Variant with a multi-character separator, so {"a", "b"} with ", " gives "a, b".
            string ret = "";
            if (IDs == null || IDs.Length == 0)
            {
                return null;
            }

            if (IDs.Length == 1)
                return IDs[0] + "";
            ret = IDs[0] + "";
            for (int i = 1; i < IDs.Length; i++)
            {
                ret += separator + IDs[i];
            }
            return ret;
        }

        public static string[] StrToStrArray(string str)
        {
            return StrToStrArray(str, ',');
        }

		/// <summary>
		/// 将字符串转换为string数组
		/// </summary>
		/// <param name="str">字符串</param>
		/// <param name="separator">分隔符</param>
        public static string[] StrToStrArray(string str, char separator)
        {
            // Drops one leading and one trailing separator, then splits at every separator and
            // keeps empty pieces, so ",a,,b," gives {"a", "", "b"}. Text that is null, or that
            // becomes empty as "," does, gives null instead of an empty array.
            if (str != null && str.Length > 0 && str[0] == separator)
            {
                str = str.Substring(1);
            }
            if (str != null && str.Length > 0 && str[str.Length - 1] == separator)
            {
                str = str.Substring(0, str.Length - 1);
            }

            ArrayList strings = new ArrayList();
            if (str == null || str == "")
                return null;
            int nStartPos = 0;
            int nFindPos;
            while ((nFindPos = str.IndexOf(separator, nStartPos)) >= 0)
            {
                strings.Add(str.Substring(nStartPos, nFindPos - nStartPos) ?? "");
                nStartPos = nFindPos + 1;
            }

            strings.Add(str.Substring(nStartPos));

            string[] ret = new string[strings.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = (string)strings[i];
            }

            return ret;
        }

        public static string[] StrToStrArray(string str, string separator)
        {
            // str must not be null, because Trim runs before any null check. The text is trimmed,
            // one leading and one trailing separator are removed with trims around them, and each
            // piece is trimmed again. Example: " a | b |" with "|" gives {"a", "b"}.
            str = str.Trim();
            if (str != null && str.Length > 0 && str.StartsWith(separator))
            {
                str = str.Substring(separator.Length);
            }
            str = str.Trim();
            if (str != null && str.Length > 0 && str.EndsWith(separator))
            {
                str = str.Substring(0, str.Length - separator.Length);
            }

            ArrayList strings = new ArrayList();
            if (str == null || str == "")
                return null;
            int nStartPos = 0;
            int nFindPos;
            while ((nFindPos = str.IndexOf(separator, nStartPos)) >= 0)
            {
                strings.Add(str.Substring(nStartPos, nFindPos - nStartPos) ?? "");
                nStartPos = nFindPos + separator.Length;
            }

            strings.Add(str.Substring(nStartPos));

            string[] ret = new string[strings.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = ((string)strings[i]).Trim();
            }

            return ret;
        }

        public static int[] StrToIntArray(string str)
        {
            return StrToIntArray(str, ',');
        }

        public static long[] StrToLongArray(string str)
        {
            return StrToLongArray(str, ',');
        }

		/// <summary>
		/// 将字符串转换为int数组
		/// </summary>
		/// <param name="str">字符串</param>
		/// <param name="separator">分隔符</param>
        public static int[] StrToIntArray(string str, char separator)
        {
            // Splits like StrToStrArray and then parses each piece with int.Parse. A piece that
            // fails, including an empty one, leaves 0 in its slot, so "1,x,,4" gives {1, 0, 0, 4}.
            if (str != null && str.Length > 0 && str[0] == separator)
            {
                str = str.Substring(1);
            }
            if (str != null && str.Length > 0 && str[str.Length - 1] == separator)
            {
                str = str.Substring(0, str.Length - 1);
            }

            ArrayList strings = new ArrayList();
            if (str == null || str == "")
                return null;
            int nStartPos = 0;
            int nFindPos;
            while ((nFindPos = str.IndexOf(separator, nStartPos)) > 0)
            {
                strings.Add(str.Substring(nStartPos, nFindPos - nStartPos));
                nStartPos = nFindPos + 1;
            }

            strings.Add(str.Substring(nStartPos));

            int[] ret = new int[strings.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                try
                {
                    ret[i] = int.Parse((string)strings[i]);
                }
                catch (Exception)
                {
                }
            }

            return ret;
        }

        public static double[] StrToDoubleArray(string str)
        {
            return StrToDoubleArray(str, ',');
        }

		/// <summary>
		/// 将字符串转换为double数组
		/// </summary>
		/// <param name="str">字符串</param>
		/// <param name="separator">分隔符</param>
        public static double[] StrToDoubleArray(string str, char separator)
        {
            // Splits the same way as StrToIntArray, but a piece that double.Parse rejects throws
            // FormatException to the caller instead of becoming 0.
            if (str != null && str.Length > 0 && str[0] == separator)
            {
                str = str.Substring(1);
            }
            if (str != null && str.Length > 0 && str[str.Length - 1] == separator)
            {
                str = str.Substring(0, str.Length - 1);
            }

            ArrayList strings = new ArrayList();
            if (str == null || str == "")
                return null;
            int nStartPos = 0;
            int nFindPos;
            while ((nFindPos = str.IndexOf(separator, nStartPos)) > 0)
            {
                strings.Add(str.Substring(nStartPos, nFindPos - nStartPos));
                nStartPos = nFindPos + 1;
            }

            strings.Add(str.Substring(nStartPos));

            double[] ret = new double[strings.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = double.Parse((string)strings[i]);
            }

            return ret;
        }

        /// <summary>
        /// Splits the same way as StrToIntArray. A piece that long.Parse rejects, or that
        /// overflows, throws to the caller.
        /// </summary>
        public static long[] StrToLongArray(string str, char separator)
        {
            if (str != null && str.Length > 0 && str[0] == separator)
            {
                str = str.Substring(1);
            }
            if (str != null && str.Length > 0 && str[str.Length - 1] == separator)
            {
                str = str.Substring(0, str.Length - 1);
            }

            ArrayList strings = new ArrayList();
            if (str == null || str == "")
                return null;
            int nStartPos = 0;
            int nFindPos;
            while ((nFindPos = str.IndexOf(separator, nStartPos)) > 0)
            {
                strings.Add(str.Substring(nStartPos, nFindPos - nStartPos));
                nStartPos = nFindPos + 1;
            }

            strings.Add(str.Substring(nStartPos));

            long[] ret = new long[strings.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = long.Parse((string)strings[i]);
            }

            return ret;
        }

		/// <summary>
		/// 为字符串数组arr1追加一个字符串数组arr2,并返回组合后的数组
		/// </summary>
        public static string[] StrArrAdd(string[] arr1, string[] arr2)
        {
            // If either array is null or empty, the other one is returned itself, not a copy, so
            // two nulls give null. Otherwise a new array holds arr1's elements followed by arr2's.
            if (arr1 == null || arr1.Length == 0)
                return arr2;
            if (arr2 == null || arr2.Length == 0)
                return arr1;
            string[] ret = new string[arr1.Length + arr2.Length];
            int i;
            int length = arr1.Length;
            for (i = 0; i < length; i++)
            {
                ret[i] = arr1[i];
            }
            for (i = 0; i < arr2.Length; i++)
            {
                ret[length + i] = arr2[i];
            }
            return ret;
        }

		/// <summary>
		/// 为整型数组arr1追加一个整型数组arr2,并返回组合后的数组
		/// </summary>
        public static int[] IntArrAdd(int[] arr1, int[] arr2)
        {
            // Same rules as StrArrAdd, for int arrays.
            if (arr1 == null || arr1.Length == 0)
                return arr2;
            if (arr2 == null || arr2.Length == 0)
                return arr1;
            int[] ret = new int[arr1.Length + arr2.Length];
            int i;
            int length = arr1.Length;
            for (i = 0; i < length; i++)
            {
                ret[i] = arr1[i];
            }
            for (i = 0; i < arr2.Length; i++)
            {
                ret[length + i] = arr2[i];
            }
            return ret;
        }

        public static long[] LongArrAdd(long[] arr1, long[] arr2)
        {
            // Same rules as StrArrAdd, for long arrays.
            if (arr1 == null || arr1.Length == 0)
                return arr2;
            if (arr2 == null || arr2.Length == 0)
                return arr1;
            long[] ret = new long[arr1.Length + arr2.Length];
            int i;
            int length = arr1.Length;
            for (i = 0; i < length; i++)
            {
                ret[i] = arr1[i];
            }
            for (i = 0; i < arr2.Length; i++)
            {
                ret[length + i] = arr2[i];
            }
            return ret;
        }

		/// <summary>
		/// 去除字符串数组重复元素
		/// </summary>
		/// <param name="strArr">字符串数组</param>
		/// <returns>去除重复元素后的字符串数组</returns>
        public static string[] RemoveDuplicateStr(string[] strArr)
        {
            // StringDictionary lowercases its keys, so duplicates are matched ignoring case and
            // the output is lowercase. {"A", "a", "b"} gives "a" and "b" in the dictionary's
            // enumeration order, not input order. A null element makes the indexer throw.
            if (strArr == null || strArr.Length < 1)
                return strArr;
            int i;
            StringDictionary hashtable = new StringDictionary();
            for (i = 0; i < strArr.Length; i++)
            {
                hashtable[strArr[i]] = "";
            }
            string[] ret = new string[hashtable.Count];
            System.Collections.IEnumerator enumerator = hashtable.GetEnumerator();
            i = 0;
            while (enumerator != null && enumerator.MoveNext())
            {
                ret[i] = ((DictionaryEntry)enumerator.Current).Key?.ToString() ?? "";
                i++;
            }
            return ret;
        }

		/// <summary>
		/// 去除整型数组中的重复元素
		/// </summary>
		/// <param name="intArr">整型数组</param>
		/// <returns>去除重复元素后的整型数组</returns>
        public static int[] RemoveDuplicateInt(int[] intArr)
        {
            // Duplicates collapse into Hashtable keys. The result follows the table's enumeration
            // order, not input order, and null or empty input is returned as it is.
            if (intArr == null || intArr.Length < 1)
                return intArr;
            int i;
            Hashtable hashtable = new Hashtable();
            for (i = 0; i < intArr.Length; i++)
            {
                hashtable[intArr[i]] = 0;
            }
            int[] ret = new int[hashtable.Count];
            IEnumerator enumerator = hashtable.GetEnumerator();
            i = 0;
            while (enumerator != null && enumerator.MoveNext())
            {
                ret[i] = (int)((DictionaryEntry)enumerator.Current).Key;
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Same approach as RemoveDuplicateInt. Keys are boxed long values, so the (long) unboxing
        /// matches their type.
        /// </summary>
        public static long[] RemoveDuplicateLong(long[] intArr)
        {
            if (intArr == null || intArr.Length < 1)
                return intArr;
            int i;
            Hashtable hashtable = new Hashtable();
            for (i = 0; i < intArr.Length; i++)
            {
                hashtable[intArr[i]] = 0;
            }
            long[] ret = new long[hashtable.Count];
            IEnumerator enumerator = hashtable.GetEnumerator();
            i = 0;
            while (enumerator != null && enumerator.MoveNext())
            {
                ret[i] = (long)((DictionaryEntry)enumerator.Current).Key;
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text with MD5 and returns the 16-byte digest as 32
        /// uppercase hex digits, removing the dashes that BitConverter inserts. A null origiString
        /// throws from GetBytes.
        /// </summary>
        public static string GetMd5HashString(string origiString)
        {
            MD5 md5Hasher = MD5.Create();
            md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(origiString));
            return BitConverter.ToString(md5Hasher.Hash).Replace("-", string.Empty);
        }

        /// <summary>
        /// msg is returned unchanged only when it is shorter than maxLen. At or over that length it
        /// is cut to maxLen characters and "..." is appended, so "abcde" with 5 gives "abcde...".
        /// Null or empty input gives an empty string.
        /// </summary>
        public static String SubString(string msg, int maxLen)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return string.Empty;
            }
            if (msg.Length < maxLen)
            {
                return msg;
            }

            return msg.Substring(0, maxLen) + "...";
        }


    }
}
