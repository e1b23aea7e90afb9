/*
 * Turns named date ranges and slice kinds into concrete time bounds and uses them to build keyed
 * statistics through caller-supplied delegates. GetDateRange computes UTC start and end instants
 * from the current clock and a client offset in minutes, and both StatisticsByDateRange variants
 * call it once per requested range before handing the bounds to compute. StatisticsByDateSlice
 * gets slice starts in Unix seconds from GetDatesBySlice, fetches raw data once through collect
 * and groups it per slice with aggregate.
 */
using net.syreRa.Enums;

namespace net.syreRa.Helper
{
    /// <summary>
    /// 日期范围助手类，提供根据日期范围类型计算起止时间的方法，支持按范围和切片进行统计聚合
    /// </summary>
    public static class DateRangeHelper
    {
        /// <summary>
        /// 将日期范围集合转换为每种范围类型对应的统计结果字典，异步版本
        /// </summary>
        public static async Task<Dictionary<DateRangeTypes, T>> StatisticsByDateRangeAsync<T>(
            this IEnumerable<DateRangeTypes>? ranges,
            Func<DateRangeTypes, DateTime?, DateTime?, Task<T>> compute,
            int timezoneOffset = 0 // 进行时区映射
        ) => await DictHelper.ToDictionaryAsync(
            (ranges is null || !ranges.Any()) ? [DateRangeTypes.All] : ranges,
            rangeType => rangeType,
            async rangeType =>
            {
                var range = GetDateRange(rangeType, timezoneOffset);
                // For All, GetDateRange yields null, so compute receives null for both bounds and
                // must treat that as unbounded; duplicate range types make the final dictionary
                // build throw.
                return await compute(rangeType, range?[0], range?[1]);
            });

        /// <summary>
        /// 将日期范围集合转换为每种范围类型对应的统计结果字典
        /// </summary>
        public static Dictionary<DateRangeTypes, T> StatisticsByDateRange<T>(
            this IEnumerable<DateRangeTypes>? ranges,
            Func<DateRangeTypes, DateTime?, DateTime?, T> compute,
            int timezoneOffset = 0 // 进行时区映射
        ) => (ranges is null || !ranges.Any() ? [DateRangeTypes.All] : ranges).ToDictionary(rangeType => rangeType, rangeType =>
        {
            var range = GetDateRange(rangeType, timezoneOffset);
            // Bounds form a half-open interval: the end is the start of the next period, so
            // compute should use start <= t < end.
            return compute(rangeType, range?[0], range?[1]);
        });

        /// <summary>
        /// 根据切片类型和时间区间，生成逐日/逐周/逐月/逐年的统计结果字典
        /// 例如：本周内的每天数据，本月内的每天数据等
        /// </summary>
        public static Dictionary<long, T> StatisticsByDateSlice<T>(
            this DateSliceTypes slice,
            long start,
            long end,
            Func<long, long, Dictionary<long, T>> collect,
            Func<IEnumerable<T>, T> aggregate) // 聚合委托
        {
            Dictionary<long, T> buffer = [];

            long[] slices = [.. slice.GetDatesBySlice(start, end)];

            // collect runs once over the full span; each slice below filters this same dictionary,
            // so work grows with slices times raw entries.
            var raw = collect(start, end);
            for (int i = 0; i < slices.Length; i++)
            {
                // 区间实际时间
                long startSlice = slices[i];
                // The last slice is left open to long.MaxValue, so raw keys beyond end land in it,
                // while keys before the first slice are counted nowhere. Example: Day slices 0,
                // 86400, 172800 give buckets [0,86400), [86400,172800) and [172800,max).
                long endSlice = (i + 1 < slices.Length) ? slices[i + 1] : long.MaxValue;

                // 从原始数据中获取区间内的统计数据并聚合
                buffer[startSlice] = aggregate(
                    raw.Where(t =>
                        t.Key >= startSlice
                        && t.Key < endSlice
                    ).Select(t => t.Value));
            }

            // A slice with no raw entries still gets a key, with aggregate applied to an empty
            // sequence; an empty slice list returns an empty dictionary.
            return buffer;
        }

