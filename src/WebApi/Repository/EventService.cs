using System.Collections.Concurrent;

namespace net.syreRa.WebApi.Repository
{
    /// <summary>事件服务，按业务数据类型登记处理程序并发送事件</summary>
    public class EventService
    {
        readonly private ConcurrentDictionary<Type, List<object>> events = new ConcurrentDictionary<Type, List<object>>();

        /// <summary>登记事件处理程序</summary>
        internal void On<T>(Event<T> e)
        {
            var list = events.GetOrAdd(typeof(T), _ => new List<object>());
            lock (list)
            {
                list.Add(e);
            }
        }

        /// <summary>发送事件，交给每个登记了 <typeparamref name="T"/> 的处理程序</summary>
        public async Task EmitAsync<T>(T data)
        {
            if (!events.TryGetValue(typeof(T), out var list)) return;
            Event<T>[] handlers;
            lock (list)
            {
                handlers = list.Cast<Event<T>>().ToArray();
            }
            foreach (var e in handlers)
            {
                await e.Handler(data);
            }
        }
    }
}
