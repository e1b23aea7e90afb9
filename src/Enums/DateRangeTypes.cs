namespace net.syreRa.Enums
{
    /// <summary>
    /// 日期范围类型
    /// </summary>
    public enum DateRangeTypes
    {
        /// <summary>全部</summary>
        All,
        /// <summary>今天</summary>
        Today,
        /// <summary>昨天</summary>
        Yesterday,
        /// <summary>本周</summary>
        InWeek,
        /// <summary>上周</summary>
        LastWeek,
        /// <summary>本月</summary>
        InMonth,
        /// <summary>上月</summary>
        LastMonth,
        /// <summary>本年</summary>
        InYear,
        /// <summary>上年</summary>
        LastYear,
    }
}
