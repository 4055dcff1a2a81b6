/*
 * Holds an available-space value together with the time it was last refreshed.
 */
using System;

namespace WebDAVProxyCore.Data
{
    class SpaceCacheItem
    {
        public DateTime dtLastRefresh;
        public Int64 availableSpace;
    }
}
