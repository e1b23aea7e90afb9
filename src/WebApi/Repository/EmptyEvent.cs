using net.syreRa.WebApi.Models;

namespace net.syreRa.WebApi.Repository
{
    /// <summary>空事件参数类型</summary>
    public class EmptyEvent : IEventData
    {
    }
}
