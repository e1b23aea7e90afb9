namespace net.syreRa.WebApi.Models
{
    /// <summary>事件参数类型</summary>
    public interface IEventData
    {
    }
}
