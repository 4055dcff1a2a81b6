using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Collections.Concurrent;

namespace WebDAV.SQLiteClient
{
    public class CloudCacheItem
    {
        public string Path { get; set; }
        public long CustomerID { get; set; }
        public bool bReshare { get; set; }

        public CloudCacheItem()
        {
            Path = string.Empty;
            CustomerID = 0;
            bReshare = false;
        }

        public CloudCacheItem(string path, long customerID, bool bReshare)
        {
            Path = path;
            CustomerID = customerID;
            this.bReshare = bReshare;
        }
    }
    
    // Thread-safe in-memory cache of path entries keyed by path and customerID
    public static class CloudCache
    {
        /// <summary>
        /// This is the process-wide default cache, which other code in the process can also use.
        /// </summary>
        private static readonly MemoryCache _cache = MemoryCache.Default;

        // Build a key using path and customerID
        private static string BuildKey(string path, long customerID)
        {
            // Callers already reject empty paths, so the empty-string key is never used.
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            var normalizedPath = path.ToLower();
            return $"CloudCache_{customerID}_{normalizedPath}";
        }

        // Set or update an item in the cache
        public static void Set(string path, long customerID, bool bReshare, DateTime absoluteExpiration)
        {
            if (string.IsNullOrEmpty(path))
                return;

            string key = BuildKey(path, customerID);
            var item = new CloudCacheItem(path, customerID, bReshare);
            var policy = new CacheItemPolicy
            {
                AbsoluteExpiration = absoluteExpiration
            };

            // After absoluteExpiration passes, Get returns null, and callers must treat that as
            // "not known".
            _cache.Set(key, item, policy);
        }

        // Get an item from the cache
        public static CloudCacheItem Get(string path, long customerID)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            string key = BuildKey(path, customerID);
            return _cache.Get(key) as CloudCacheItem;
        }

        // Remove an item from the cache
        public static void Remove(string path, long customerID)
        {
            if (string.IsNullOrEmpty(path))
                return;

            string key = BuildKey(path, customerID);
            _cache.Remove(key);
        }

        // Check if an item exists in the cache
        public static bool Contains(string path, long customerID)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            string key = BuildKey(path, customerID);
            return _cache.Contains(key);
        }

        // Get the total count of items in the cache
        public static long GetCount()
        {
            return _cache.GetCount();
        }

        // Clear all CloudCache items from the cache
        public static void Clear()
        {
            // Clear all CloudCache items from the cache
            foreach (var item in _cache.ToList())
            {
                if (item.Key.StartsWith("CloudCache_", StringComparison.Ordinal))
                    _cache.Remove(item.Key);
            }
        }

    }
}
