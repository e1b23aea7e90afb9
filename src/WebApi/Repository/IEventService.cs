namespace net.syreRa.WebApi.Repository
{
    /// <summary>事件服务</summary>
    public interface IEventService
    {
        /// <summary>事件名称</summary>
        string Name { get; }
        /// <summary>事件键</summary>
        string EventKey { get; }
    }

    /// <summary>事件服务类型</summary>
    public enum EventServiceType
    {
        /// <summary>实体类</summary>
        Class,
        /// <summary>函数</summary>
        Function,
    }
}
