/*
 * Extension methods for sequences: dropping blank strings and nulls, comparing two sequences while
 * ignoring order, clamped indexing, validation, iteration for side effects, and sorting with the
 * nested comparers. A second group awaits a Task that yields a collection and then applies a LINQ
 * operator, so calls can chain directly onto async results. Most results are lazy LINQ queries
 * over the caller's source, so they re-read the source each time they are enumerated. Several
 * methods call Count or Any before enumerating, which walks a deferred source more than once.
 * DistinctByComparer connects items implementing IDistinctEquality to the internal
 * DistinctEqualityComparer.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections;

namespace net.syreRa.Helper
{
    public static class ArrayHelper
    {

        [Obsolete("请使用 Enumerable.Range 方法")]
        public static IEnumerable<int> Range(int min, int max)
        {
            // Both ends are included, so Range(2, 4) yields 2, 3, 4; when min is greater than max
            // nothing is yielded.
            for (int i = min; i <= max; i++)
                yield return i;
        }

        // 判断队列是否具有队员
        public static bool NotEmpty(this IEnumerable<string> source)
        {
            // True when at least one element is not null, empty or whitespace; a sequence holding
            // only blanks or nulls counts as empty.
            return source.Any(s => !string.IsNullOrWhiteSpace(s));
        }

        // 去除空字符串
        public static IEnumerable<string> RemoveEmptyString(this IEnumerable<string> source)
        {
            return source.Where(s => !string.IsNullOrWhiteSpace(s));
        }

        // 判断队列是否相同
        public static bool SameAs<T>(this IEnumerable<T> listA, IEnumerable<T> listB)
            where T : struct
        {
            // Counts must match, then every element of A must occur somewhere in B. Order is
            // ignored and duplicates are not matched one to one, so [1,1,2] and [1,2,2] pass; two
            // empty sequences are equal through the Any short-circuit.
            return listA.Count() == listB.Count() && (!listA.Any() || listA.All(va => listB.Contains(va)));
        }

        // 判断队列是否相同
        public static bool SameAs(this IEnumerable<string> listA, IEnumerable<string> listB)
        {
            return listA.Count() == listB.Count() && (!listA.Any() || listA.All(va => listB.Contains(va)));
        }

        // 判断队列是否不相同
        public static bool NotSameAs<T>(this IEnumerable<T> lista, IEnumerable<T> listb)
            where T : struct
        {
            // Except is set-based, so this is true when counts differ or either side has a value
            // the other lacks; [1,1,2] against [1,2,2] gives false, matching SameAs.
            return lista.Count() != listb.Count() || lista.Except(listb).Any() || listb.Except(lista).Any();
        }

        // 判断队列是否不相同
        public static bool NotSameAs(this IEnumerable<string> lista, IEnumerable<string> listb)
        {
            return lista.Count() != listb.Count() || lista.Except(listb).Any() || listb.Except(lista).Any();
        }

        // 过滤Null
        public static IEnumerable<T> RemoveNull<T>(this IEnumerable<T> list)
        {
            return list.Where(o => o != null);
        }

        // 获取第一个非空字符串
        public static string FirstNotEmpty(this IEnumerable<string> list, string dv = null)
        {
            // Never returns null: with no non-blank element it falls back to dv, and with dv null
            // it falls back to string.Empty.
            return list.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? dv ?? string.Empty;
        }

        // 获取下标对应数组中的值
        public static T GetElementAt<T>(this IEnumerable<T> list, int index)
        {
            // The index is clamped into range: negatives become 0 and indexes past the end become
            // the last position, so index 9 on a 3-item list reads item 2. On an empty list the
            // clamp gives -1, and ElementAtOrDefault returns default(T).
            return list.ElementAtOrDefault(index >= list.Count() ? list.Count() - 1 : Math.Max(0, index));
        }
        /// <summary>
        /// A null or empty sequence is invalid here, unlike plain All, which returns true for an
        /// empty sequence.
        /// </summary>
        public static bool IsValid<T>(this IEnumerable<T> arr, Func<T, bool> predicate)
           => arr != null && arr.Any() && arr.All(predicate);

        /// <summary>
        /// The predicate returns its own pass flag and message so the caller gets the reason for
        /// the first failure.
        /// </summary>
        public static (bool flag, string msg) IsValid<T>(this IEnumerable<T> arr, Func<T, (bool flag, string message)> predicate)
        {
            // Null or empty input fails with a fixed message before the predicate is ever called.
            if (arr == null || !arr.Any())
                return (false, "数据不能为空");
            foreach (var item in arr)
            {
                var d = predicate(item);
                // Stops at the first failing element and returns that element's tuple unchanged;
                // later elements are not checked.
                if (!d.flag)
                    return d;
            }
            return (true, string.Empty);
        }
        /// <summary>
        /// A null sequence counts as empty because the null-conditional falls back to 0; Count
        /// walks the whole source.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> arr)
            => (arr?.Count() ?? 0) < 1;

        public static bool IsNotEmpty<T>(this IEnumerable<T> arr)
            => (arr?.Count() ?? 0) > 0;

        // 遍历
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> list, Action<T, int> callBack)
        {
            // The index passed to callBack starts at 0 and increases once per element, in
            // enumeration order.
            int index = 0;
            foreach (T t in list)
            {
                callBack(t, index++);
            }
            // Returns the same instance it was given so calls can chain; a deferred source is
            // enumerated again by whatever consumes the return value.
            return list;
        }

        // 遍历
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> list, Action<T> callBack)
        {
            foreach (T t in list)
            {
                callBack(t);
            }
            return list;
        }
        // 遍历
        public static async Task<IEnumerable<T>> ForEachAsync<T>(this Task<IEnumerable<T>> list, Func<T, Task> callBack)
            => await (await list).ForEachAsync(callBack);

        // 遍历
        public static async Task<IEnumerable<T>> ForEachAsync<T>(this IEnumerable<T> list, Func<T, Task> callBack)
        {
            // Each callback is awaited before the next starts, so the calls run one after another,
            // unlike SelectAsync, which starts them all at once.
            foreach (T t in list)
            {
                await callBack(t);
            }
            return list;
        }

        // 遍历
        public static async Task<IEnumerable<TSource>> ForEachAsync<TSource>(this Task<IEnumerable<TSource>> sources, Action<TSource> selector)
            => (await sources).ForEach(selector);

        public static async Task<IEnumerable<TSource>> ForEachAsync<TSource>(this Task<IEnumerable<TSource>> sources, Action<TSource, int> selector)
            => (await sources).ForEach(selector);

        // JoinBy
        public static string JoinBy<T>(this IEnumerable<T> list, string separator = ",") => string.Join(separator, list);
        /// <summary>
        /// The char overload produces the same joined text as the string one, with each element
        /// converted through ToString.
        /// </summary>
        public static string JoinBy<T>(this IEnumerable<T> list, char separator) => string.Join(separator, list);

        // 查找下标
        public static int FindIndex<T>(this IEnumerable<T> list, Func<T, bool> predicate)
        {
            // Counts positions in enumeration order; -1 means no element matched.
            int index = 0;
            foreach (var item in list)
            {
                if (predicate(item))
                {
                    return index;
                }

                index++;
            }

            return -1;
        }

        /// <summary>
        /// Plain wrapper over OrderBy; the caller supplies the comparer.
        /// </summary>
        public static IOrderedEnumerable<T> SortBy<T, Tkey>(this IEnumerable<T> list, Func<T, Tkey> keySelector, IComparer<Tkey> comparer)
            => list.OrderBy(keySelector, comparer);

        /// <summary>
        /// Awaits the array, then orders it with the given key and comparer.
        /// </summary>
        public static async Task<IOrderedEnumerable<T>> SortByAsync<T, Tkey>(this Task<T[]> list, Func<T, Tkey> keySelector, IComparer<Tkey> comparer)
            => (await list).OrderBy(keySelector, comparer);

        // 排序by字符串
        public static IOrderedEnumerable<T> SortBy<T>(this IEnumerable<T> list, Func<T, string> keySelector, bool ignoreCase, bool asc = true)
        {
            if (asc)
            {
                // Inside ArrayHelper the name StringComparer refers to the nested class below, not
                // System.StringComparer.
                return list.OrderBy(keySelector, new StringComparer(ignoreCase));
            }
            else
            {
                return list.OrderByDescending(keySelector, new StringComparer(ignoreCase));
            }
        }

        // 排序by数字
        public static IOrderedEnumerable<T> SortBy<T>(this IEnumerable<T> list, Func<T, int> keySelector, bool asc = true)
        {
            if (asc)
            {
                // IntComparer keeps the natural numeric order; the desc flag only switches between
                // OrderBy and OrderByDescending.
                return list.OrderBy(keySelector, new IntComparer());
            }
            else
            {
                return list.OrderByDescending(keySelector, new IntComparer());
            }
        }

        /// <summary>
        /// Sorts keys by their position in orderList. With orderList [3,1,2], a key of 3 sorts
        /// before 1, and descending reverses that.
        /// </summary>
        public static IOrderedEnumerable<T> OrderByDescending<T>(this IEnumerable<T> list, int[] orderList, Func<T, int> keySelector)
            => list.OrderByDescending(keySelector, new IntComparerByList(orderList));

        public static IOrderedEnumerable<T> OrderBy<T>(this IEnumerable<T> list, int[] orderList, Func<T, int> keySelector)
            => list.OrderBy(keySelector, new IntComparerByList(orderList));

        // 排序by数字
        public static async Task<IOrderedEnumerable<T>> SortByAsync<T>(this Task<T[]> list, Func<T, int> keySelector, bool asc = true)
        {
            if (asc)
            {
                return (await list).OrderBy(keySelector, new IntComparer());
            }
            else
            {
                return (await list).OrderByDescending(keySelector, new IntComparer());
            }
        }

        // 排序by数字
        public static IOrderedEnumerable<T> SortBy<T>(this IEnumerable<T> list, Func<T, decimal> keySelector, bool asc = true)
        {
            if (asc)
            {
                return list.OrderBy(keySelector, new DecimalComparer());
            }
            else
            {
                return list.OrderByDescending(keySelector, new DecimalComparer());
            }
        }

        // 排序by数字
        public static IOrderedEnumerable<T> SortByThen<T>(this IOrderedEnumerable<T> list, Func<T, int> keySelector, bool asc = true)
        {
            // Requires a sequence that has already been ordered; the key is applied only among
            // items the earlier sort treats as equal.
            if (asc)
            {
                return list.ThenBy(keySelector, new IntComparer());
            }
            else
            {
                return list.ThenByDescending(keySelector, new IntComparer());
            }
        }

        // 获取下标
        public static int IndexOf(this int[] list, int found) => Array.IndexOf(list, found);

        // 设置存储
        public static IEnumerable<T> Set<T>(this IEnumerable<T> list, Func<T, bool> predicate, T newValue)
        {
            // When nothing matches, newValue is appended at the end.
            if (!list.Any(predicate))
            {
                return list.Concat(new[] { newValue });
            }
            // Only the first match is replaced. With [a,b,c] and b matching, itemIndex is 1 and
            // count is 3, so the result is Take(1), then newValue, then Skip(2): [a,newValue,c].
            var count = list.Count();
            var itemIndex = 0;
            foreach (var item in list)
            {
                if (!predicate(item))
                {
                    itemIndex++;
                    continue;
                }

                if (itemIndex == 0)
                {
                    // A match at position 0 keeps everything after the first element.
                    return new[] { newValue }.Concat(list.Skip(1));
                }
                if (itemIndex + 1 == count)
                {
                    // A match in the last position keeps all earlier elements and puts newValue at
                    // the end.
                    return list.Take(count - 1).Concat(new[] { newValue });
                }
                return list.Take(itemIndex).Concat(new[] { newValue }).Concat(list.Skip(itemIndex + 1));
            }
            return list;
        }

        // 包含
        public static bool Contains<T, Tkey>(this IEnumerable<T> list, Func<T, Tkey> keySelector, Tkey comparer) =>
            list.Select(keySelector).Contains(comparer);

        // 筛选
        public static IEnumerable<T> Clear<T>(this IEnumerable<T> list, Func<T, bool> predicate) => list.Where(predicate);

        // 键值对清理
        public static bool ClearKeyValue(KeyValuePair<string, string> valuePair) =>
            !string.IsNullOrWhiteSpace(valuePair.Value);

        // 比较器
        public static IComparer<string> GetStringComparer(bool ignoreCase) => new StringComparer(ignoreCase);

        /// <summary>
        /// Ordinal equality through string.Equals; the hash is the string's own hash code.
        /// </summary>
        public class StringEqComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return string.Equals(x, y);
            }

            public int GetHashCode(string obj)
            {
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// Comparison goes through String.Compare with the ignoreCase flag, which compares by the
        /// current culture.
        /// </summary>
        public class StringComparer : IComparer<string>
        {
            private bool ignoreCase = false;
            public StringComparer(bool ignoreCase)
            {
                this.ignoreCase = ignoreCase;
            }

            public int Compare(string x, string y)
            {
                return String.Compare(x, y, ignoreCase);
            }
        }

        // 比较器 限定格式
        public class IntComparerByList : IComparer<int>
        {
            /// <summary>
            /// Holds the caller's array as given; the order of its values defines the sort order.
            /// </summary>
            readonly int[] list;
            public IntComparerByList(int[] list)
            {
                this.list = list;
            }

            public int Compare(int x, int y)
            {
                // Values missing from the list get -1 and sort ahead of every listed value in
                // ascending order; two missing values compare as equal.
                var xIndex = list.IndexOf(x);
                var yIndex = list.IndexOf(y);
                return xIndex.CompareTo(yIndex);
            }
        }

        // 比较器
        public class IntComparer : IComparer<int>
        {
            public int Compare(int x, int y)
            {
                return x.CompareTo(y);
            }
        }

        // 比较器
        public class DecimalComparer : IComparer<decimal>
        {
            public int Compare(decimal x, decimal y)
            {
                return x.CompareTo(y);
            }
        }

        //去除空行
        public static IEnumerable<string> RemoveEmptyItems(this IEnumerable<string> list) => list.Where(s => !string.IsNullOrWhiteSpace(s));

        //去除空行
        public static IEnumerable<T> RemoveEmptyItems<T>(this IEnumerable<T> list) => list.Where(s => s != null);

        #region 扩展

        #region "Task扩展到Linq.Enumerable方法.同步用 或 连接使用"

        /// <summary>
        /// Runs the selector for every element at once through the index overload; results keep
        /// source order.
        /// </summary>
        public async static Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this Task<TSource[]> source, Func<TSource, Task<TResult>> selector)
            => await (await source).SelectAsync(async (item, index) => await selector(item));

        /// <summary>
        /// The selector is synchronous, so the result is a lazy Select over the awaited array.
        /// </summary>
        public async static Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this Task<TSource[]> source, Func<TSource, TResult> selector)
        {
            return (await source).Select(item => selector(item));
        }

        public static Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this TSource[] source, Func<TSource, Task<TResult>> selector)
            => source.SelectAsync(async (item, index) => await selector(item));

        public static Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
           => source.SelectAsync(async (item, index) => await selector(item));

        /// <summary>
        /// Select hands each task to Task.WhenAll as soon as it is created, so the work runs
        /// concurrently. WhenAll returns the results in source order and fails if any task fails.
        /// </summary>
        public async static Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, int, Task<TResult>> selector)
        {
            return await Task.WhenAll(source.Select((item, index) => selector(item, index)));
        }
        public async static Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this Task<IEnumerable<TSource>> source, Func<TSource, TResult> selector)
            => (await source).Select(selector);

        public async static Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this Task<IEnumerable<TSource>> source, Func<TSource, int, TResult> selector)
            => (await source).Select(selector);

        /// <summary>
        /// Accepts an ordered sequence so a SortByAsync call can be followed directly by a
        /// projection.
        /// </summary>
        public async static Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this Task<IOrderedEnumerable<TSource>> source, Func<TSource, TResult> selector)
        {
            return (await source).Select(selector);
        }

        /// <summary>
        /// Filters first, so the selector sees only elements that match the predicate.
        /// </summary>
        public static IEnumerable<TResult> SelectBy<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, bool> predicate, Func<TSource, TResult> selector)
        {
            return source.Where(predicate).Select(selector);
        }

        public async static Task<IEnumerable<TSource>> RemoveNullAsync<TSource>(this Task<IEnumerable<TSource>> source)
        {
            return (await source).Where(o => o != null);
        }

        public async static Task<IEnumerable<TSource>> WhereAsync<TSource>(this Task<IEnumerable<TSource>> source, Func<TSource, bool> predicate)
        {
            return (await source).Where(predicate);
        }

        public async static Task<IEnumerable<TSource>> DistinctAsync<TSource>(this Task<IEnumerable<TSource>> sources)
        {
            return (await sources).Distinct();
        }

        public async static Task<TSource[]> ToArrayAsync<TSource>(this Task<IEnumerable<TSource>> sources)
        {
            return (await sources).ToArray();
        }

        public async static Task<IEnumerable<TSource>> AsEnumerableAsync<TSource>(this Task<TSource[]> sources)
        {
            return (await sources).AsEnumerable();
        }

        public async static Task<IEnumerable<TSource>> AsEnumerableAsync<TSource>(this Task<List<TSource>> sources)
        {
            return (await sources).AsEnumerable();
        }

        public async static Task<List<TSource>> ToListAsync<TSource>(this Task<IEnumerable<TSource>> sources)
        {
            return (await sources).ToList();
        }

        public async static Task<ILookup<TKey, TElement>> ToLookupAsync<TSource, TKey, TElement>(this Task<IEnumerable<TSource>> source, Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector)
        {
            return (await source).ToLookup(keySelector, elementSelector);
        }

        /// <summary>
        /// ElementAt throws for an index outside the sequence; use GetElementAt for clamped access.
        /// </summary>
        public async static Task<TSource> GetItemAtAsync<TSource>(this Task<IEnumerable<TSource>> sources, int index)
        {
            return (await sources).ElementAt(index);
        }

        public async static Task<TSource> GetItemAtAsync<TSource>(this Task<List<TSource>> sources, int index)
        {
            return (await sources).ElementAt(index);
        }


        public async static Task<TSource> FirstOrDefaultAsync<TSource>(this Task<IEnumerable<TSource>> sources)
        {
            return (await sources).FirstOrDefault();
        }

        public async static Task<TSource> FirstOrDefaultAsync<TSource>(this Task<List<TSource>> sources)
        {
            return (await sources).FirstOrDefault();
        }
        /// <summary>
        /// Awaits the integer, then compares it with count.
        /// </summary>
        public async static Task<bool> EqualsAsync(this Task<int> sources, int count)
        {
            return (await sources) == count;
        }
        #endregion

        #region "自定义扩展到Linq.Enumerable扩展方法.Merge方法用"

        public static int DistinctCount<TSource, TResult>(this IEnumerable<TSource> sources, Func<TSource, TResult> selector)
        {
            // Counts distinct projected keys, using default equality for TResult.
            return sources.Select(selector).Distinct().Count();
        }

        /// <summary>
        /// The projection is applied only to the winning element, after the loop has finished.
        /// </summary>
        public static TResult Max<TSource, TResult>(this IEnumerable<TSource> list, Func<TSource, decimal> compare,
            Func<TSource, TResult> predicate)
        {
            // With zero or one element the loop is skipped; an empty list returns
            // default(TResult).
            if (list.Count() < 2) return list.Select(predicate).FirstOrDefault();
            var result = list.ElementAt(0);
            var first = true;
            foreach (var item in list)
            {
                if (first)
                {
                    first = false;
                    continue;
                }
                // The comparison is strict, so on ties the earliest element wins; compare is
                // called twice per step.
                if (compare(item) > compare(result))
                {
                    result = item;
                }
            }
            return predicate(result);
        }

        /// <summary>
        /// Uniqueness comes from each item's own DistinctEquality and GetDistinctEqualityHashCode;
        /// the first item of each group is kept.
        /// </summary>
        public static IEnumerable<TSource> DistinctByComparer<TSource>(this IEnumerable<TSource> sources) where TSource : IDistinctEquality<TSource>
        {
            return sources.Distinct(new DistinctEqualityComparer<TSource>());
        }

        /// <summary>
        /// Implementers must return equal hash codes for any two items that DistinctEquality treats
        /// as equal, because Distinct compares only items whose hashes match.
        /// </summary>
        public interface IDistinctEquality<TItem>
        {
            bool DistinctEquality(TItem item);
            int GetDistinctEqualityHashCode();
        }

        internal class DistinctEqualityComparer<TItem> : IEqualityComparer<TItem> where TItem : IDistinctEquality<TItem>
        {
            public bool Equals(TItem x, TItem y)
            {
                // Two nulls are equal, and a null never equals a non-null.
                if (x == null && y == null) return true;
                if (x != null && y != null)
                {
                    return x.DistinctEquality(y);
                }
                return false;
            }

            public int GetHashCode(TItem obj)
            {
                return obj.GetDistinctEqualityHashCode();
            }
        }

        #endregion

        #endregion
    }
}
