using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Static helpers for formatting and parsing. The parse methods return the given default, or
    /// 1971-01-01 for dates, on null, empty or unparsable input instead of throwing. StrToLong,
    /// StrToDouble, StrToDate, FormatSize and the UTC date pair are also extension methods.
    /// </summary>
    public static class StringUtil
    {
        /// <summary>
        /// Wire and database date text: "MM/dd/yyyy HH:mm:ss.fff", invariant culture.
        /// </summary>
        public const string US_DATE_FORMAT = "MM/dd/yyyy HH:mm:ss.fff";

        public const string UTC_FULL_FORMAT = "MM/dd/yyyy HH:mm:ss.fffffff";

        private static readonly DateTime NoDate = new DateTime(1971, 1, 1);

        // Fixed pattern of EncryptCustomString; only this client's own round trip depends on it.
        private static readonly byte[] customPattern = Encoding.ASCII.GetBytes("WellaNo.Custom.Key.2");

        private static readonly Random random = new Random();

        /// <summary>
        /// Commands the Explorer menus send to the desktop app (SendCommandBase): the number is
        /// the message type, so values must not change.
        /// </summary>
        public enum ENUM_SHELL_CMD_TYPE
        {
            CMD_LOCK_FILE = 1,
            CMD_UNLOCK_FILE_OWNER = 2,
            CMD_UNLOCK_FILE_OWNER_BY_OTHERS = 3,
            CMD_SHOW_LOCK_LIST = 4,
            CMD_SHARE_A_FOLDER = 5,
            CMD_PUBLIC_A_FOLDER = 6,
            CMD_MANAGE_SHARES = 7,
            CMD_MANAGE_PUBLISHES = 8,
            CMD_MANAGE_DROPBOX = 9,
            CMD_SEARCH_TOPATH = 10,
            CMD_PUBLIC_FILE_WITH_USERS = 11,
            CMD_PUBLIC_FILE_WITH_USERS_EDIT = 12,
            CMD_SHARE_FILE_WITH_USERS = 13,
            CMD_SHARE_FILE_WITH_USERS_EDIT = 14,
            CMD_RESHARE_WITH_USERS = 15,
            CMD_RESHARE_WITH_USERS_EDIT = 16,
            CMD_QUICK_SHARE_FILE_WITH_USERS = 17,
            CMD_QUICK_SHARE_FILE_WITH_USERS_EDIT = 18,
            CMD_GET_DROPBOX = 19,
            CMD_GET_DROPBOX_REFRESH = 20
        }

        // in Byte
        public static string FormatSize(this long size, string strunit = "B")
        {
            bool negative = false;
            if (size < 0)
            {
                negative = true;
                size = 0 - size;
            }

            // Zero is shown as "0 KB", not "0 B", so it matches the KB step used for small files.
            if (size == 0)
            {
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
                result = FormatCurrency((double)size / 1048576.0d, 2) + " M" + strunit;
            }
            else if (size < 1073741824)
            {
                result = (size / 1048576).ToString() + " M" + strunit;
            }
            else
            {
                result = FormatCurrency((double)size / 1073741824.0d, 2) + " G" + strunit;
            }

            if (negative)
            {
                return "-" + result;
            }

            return result;
        }

        /// <summary>
        /// Rounds half up to the given number of decimals and cuts the rest, e.g. 1.234 -> "1.23".
        /// </summary>
        private static string FormatCurrency(double money0, int decimals)
        {
            double money = Math.Abs(money0);
            double factor = Math.Pow(10, decimals);
            money = Math.Floor(money * factor + 0.5) / factor;
            string str = money.ToString("F" + decimals, CultureInfo.InvariantCulture);
            return money0 >= 0 ? str : "-" + str;
        }

        /// <summary>
        /// Takes null, DBNull, bool (true gives 1), a number or any value whose text parses as an
        /// int. Everything else gives defValue.
        /// </summary>
        public static int StrToInt(object str, int defValue = 0)
        {
            if (str == null || str is DBNull)
                return defValue;

            if (str is bool)
                return (bool)str ? 1 : 0;
            if (str is int)
                return (int)str;

            string s = Convert.ToString(str, CultureInfo.InvariantCulture).Trim();
            int ret;
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out ret))
                return ret;
            // Whole numbers written as doubles ("2000", "2E3") still convert.
            double d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= int.MinValue && d <= int.MaxValue && d == Math.Floor(d))
                return (int)d;
            return defValue;
        }

        /// <summary>
        /// Like StrToInt, but it also unboxes long directly and truncates a whole double.
        /// </summary>
        public static long StrToLong(this object str, long defValue = 0)
        {
            if (str == null || str is DBNull)
                return defValue;

            if (str is bool)
                return (bool)str ? 1 : 0;
            if (str is long)
                return (long)str;
            if (str is int)
                return (int)str;
            if (str is double || str is float)
            {
                double v = Convert.ToDouble(str);
                if (double.IsNaN(v) || double.IsInfinity(v) || v >= long.MaxValue || v <= long.MinValue)
                    return defValue;
                return (long)v;
            }

            string s = Convert.ToString(str, CultureInfo.InvariantCulture).Trim();
            long ret;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out ret))
                return ret;
            return defValue;
        }

        public static double StrToDouble(this object str, double defValue = 0)
        {
            if (str == null || str is DBNull)
                return defValue;

            if (str is bool)
                return (bool)str ? 1 : 0;
            if (str is double)
                return double.IsNaN((double)str) ? defValue : (double)str;
            if (str is long || str is int || str is float || str is decimal)
                return Convert.ToDouble(str);

            double ret;
            if (double.TryParse(str.ToString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out ret))
                return ret;
            return defValue;
        }

        /// <summary>
        /// "true" or "1", in any case, are true, "false" or "0" false; anything else gives defValue.
        /// </summary>
        public static bool StrToBool(object str, bool defValue = false)
        {
            if (str == null || str is DBNull)
                return defValue;
            if (str is bool)
                return (bool)str;

            string s = str.ToString().Trim().ToLower();
            if (s == "true" || s == "1")
                return true;
            if (s == "false" || s == "0")
                return false;
            return defValue;
        }

        /// <summary>
        /// Parses any date text the invariant or current culture knows, including the HTTP form
        /// "ddd, dd MMM yyyy HH:mm:ss GMT". Null, blank or unparsable gives the 1971 sentinel.
        /// </summary>
        public static DateTime StrToDate(this object str)
        {
            if (str == null || str is DBNull)
                return NoDate;
            if (str is DateTime)
                return (DateTime)str;

            string s = str.ToString().Trim();
            if (s.Length == 0)
                return NoDate;
            DateTime ret;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out ret))
                return ret;
            if (DateTime.TryParse(s, out ret))
                return ret;
            return NoDate;
        }

        public static string DateToStringUSFormat(DateTime dt)
        {
            return dt.ToString(US_DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverse of DateToStringUSFormat (StrToDate reads the invariant culture's month/day/year
        /// first). Other date text is parsed loosely; unparsable text gives the 1971 sentinel.
        /// </summary>
        public static DateTime USDateStringToDate(string str)
        {
            return StrToDate((object)str);
        }

        /// <summary>
        /// Converts to UTC first (Unspecified counts as local time) and writes
        /// "MM/dd/yyyy HH:mm:ss.fffffff".
        /// </summary>
        public static string DateToUTCStringFull(this DateTime dt)
        {
            return dt.ToUniversalTime().ToString(UTC_FULL_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the full UTC pattern, then the HTTP GMT form, and returns local time. Any failure
        /// gives the 1971 sentinel.
        /// </summary>
        public static DateTime UTCStringFullToDate(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return NoDate;

            DateTime dt;
            string[] formats = { UTC_FULL_FORMAT, US_DATE_FORMAT, "MM/dd/yyyy HH:mm:ss", "r" };
            if (DateTime.TryParseExact(str.Trim(), formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt))
            {
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime();
            }
            return NoDate;
        }

        /// <summary>
        /// Strings up to maxLen are returned unchanged; longer ones are cut to maxLen and "..." is added.
        /// </summary>
        public static string GetShortString(string msg, int maxLen)
        {
            if (string.IsNullOrEmpty(msg))
                return string.Empty;
            if (msg.Length <= maxLen)
                return msg;
            return msg.Substring(0, maxLen) + "...";
        }

        /// <summary>
        /// Random letters and digits of the given length.
        /// </summary>
        public static string GetRandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            StringBuilder sb = new StringBuilder(length);
            lock (random)
            {
                for (int i = 0; i < length; i++)
                    sb.Append(chars[random.Next(chars.Length)]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Removes one leading and one trailing separator, then splits. Inner empty fields are kept.
        /// A null, empty or separator-only string gives null.
        /// </summary>
        public static string[] StrToStrArray(string str, char separator)
        {
            return StrToStrArray(str, separator.ToString(), false);
        }

        /// <summary>
        /// Like StrToStrArray(string, char), but the text and each piece are trimmed, so
        /// "a ; b" split on ";" gives ["a","b"].
        /// </summary>
        public static string[] StrToStrArray(string str, string separator)
        {
            return StrToStrArray(str, separator, true);
        }

        private static string[] StrToStrArray(string str, string separator, bool trim)
        {
            if (str == null)
                return null;
            if (trim)
                str = str.Trim();
            if (str.StartsWith(separator))
                str = str.Substring(separator.Length);
            if (trim)
                str = str.Trim();
            if (str.EndsWith(separator))
                str = str.Substring(0, str.Length - separator.Length);
            if (str == "")
                return null;

            string[] ret = str.Split(new string[] { separator }, StringSplitOptions.None);
            if (trim)
            {
                for (int i = 0; i < ret.Length; i++)
                    ret[i] = ret[i].Trim();
            }
            return ret;
        }

        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 uppercase hex digits.
        /// </summary>
        public static string GetMd5HashString(string origiString)
        {
            using (MD5 md5Hasher = MD5.Create())
            {
                byte[] hash = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(origiString));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Re-reads the UTF-8 bytes of str in the given encoding, so non-ASCII text can travel in
        /// an HTTP header whose reader decodes it as UTF-8.
        /// </summary>
        public static string StrToUTF8Encoder(string str, Encoding encoding)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            return encoding.GetString(Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// This client's own reversible text scheme (not a cipher): UTF-8 bytes XORed with a fixed
        /// pattern, then Base64. DecryptCustomString undoes it. Null or empty stays as it is.
        /// </summary>
        public static string EncryptCustomString(string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            return Convert.ToBase64String(XorPattern(Encoding.UTF8.GetBytes(str)));
        }

        /// <summary>
        /// Reverse of EncryptCustomString. Text that is not its output gives "".
        /// </summary>
        public static string DecryptCustomString(string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            try
            {
                return Encoding.UTF8.GetString(XorPattern(Convert.FromBase64String(str.Trim())));
            }
            catch (FormatException)
            {
                return "";
            }
        }

        private static byte[] XorPattern(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
                data[i] ^= customPattern[i % customPattern.Length];
            return data;
        }
    }
}
