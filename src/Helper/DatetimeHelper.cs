/*
 * Conversions for DateTime values: day rounding in a fixed hour offset, replacing hour, minute and
 * second fields, lenient reading from objects, client time-zone strings, and Unix timestamps.
 * FixUtcDay shifts by timeZone hours, truncates to the date and shifts back, so with the default 8
 * an input of 20:00 UTC yields 16:00 UTC the same day, or 16:00 the next UTC day when end is true.
 * Time-zone strings are accepted as ±HH:mm or as a signed minute count, two shared compiled
 * regexes decide which, and the minute form is read with the opposite sign.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace net.syreRa.Helper
{
    /// <summary>
    /// 日期时间助手类，提供日期时间的获取与修改，时区转换，时间戳转换等方法
    /// </summary>
    public static class DatetimeHelper
    {


        /// <summary>
        /// 对UTC时区的日期进行按日归整
        /// 特殊处理默认类型
        /// 如果没有设定时区则进行中国标准时区修改
        /// </summary>
        public static DateTime FixUtcDay(this DateTime dateTime, bool end = false, int timeZone = 8)
            => !end
                ? dateTime.AddHours(timeZone).Date.AddHours(-timeZone)
                : dateTime.AddHours(timeZone).Date.AddDays(1).AddHours(-timeZone);

        /// <summary>
        /// 设置datetime对象的时分秒
        /// 对hours应用范围处理
        /// </summary>
        public static DateTime SetTime(this DateTime dateTime, int hours, int minutes, int seconds)
            => dateTime.SetHours(hours).SetMinutes(minutes).SetSeconds(seconds);


        /// <summary>
        /// 设置datetime对象的小时数
        /// 对hours应用范围处理
        /// </summary>
        public static DateTime SetHours(this DateTime dateTime, int hours)
        {
            // C# remainder keeps the dividend's sign, so 30 becomes 6 and -30 becomes -6; values
            // within ±24 pass unchanged.
            hours = (hours > 24 || hours < -24) ? hours % 24 : hours;
            // Negatives wrap into the day: -6 becomes 18 and -24 becomes 0, while 24 stays and the
            // next line moves to midnight of the following day.
            hours = hours < 0 ? (24 + hours) : hours;
            // Adding the difference from the current hour keeps the date, minutes, seconds and
            // Kind; hour 10 set to 18 adds 8 hours.
            return dateTime.AddHours(hours - dateTime.Hour);
        }

        /// <summary>
        /// 设置datetime对象的分钟数
        /// 对minutes应用范围处理
        /// </summary>
        public static DateTime SetMinutes(this DateTime dateTime, int minutes)
        {
            // Same wrapping with 60: 75 becomes 15 and -15 becomes 45, but 60 is kept and rolls
            // into the next hour, which in SetTime changes the hour that SetHours just set.
            minutes = (minutes > 60 || minutes < -60) ? minutes % 60 : minutes;
            minutes = minutes < 0 ? (60 + minutes) : minutes;
            return dateTime.AddMinutes(minutes - dateTime.Minute);
        }

        /// <summary>
        /// 设置datetime对象的秒数
        /// 对seconds应用范围处理
        /// </summary>
        public static DateTime SetSeconds(this DateTime dateTime, int seconds)
        {
            seconds = (seconds > 60 || seconds < -60) ? seconds % 60 : seconds;
            seconds = seconds < 0 ? (60 + seconds) : seconds;
            return dateTime.AddSeconds(seconds - dateTime.Second);
        }

        /// <summary>
        /// 从 object 安全转换为 DateTime，支持 DateTime、字符串和 Ticks 格式，转换失败返回默认值
        /// </summary>
        public static DateTime GetDateTime(this object? data, DateTime dv)
        {
            // DBNull, as returned for empty database fields, falls back to dv just like null.
            if (data is null || data is DBNull) return dv;

            if (data is DateTime dataAsDateTime)
                return dataAsDateTime;

            // Parsing uses the current culture, so the same string can succeed or fail depending
            // on the thread's culture settings.
            if (data is string dataAsString)
                return DateTime.TryParse(dataAsString, out var v) ? v : dv;

            // Only a boxed long is read as ticks; an int or other numeric type falls through to
            // dv, and 0L gives DateTime.MinValue with an unspecified Kind.
            if (data is long ticks && ticks <= DateTime.MaxValue.Ticks && ticks >= DateTime.MinValue.Ticks)
                return new DateTime(ticks);

            return dv;
        }

        #region 校验时区

        /// <summary>
        /// Exactly two digits each for hours and minutes with no range check, so "+99:99" also
        /// matches.
        /// </summary>
        static readonly Regex regTimeZone = new(@"^([+-])(\d{2}):(\d{2})$", RegexOptions.Compiled);
        /// <summary>
        /// A sign followed by any number of digits, read as a minute count.
        /// </summary>
        static readonly Regex regTimeZoneMinutes = new(@"^([+-])(\d+)$", RegexOptions.Compiled);

        /// <summary>
        /// 校验客户端时区标识是否有效
        /// 有效时区类型:+/-09:00、+/-9
        /// </summary>
        public static bool IsValidTimeZone(string? v)
            => (!string.IsNullOrWhiteSpace(v)
                && (regTimeZone.IsMatch(v) || regTimeZoneMinutes.IsMatch(v)));

        /// <summary>
        /// 将客户端的时区标记转换为 Offset（有效值范围：-24:00 至 +24:00。）
        /// 正：端的时间是 UTC 时间的正偏移，UTC时间+偏移量=客户端时间
        /// 负：客户端的时间是 UTC 时间的负偏移，UTC时间 - 偏移量 = 客户端时间
        /// </summary>
        public static int GetTimeZoneOffsetMinutes(string? offsetStr)
        {
            // The input is not validated here and a null string makes Regex.Match throw, so null
            // must be ruled out beforehand, for example with IsValidTimeZone.
            var hourFormatMatch = regTimeZone.Match(offsetStr!);
            if (hourFormatMatch.Success)
            {
                 // 小时格式
                int sign = hourFormatMatch.Groups[1].Value == "-" ? -1 : 1;
                // Hours times 60 plus minutes with the sign applied: "+05:30" gives 330 and
                // "-08:00" gives -480.
                return (sign * (NumericHelper.GetInt(hourFormatMatch.Groups[2].Value, 0) * 60 + NumericHelper.GetInt(hourFormatMatch.Groups[3].Value, 0)));
            }

            // Falls back to the minute form, whose sign is inverted: "-480" gives +480, the same
            // as "+08:00", and "+60" gives -60.
            hourFormatMatch = regTimeZoneMinutes.Match(offsetStr!);
            return (hourFormatMatch.Groups[1].Value == "-" ? 1 : -1) * NumericHelper.GetInt(hourFormatMatch.Groups[2].Value, 0);
        }

        /// <summary>
        /// 将客户端的时区标记转换为 Offset（有效值范围：-24:00 至 +24:00。）
        /// 如果无效，返回 false
        /// 正：端的时间是 UTC 时间的正偏移，UTC时间+偏移量=客户端时间
        /// 负：客户端的时间是 UTC 时间的负偏移，UTC时间 - 偏移量 = 客户端时间
        /// </summary>
        public static bool TryGetTimeZoneOffset(this string? offsetStr, [NotNullWhen(true)] out int? minutes)
        {
            minutes = null;
            // Validation first means a null or unrecognised string returns false with minutes left
            // null.
            if (!IsValidTimeZone(offsetStr)) return false;

            var hourFormatMatch = regTimeZone.Match(offsetStr!);
            if (hourFormatMatch.Success) // 小时格式
            {
                int sign = hourFormatMatch.Groups[1].Value == "-" ? -1 : 1;
                minutes = (sign * (NumericHelper.GetInt(hourFormatMatch.Groups[2].Value, 0) * 60 + NumericHelper.GetInt(hourFormatMatch.Groups[3].Value, 0)));
                // minutes was just assigned an int, so HasValue is always true here and a matched
                // hour form returns true.
                return minutes.HasValue;
            }

            hourFormatMatch = regTimeZoneMinutes.Match(offsetStr!);
            minutes = (hourFormatMatch.Groups[1].Value == "-" ? 1 : -1) * NumericHelper.GetInt(hourFormatMatch.Groups[2].Value, 0);
            return minutes.HasValue;
            // 分钟格式
        }

        /// <summary>
        /// 将客户端的时区标记转换为 TimeSpan（有效值范围：-24:00 至 +24:00。）
        /// 如果无效，返回 false
        /// 正：端的时间是 UTC 时间的正偏移，UTC时间+偏移量=客户端时间
        /// 负：客户端的时间是 UTC 时间的负偏移，UTC时间 - 偏移量 = 客户端时间
        /// </summary>
        public static bool TryGetTimeZoneOffset(this string? offsetStr, out TimeSpan offset)
        {
            offset = default;
            if (!IsValidTimeZone(offsetStr)) return false;

            var hourFormatMatch = regTimeZone.Match(offsetStr!);
            if (hourFormatMatch.Success) // 小时格式
            {
                int sign = hourFormatMatch.Groups[1].Value == "-" ? -1 : 1;
                int minutes = (sign * (NumericHelper.GetInt(hourFormatMatch.Groups[2].Value, 0) * 60 + NumericHelper.GetInt(hourFormatMatch.Groups[3].Value, 0)));
                offset = TimeSpan.FromMinutes(minutes);
                return true;
            }

            hourFormatMatch = regTimeZoneMinutes.Match(offsetStr!);
            offset = TimeSpan.FromMinutes((hourFormatMatch.Groups[1].Value == "-" ? 1 : -1) * NumericHelper.GetInt(hourFormatMatch.Groups[2].Value, 0));
            return true;
            // 分钟格式
        }


        /// <summary>
        /// 将分钟格式的客户端时区转换为标准时间格式（±HH:mm），标准格式原样返回
        /// </summary>
        public static string FixTimeZone(string offsetStr)
        {
            if (regTimeZone.IsMatch(offsetStr)) return offsetStr;

            // Any string not in hour form is read as the minute form without further checks.
            var hourFormatMatch = regTimeZoneMinutes.Match(offsetStr!);
            int tzm = (hourFormatMatch.Groups[1].Value == "-" ? 1 : -1) * NumericHelper.GetInt(hourFormatMatch.Groups[2].Value, 0);
            int tzmAbs = Math.Abs(tzm);
            // Splits the absolute minutes into two-digit hours and minutes: tzm -330 gives
            // "-05:30", 480 gives "+08:00" and zero gives "+00:00".
            return $"{(tzm < 0 ? "-" : "+")}{tzmAbs / 60:00}:{tzmAbs % 60:00}";
        }

        #endregion


        #region 反序列化
        /// <summary>
        /// UNIX 时间戳的基准起点（1970 年 1 月 1 日 00:00:00 UTC)
        /// </summary>
        public static readonly DateTime UNIX_EPOCH = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        #region 秒级时间戳
        /// <summary>
        /// 获取当前 UTC 时间的 Unix 时间戳（秒级）
        /// </summary>
        public static long GetUnixTimestampSeconds() => DateTime.UtcNow.ToUnixStampDateTime();

        /// <summary>
        /// 获取当前 UTC 时间的 Unix 时间戳（毫秒级）
        /// </summary>
        public static long GetUnixTimestampMilliseconds() => DateTime.UtcNow.ToUnixTimestampMilliseconds();

        /// <summary>
        /// 将 DateTime 转换为秒级 Unix 时间戳（会自动转换为 UTC 时间）
        /// </summary>
        /// <param name="dateTime">要转换的 DateTime（建议使用 DateTimeKind.Utc）</param>
        public static long ToUnixStampDateTime(this DateTime dateTime)
            => (long)(dateTime.ToUniversalTime() - UNIX_EPOCH).TotalSeconds;

        /// <summary>
        /// 将 DateTime 转换为毫秒级 Unix 时间戳（会自动转换为 UTC 时间）
        /// </summary>
        /// <param name="dateTime">要转换的 DateTime（建议使用 DateTimeKind.Utc）</param>
        public static long ToUnixTimestampMilliseconds(this DateTime dateTime)
            => (long)(dateTime.ToUniversalTime() - UNIX_EPOCH).TotalMilliseconds;

        /// <summary>
        /// 将秒级 Unix 时间戳转换为 UTC DateTime
        /// </summary>
        /// <param name="timestamp">秒级 Unix 时间戳</param>
        public static DateTime FromUnixStamp(this long? timestamp) => timestamp is not null
            ? UNIX_EPOCH.Add(TimeSpan.FromSeconds(timestamp.Value))
            : default;

        /// <summary>
        /// 将秒级 Unix 时间戳转换为 UTC DateTime
        /// </summary>
        /// <param name="timestamp">秒级 Unix 时间戳</param>
        public static DateTime FromUnixStamp(this long timestamp)
            => UNIX_EPOCH.Add(TimeSpan.FromSeconds(timestamp));
        #endregion
        #endregion

    }
}
