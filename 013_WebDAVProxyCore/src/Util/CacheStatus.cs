using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.Common.M;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVSqliteClient;
using CacheStatus = WebDAVProxyCore.Util.CacheStatus;


namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Expired is a separate state from NotExist, so an entry can be present but out of date.
    /// </summary>
    public enum CacheStatus
    {
        NotExist,
        Expired,
        Cached
    }
}
