using System;
using System.Collections.Concurrent;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// A drive mapping registered by the desktop app (REGISTER PASSTOKEN_...): the loopback host
    /// the drive dials, its token, customer and WebDAV URL. Looked up by host or by token.
    /// </summary>
    public class SecurityToken
    {
        private static ConcurrentDictionary<string, SecurityToken> tokens = new ConcurrentDictionary<string, SecurityToken>(StringComparer.OrdinalIgnoreCase);

        public string Host { get; set; }
        public string Token { get; set; }
        public long CustomerID { get; set; }
        public string Url { get; set; }
        public string RootPath { get; set; }

        /// <summary>
        /// Second label of 127.&lt;ssid&gt;.a.b.
        /// </summary>
        public string WindowsSSID { get; set; }

        public SecurityToken(string host, string token, long customerID, string url)
        {
            Host = StripPort(host);
            Token = token;
            CustomerID = customerID;
            Url = url;
            RootPath = "/";
            Uri uri;
            if (!string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                RootPath = Uri.UnescapeDataString(uri.AbsolutePath);
            }
            string[] parts = Host.Split('.');
            WindowsSSID = parts.Length == 4 ? parts[1] : "";
        }

        public static void Register(SecurityToken token)
        {
            tokens[token.Host] = token;
        }

        /// <summary>
        /// Drops every mapping of the customer.
        /// </summary>
        public static void Unregister(long customerID)
        {
            foreach (var pair in tokens)
            {
                if (pair.Value.CustomerID == customerID)
                {
                    SecurityToken removed;
                    tokens.TryRemove(pair.Key, out removed);
                }
            }
        }

        /// <summary>
        /// Finds the mapping for a host ("127.x.y.z" with or without ":port") or a token; false
        /// and token null when none is registered.
        /// </summary>
        public static bool CheckSecureCode(string code, ref SecurityToken token)
        {
            token = null;
            if (string.IsNullOrEmpty(code))
                return false;
            if (tokens.TryGetValue(StripPort(code), out token))
                return true;
            foreach (var value in tokens.Values)
            {
                if (value.Token == code)
                {
                    token = value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A mapping of the customer, or null.
        /// </summary>
        public static SecurityToken GetByCustomerID(long customerID)
        {
            foreach (var value in tokens.Values)
            {
                if (value.CustomerID == customerID)
                    return value;
            }
            return null;
        }

        private static string StripPort(string host)
        {
            host = host ?? "";
            int pos = host.IndexOf(':');
            return pos >= 0 ? host.Substring(0, pos) : host;
        }
    }
}
