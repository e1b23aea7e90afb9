namespace net.syreRa.Enums
{
    /// <summary>
    /// 日期切片类型
    /// </summary>
    public enum DateSliceTypes
    {
        /// <summary>逐日</summary>
        Day,
        /// <summary>逐周</summary>
        Week,
        /// <summary>逐月</summary>
        Month,
        /// <summary>逐年</summary>
        Year,
    }
}
