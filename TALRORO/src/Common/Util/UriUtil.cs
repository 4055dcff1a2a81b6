using System;
using System.Diagnostics;
using System.Text;

namespace TALRORO.Common.Util
{
    public class UriUtil
    {
        // Uri.EscapeDataString refuses very long strings on .NET Framework, so they go in pieces.
        private const int MaxChunk = 32766;

        /// <summary>
        /// Percent-encodes a query value; null gives "".
        /// </summary>
        public static string EscapeDataString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            if (value.Length <= MaxChunk)
                return Uri.EscapeDataString(value);

            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < value.Length)
            {
                int len = Math.Min(MaxChunk, value.Length - i);
                // Never split a surrogate pair between two pieces.
                if (len == MaxChunk && char.IsHighSurrogate(value[i + len - 1]))
                    len--;
                sb.Append(Uri.EscapeDataString(value.Substring(i, len)));
                i += len;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Opens the cloud web site page at the given path in the default browser.
        /// </summary>
        public static void Navigate(string path)
        {
            try
            {
                Process.Start(WellaNoSystem.Instance.UrlBase + path);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }
    }
}