        /// <summary>
        /// 根据日期范围类型获取统计日期范围。
        /// 每次访问都根据当前时间重新计算，确保基于动态的"今天/本周/本月/本年"范围的统计结果始终是最新的。
        ///
        /// 返回一个 DateTime[]，第一个元素为起始时间，第二个元素为结束时间。
        /// 如果日期范围类型为全部时间，返回 null。
        /// 例如：本月的统计范围是本月第一天到下月第一天。
        /// </summary>
        /// <param name="type">日期范围类型</param>
        /// <param name="timezoneOffset">时区偏移（分钟），UTC时间+偏移量=客户端时间；起止时间按客户端当地的零点计算，以 UTC 返回</param>
        /// <returns>包含起始和结束日期的数组，全部时间返回 null</returns>
        /// <exception cref="ArgumentOutOfRangeException">不支持的范围类型</exception>
        public static DateTime[]? GetDateRange(this DateRangeTypes type, int timezoneOffset = 0)
        {
            var now = DateTime.UtcNow;
            // Shifting by the offset before taking Date finds midnight of the client's own day.
            // Example: UtcNow at 20:00 with offset 480 becomes local 04:00 of the next day, whose
            // midnight converts back to 16:00 UTC.
            var date = now.AddMinutes(timezoneOffset).Date; // 客户端当地的今天 00:00:00
            DateTime[] Utc(DateTime start, DateTime end) => [start.AddMinutes(-timezoneOffset), end.AddMinutes(-timezoneOffset)]; // 当地时间换回 UTC
            switch (type)
            {
                case DateRangeTypes.Today: // 今天：当天 00:00:00 至次日 00:00:00
                    return Utc(date, date.AddDays(1));
                case DateRangeTypes.Yesterday: // 昨天：前一天 00:00:00 至今天 00:00:00
                    return Utc(date.AddDays(-1), date);
                case DateRangeTypes.InWeek: // 本周：本周日 00:00:00 至下周日 00:00:00
                    {
                        // DayOfWeek counts Sunday as 0, so weeks start on Sunday; on a Wednesday
                        // (3) the start moves back three days.
                        var weekStart = date.AddDays(-(int)date.DayOfWeek);
                        return Utc(weekStart, weekStart.AddDays(7));
                    }
                case DateRangeTypes.LastWeek: // 上周：上周日 00:00:00 至本周日 00:00:00
                    {
                        var weekStart = date.AddDays(-(int)date.DayOfWeek);
                        return Utc(weekStart.AddDays(-7), weekStart);
                    }
                case DateRangeTypes.InMonth: // 本月：本月第一天 00:00:00 至下月第一天 00:00:00
                    {
                        // Day is 1-based, so subtracting Day - 1 lands on the first of the month;
                        // adding whole months from there always stays on a first.
                        var monthStart = date.AddDays(1 - date.Day);
                        return Utc(monthStart, monthStart.AddMonths(1));
                    }
                case DateRangeTypes.LastMonth: // 上月：上月第一天 00:00:00 至本月第一天 00:00:00
                    {
                        var monthStart = date.AddDays(1 - date.Day);
                        return Utc(monthStart.AddMonths(-1), monthStart);
                    }
                case DateRangeTypes.InYear: // 本年：当年第一天 00:00:00 至次年第一天 00:00:00
                    {
                        var yearStart = date.AddDays(1 - date.DayOfYear);
                        return Utc(yearStart, yearStart.AddYears(1));
                    }
                case DateRangeTypes.LastYear: // 上年：上年第一天 00:00:00 至当年第一天 00:00:00
                    {
                        var yearStart = date.AddDays(1 - date.DayOfYear);
                        return Utc(yearStart.AddYears(-1), yearStart);
                    }
                case DateRangeTypes.All: // 全部：不设时间范围限制，返回 null
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        /// <summary>
        /// 根据切片类型获取切片集合
        /// </summary>
        public static IEnumerable<long> GetDatesBySlice(this DateSliceTypes type, long start, long end)
        {
            // This is an iterator, so nothing here, including these conversions, runs until the
            // sequence is enumerated.
            var dateStart = start.FromUnixStamp();
            var dateEnd = end.FromUnixStamp();
            switch (type)
            {
                case DateSliceTypes.Day:
                    {
                        // Both ends are inclusive and start's time of day is kept, so start 0 and
                        // end 172800 yield 0, 86400 and 172800; a start after end yields nothing.
                        while (dateStart <= dateEnd)
                        {
                            yield return dateStart.ToUnixStampDateTime();
                            dateStart = dateStart.AddDays(1);
                        }
                    }
                    break;
                case DateSliceTypes.Week:
                    {
                        // Week, month and year slicing always yield start first, even when it is
                        // after end, then step to the next period boundary.
                        yield return dateStart.ToUnixStampDateTime();
                        // 7 - DayOfWeek reaches the next Sunday while keeping start's time of day;
                        // a Sunday start moves a full seven days.
                        dateStart = dateStart.AddDays(7 - (int)dateStart.DayOfWeek);


                        while (dateStart <= dateEnd)
                        {
                            yield return dateStart.ToUnixStampDateTime();
                            dateStart = dateStart.AddDays(7);
                        }
                    }
                    break;
                case DateSliceTypes.Month:
                    {
                        yield return dateStart.ToUnixStampDateTime();
                        // Snaps to the first day of the following month, so the first slice can be
                        // shorter than a month.
                        dateStart = dateStart.AddDays(1 - dateStart.Day).AddMonths(1);
                        while (dateStart <= dateEnd)
                        {
                            yield return dateStart.ToUnixStampDateTime();
                            dateStart = dateStart.AddMonths(1);
                        }
                    }
                    break;
                case DateSliceTypes.Year:
                    {
                        yield return dateStart.ToUnixStampDateTime();
                        dateStart = dateStart.AddDays(1 - dateStart.DayOfYear).AddYears(1);
                        while (dateStart <= dateEnd)
                        {
                            yield return dateStart.ToUnixStampDateTime();
                            dateStart = dateStart.AddYears(1);
                        }
                    }
                    break;
                default:
                    yield break;
            }
        }

    }
}
