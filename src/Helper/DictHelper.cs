/*
 * Extension helpers over dictionaries: typed reads that fall back to a default, fluent setting,
 * value comparison and copying, plus building a dictionary from asynchronously computed values.
 * The typed getters treat a missing key and an unparseable or null value the same way, returning
 * dv.
 */
namespace net.syreRa.Helper
{

    /// <summary>
    /// Dictionary助手类，提供Dictionary的取值、设置、克隆和比对方法
    /// </summary>
    public static class DictHelper
    {
        /// <summary>
        /// 从字典中按指定键获取整数值，转换失败时返回默认值
        /// </summary>
        public static int GetInt(this IDictionary<string, string?> dict,string key,int dv)
        {
            if(!dict.TryGetValue(key, out var v)) return dv;
            // int.TryParse fails on null or non-numeric text, so a key present with a null value
            // still yields dv.
            if (!int.TryParse(v, out var v1)) return dv;
            return v1;
        }


        /// <summary>
        /// 从字典中按指定键获取布尔值，转换失败时返回默认值
        /// </summary>
        public static bool GetBoolean(this IDictionary<string, string?> dict, string key, bool dv)
        {
            if (!dict.TryGetValue(key, out var v)) return dv;
            if (!bool.TryParse(v, out var v1)) return dv;
            return v1;
        }

        /// <summary>
        /// 从字典中按指定键获取 DateTime 值，转换失败时返回默认值
        /// </summary>
        public static DateTime GetDateTime(this IDictionary<string, string?> dict, string key, DateTime dv)
        {
            if (!dict.TryGetValue(key, out var v)) return dv;
            // Parsing follows the current culture, as DateTime.TryParse does without a format
            // provider.
            if (!DateTime.TryParse(v, out var v1)) return dv;
            return v1;
        }

        /// <summary>
        /// 设置键值
        /// </summary>
        public static Dictionary<string, string?> Set(this Dictionary<string, string?> dict, string key, string? value)
        {
            // The indexer adds or overwrites the key, and returning the same instance lets calls
            // be chained.
            dict[key] = value;
            return dict;
        }

        /// <summary>
        /// 获取键值
        /// </summary>
        public static string? GetVaule(this Dictionary<string, string?> dict, string key) => dict.GetVaule(key, string.Empty);


        /// <summary>
        /// 获取键值
        /// </summary>
        public static TValue? GetVaule<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, TValue? dv) where TKey : notnull
            => dict is not null && dict.TryGetValue(key, out var v) ? v : dv;

        /// <summary>
        /// 比对字典是否相同
        /// </summary>
        public static bool IsEquals(this Dictionary<string, string?>? dictA, Dictionary<string, string?>? dictB)
        {
            if (dictA is null && dictB is null) return true;
            if (dictA is null || dictB is null) return false;
            // With equal counts, every key of A being in B means both hold the same key set, so
            // the lookup below cannot miss.
            if (dictA.Count != dictB.Count) return false;

            if (!dictA.Keys.All(k => dictB.Keys.Contains(k))) return false;
            // String == compares text ordinally, and two null values count as equal.
            if (!dictA.All(kv => dictB[kv.Key] == kv.Value)) return false;
            return true;
        }

        /// <summary>
        /// 克隆字典引用
        /// </summary>
        /// <remarks>
        /// 避免在外面直接复制变成赋值
        /// </remarks>
        public static Dictionary<string, string?> Clone(this Dictionary<string, string?> source) => new(source);

        /// <summary>
        /// 将异步的类型化对象集合映射为字典
        /// </summary>
        public static async Task<Dictionary<TKey, TValue>> ToDictionaryAsync<TSource, TKey, TValue>(this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector,
            Func<TSource, Task<TValue>> elementSelector
        ) where TKey : notnull
            => (await source.SelectAsync(async i =>
            {
                // Each key is computed before its value is awaited; the pairs are gathered by
                // SelectAsync and turned into a dictionary that throws on a duplicate key.
                var key = keySelector(i);
                var value = await elementSelector(i);
                return new { key, value };
            })).ToDictionary(i => i.key!, i => i.value!);
    }
}
