/*
 * Classifies a cache entry as absent, present but expired, or present and usable.
 */
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using CacheStatus = WebDAVProxyCore.Util.CacheStatus;


namespace WebDAVProxyCore.Util
{
    public enum CacheStatus
    {
        NotExist,
        Expired,
        Cached
    }
}
