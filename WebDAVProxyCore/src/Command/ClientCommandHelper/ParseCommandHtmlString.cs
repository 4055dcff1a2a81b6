using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WebDAVProxyCore.Command.ClientCommandHelper
{
    /// <summary>
    /// Collects &lt;p&gt;KEY=value&lt;/p&gt; pairs whose key starts with the prefix, numbering
    /// repeats per key.
    /// </summary>
    public class ParseCommandHtmlString
    {
        /// <summary>
        /// Inserted into the regex unescaped, so it must contain no regex metacharacters.
        /// </summary>
        private string prefixKey;  // 用于筛选 key 的前缀（如 "OBJ"）
        private int keyIndex;      // 用于记录同类 key 的索引

        // 存储解析后的键值对
        public Dictionary<string, string> ParsedData { get; private set; }

        // 构造函数，初始化前缀
        public ParseCommandHtmlString(string strPrefix)
        {
            prefixKey = strPrefix;
            ParsedData = new Dictionary<string, string>();
        }

        // 解析输入的 HTML 字符串
        public void ParseHtmlString(string htmlString)
        {
            // 使用正则表达式匹配符合前缀的 <p>key=value</p> 结构
            Regex regex = new Regex(@"<p>(" + prefixKey + @"[A-Z_]+)=(.*?)<\/p>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // 存储每个 key 出现的次数
            Dictionary<string, int> keyIndexMap = new Dictionary<string, int>();

            // 遍历匹配结果
            foreach (Match match in regex.Matches(htmlString))
            {
                var key = match.Groups[1].Value;  // 捕获 key 部分
                var value = match.Groups[2].Value; // 捕获 value 部分

                // 如果 key 在 keyIndexMap 中没有记录，则初始化为 0
                if (!keyIndexMap.ContainsKey(key))
                {
                    keyIndexMap[key] = 0;
                }

                // 将解析结果添加到 ParsedData 字典中，并根据 key 出现的次数生成带索引的键
                ParsedData.Add($"{key}{keyIndexMap[key]}", value);

                // 更新 key 出现的次数
                keyIndexMap[key]++;
            }
        }

        // 根据指定的 key 和可选索引获取值，如果不指定索引，默认为 0
        public string GetValue(string key, int index = 0)
        {
            // Returns null, not empty, when the key or index is absent.
            string lookupKey = $"{key}{index}";
            return ParsedData.TryGetValue(lookupKey, out var value) ? value : null;
        }

        // 获取解析后数据的总数
        public int GetCount()
        {
            // Counts every stored entry including repeats, not distinct keys.
            return ParsedData.Keys.Count;
        }

    }
}
