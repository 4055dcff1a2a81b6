/*
 * Keeps a process-wide table that maps full folder paths from search results to a bool flag. Every
 * member takes the same lock, so calls from different threads never interleave inside the
 * dictionary. A ContainsKey call followed by a separate TryGetValue call can still see a change
 * made in between.
 */
using System;
using System.Collections.Generic;

namespace TALRORO.DriveMapping.MainUI.Search
{
    // 设置搜索的完整路径的全局变量
    public class SearchFullTextPathHelper
    {
        static readonly object lockObj = new object();
        /// <summary>
        /// Keys compare ordinally and ignore case, so "C:\A" and "c:\a" share one entry.
        /// </summary>
        static Dictionary<string, bool> dict = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 尝试获取对应的 value
        /// </summary>
        /// <param name="key">搜索的结果文件夹全路径</param>
        /// <param name="value">搜索的结果文件夹标识</param>
        public static bool TryGetValue(string key, out bool value)
        {
            lock (lockObj)
            {
                return dict.TryGetValue(key, out value);
            }
        }

        /// <summary>
        /// 添加或更新 key-value
        /// </summary>
        /// <param name="key">搜索的结果文件夹全路径</param>
        /// <param name="value">搜索的结果文件夹标识</param>
        public static void AddOrUpdate(string key, bool value)
        {
            lock (lockObj)
            {
                // The indexer adds a missing key or overwrites an existing flag, so adding the
                // same path twice does not throw.
                dict[key] = value;
            }
        }

        /// <summary>
        /// 是否存在 key
        /// </summary>
        /// <param name="key">搜索的结果文件夹全路径</param>
        public static bool ContainsKey(string key)
        {
            lock (lockObj)
            {
                return dict.ContainsKey(key);
            }
        }

        /// <summary>
        /// 移除 key
        /// </summary>
        /// <param name="key">搜索的结果文件夹全路径</param>
        public static bool Remove(string key)
        {
            lock (lockObj)
            {
                // Returns false when the key was not present.
                return dict.Remove(key);
            }
        }

        /// <summary>
        /// 清空所有字典数据
        /// </summary>
        public static void Clear()
        {
            lock (lockObj)
            {
                dict.Clear();
            }
        }

        /// <summary>
        /// 获取当前大小
        /// </summary>
        public static int Count
        {
            get
            {
                lock (lockObj)
                {
                    // Count is read under the lock as well, but it can be stale as soon as the
                    // lock is released.
                    return dict.Count;
                }
            }
        }
    }
}
