/*
 * Implements an in-process event queue. Event<T> binds a handler returning Task<bool> to a name
 * and key, taken either from an IEventService class or given directly.
 * EventQueueBackgroundService<T> registers such an event with EventService in its constructor; the
 * handler wraps incoming data in EventData<T> and starts the background loop when it is idle.
 * ExecuteAsync runs FireAsync on dequeued items, at most MaxThreadCount at once, and exits once
 * the queue and the running work are both empty. It restarts when new data or a retry arrives.
 * Subclasses can persist pending items on stop and restore them after construction.
 */
using Microsoft.Extensions.Logging;
using net.syreRa.WebApi.Models;
using System.Collections.Concurrent;

namespace net.syreRa.WebApi.Repository
{
    internal class Event<T>
    {
        readonly private IEventService service;
        public IEventService Service => service;
        public EventServiceType ServiceType { get; }
        /// <summary>构造 实体类 事件</summary>
        /// <param name="service"></param>
        /// <param name="handler">处理程序</param>
        public Event(
            IEventService service,
            Func<T, Task<bool>> handler
            )
        {
            this.service = service;
            Name = service.Name;
            EventKey = service.EventKey;
            Handler = handler;
            ServiceType = EventServiceType.Class;
            EventDataType = typeof(T);
        }
        /// <summary>构造 函数方式 事件</summary>
        /// <returns></returns>
        public Event(
            string eventName,
            string eventKey,
            Func<T, Task<bool>> handler
            )
        {
            // Function events set no service, so Service stays null for them.
            Name = eventName;
            EventKey = eventKey;
            Handler = handler;
            ServiceType = EventServiceType.Function;
            EventDataType = typeof(T);
        }
        /// <summary>业务数据类型</summary>
        public Type EventDataType { get; private set; }
        public Func<T, Task<bool>> Handler { get; }
        public string Name { get; }
        public string EventKey { get; }
    }
    /// <summary>通用事件数据类</summary>
    /// <typeparam name="T"></typeparam>
    public class EventData<T>
    {
        /// <summary>当前数据</summary>
        public T? Data { get; set; }
        /// <summary>重试次数</summary>
        public int Times { get; set; }
    }
    /// <summary>通用事件一些处理</summary>
    /// <typeparam name="T"></typeparam>
    public abstract class EventQueueBackgroundService<T>
        : Microsoft.Extensions.Hosting.BackgroundService
        , IEventService
    {
        /// <summary>最大线程数</summary>
        readonly private System.Threading.SemaphoreSlim semaphore;
        readonly private ConcurrentQueue<EventData<T>> queue = new ConcurrentQueue<EventData<T>>();
        readonly private ILogger logger;
        /// <summary>事件名称</summary>
        public abstract string Name { get; }
        /// <summary>事件键</summary>
        public abstract string EventKey { get; }
        /// <summary>每次处理数据项，每个队列项处理完，等待的时间，后续连续处理的 等待毫秒数</summary>
        protected virtual int MillisecondsDelay { get; } = 100;
        /// <summary>业务线程数，默认1，业务数据集比较大的 可以修改为适当数值，继承重写这个属性就好</summary>
        public virtual int MaxThreadCount { get; } = 1;
        /// <summary>最大重试次数，继承重写这个属性就好</summary>
        protected virtual int MaxTryCount { get; } = 3;
        /// <summary>业务入口</summary>
        /// <param name="data"></param>
        /// <returns></returns>
        protected abstract Task FireAsync(EventData<T> data);
        protected EventService EventService { get; }
        /// <summary>构造函数，构建线程锁 MaxThreadCount，因为缓存队列Queue 是线程安全的，所以不需要线程锁，根据业务需要 继承时候重新调整</summary>
        /// <param name="eventService"></param>
        /// <param name="logger"></param>
        protected EventQueueBackgroundService(EventService eventService, ILogger logger)
        {
            EventService = eventService;
            this.logger = logger;
            // MaxThreadCount is virtual and read in the base constructor, so an override must not
            // depend on fields assigned in the subclass constructor, which are not yet set.
            semaphore = new SemaphoreSlim(MaxThreadCount, MaxThreadCount);
            // The event handler's return value is Enqueue's result, so an overridden Enqueue can
            // reject data by returning false.
            eventService.On<T>(new Event<T>(this, async (data) =>
            {
                var re = Enqueue(data);
                if (isRunning is false)
                {
                    isRunning = true;
                    // StartAsync is not awaited; the loop runs in the background while the handler
                    // returns.
                    StartAsync(CancellationToken.None);
                }
                return re;
            }));
            // Reloading runs about 100 ms later and is not awaited, so events may be enqueued
            // before the reloaded items.
            Task.Run(async () =>
            {
                await Task.Delay(100);
                logger.LogInformation("[{Name}]加载任务队列...", Name);
                await ReloadQueueAsync();
                logger.LogInformation("[{Name}]加载任务队列完成", Name);
            });
        }

        protected System.Collections.Concurrent.ConcurrentQueue<EventData<T>> Queue => queue;
        protected bool isRunning;
        /// <summary>当前缓存队列处理运行中的线程数量</summary>
        public int ThreadCount => MaxThreadCount - semaphore.CurrentCount;
        /// <summary>当前缓存队列的数据量</summary>
        public int TaskCount => queue.Count;
        protected Microsoft.Extensions.Logging.ILogger Logger => logger;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var tasks = new List<Task>();
            while (!stoppingToken.IsCancellationRequested)
            {
                // Each pass takes one slot. ProcessQueueItemAsync's finally returns it, or the
                // else branch returns it at once when nothing was dequeued.
                await semaphore.WaitAsync(stoppingToken);

                if (queue.TryDequeue(out var data))
                {
                    tasks.Add(ProcessQueueItemAsync(data, stoppingToken));
                }
                else
                {
                    semaphore.Release();
                    // Completed tasks are removed at the end of every pass, so an empty list means
                    // nothing is in flight. Combined with an empty queue, the loop ends.
                    if (tasks.Count == 0)
                    {
                        break;
                    }
                    // Items are still running, so the queue is polled again after
                    // MillisecondsDelay, in case retries or new events arrive.
                    await Task.Delay(MillisecondsDelay, stoppingToken);
                }
                // 处理已完成的任务
                tasks.RemoveAll(t => t.IsCompleted);
            }

            // 收尾：等待所有任务完成
            await Task.WhenAll(tasks.Where(t => !t.IsCompleted));
            // Cleared only after all in-flight items finish, so the event handler and RetryAsync
            // know to start a new run.
            isRunning = false;
            // 退出循环后才入队的数据：重新启动处理
            if (!queue.IsEmpty && isRunning is false)
            {
                isRunning = true;
                StartAsync(CancellationToken.None);
            }
        }

