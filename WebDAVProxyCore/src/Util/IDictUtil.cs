/*
 * Looks up a string value by its string key.
 */
using System.Collections.Concurrent;

namespace WebDAVProxyCore.Util
{
    public interface IDictUtil
    {
        string GetValue(string key);
    }
}
