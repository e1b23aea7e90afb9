namespace net.syreRa.Models.FilterCondition
{
    /// <summary>
    /// 查询条件定义，由调用方实现并通过 <see cref="Factory.Add(ICondition)"/> 注册
    /// </summary>
    public interface ICondition
    {
        /// <summary>
        /// 条件名称，对应 <see cref="ConditionItem.Field"/>
        /// </summary>
        string Name { get; }
        /// <summary>
        /// 条件说明
        /// </summary>
        string Description { get; }
        /// <summary>
        /// 是否需要连接其他表
        /// </summary>
        bool MustJoin { get; }
        /// <summary>
        /// 需要连接的表
        /// </summary>
        string JoinTable { get; }
        /// <summary>
        /// Sql中的字段名
        /// </summary>
        string FieldName { get; }
        /// <summary>
        /// 获取连接语句
        /// </summary>
        string GetJoin();
    }
}