        private async Task ProcessQueueItemAsync(EventData<T> data, CancellationToken cancellationToken)
        {
            try
            {
                await FireAsync(data);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Name}] 处理队列项失败", Name);
                // RetryAsync, including its delay, completes before the finally block runs, so the
                // slot stays occupied while the retry waits.
                await RetryAsync(data);
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>当服务启动时挂载中断的任务</summary>
        public virtual async Task ReloadQueueAsync() => await Task.CompletedTask;
        /// <summary>当服务停止时，如果队列里面有数据，就保存下来，等待下次重启时候读取这些队列任务</summary>
        public virtual async Task SaveQueueAsync() => await Task.CompletedTask;
        /// <summary>
        /// Saving happens only when items remain. base.StopAsync then cancels the token that
        /// ExecuteAsync observes.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("[{Name}]停止监听...", Name);
            if (!queue.IsEmpty)
            {
                logger.LogInformation("[{Name}]保存任务队列", Name);
                await SaveQueueAsync();
            }
            logger.LogInformation("[{Name}]停止监听", Name);
            await base.StopAsync(cancellationToken);
        }
        /// <summary>可以重载Enqueue方法，在外部传递Event的OnEvent的处理方法，在这里入队</summary>
        /// <param name="data"></param>
        protected virtual bool Enqueue(T data)
        {
            // Times starts at 0; only RetryAsync increments it.
            queue.Enqueue(new EventData<T> { Data = data, Times = 0 });
            return true;
        }
        protected async Task RetryAsync(EventData<T> eventData)
        {
            // Example with MaxTryCount 3 and MillisecondsDelay 100: after the first failure Times
            // is 1 and the item waits 100 ms; after the second it waits 200 ms. The third failure
            // reaches 3 and the item is dropped, so FireAsync runs at most three times per item.
            eventData.Times++;
            if (eventData.Times >= MaxTryCount) return;
            await Task.Delay(MillisecondsDelay * eventData.Times);
            // Requeued at the back, behind items that arrived meanwhile.
            queue.Enqueue(eventData);
            if (isRunning is false)
            {
                isRunning = true;
                StartAsync(CancellationToken.None);
            }
        }
    }
}
