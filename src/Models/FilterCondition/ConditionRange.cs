namespace net.syreRa.Models.FilterCondition
{
    /// <summary>
    /// 条件组合范围
    /// </summary>
    public enum ConditionRange
    {
        /// <summary>
        /// 全部满足（AND）
        /// </summary>
        All,
        /// <summary>
        /// 任一满足（OR）
        /// </summary>
        Any,
    }
}
