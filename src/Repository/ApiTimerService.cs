/*
 * Handles queued API timing events one at a time and keeps per-endpoint statistics in Redis: a
 * call count, the smallest and largest elapsed milliseconds seen, and a daily list of the raw
 * events as JSON. The base queue service hands each event to FireAsync. Every key for an endpoint
 * shares one stem built from its service, controller and action.
 */
namespace net.syreRa.Repository
{
    /// <summary>
    /// API訪問統計服務
    /// </summary>
    public class ApiTimerService : WebApi.Repository.EventQueueBackgroundService<WebApi.Filters.ApiTimerFilter.EventData>
    {
        private readonly global::syreRa.Redis.Extension.RedisClient redisClient;

        public ApiTimerService(
            global::syreRa.Redis.Extension.RedisClient redisClient
            , WebApi.Repository.EventService eventService
            , Microsoft.Extensions.Logging.ILogger<WebApi.Filters.ApiTimerFilter> logger
        ) : base(eventService, logger)
        {
            this.redisClient = redisClient;
        }

        public override string Name => "ApiLogger";

        public override string EventKey => "ApiLogger";

        protected override int MillisecondsDelay => 0;

        protected override async System.Threading.Tasks.Task FireAsync(WebApi.Repository.EventData<WebApi.Filters.ApiTimerFilter.EventData> eventData)
        {
            var eData = eventData.Data;

            // For service S, controller C and action A, the keys are API-LOGS:S:C:A:COUNT, :MINI,
            // :MAX and :LIST: plus the UTC date, so each UTC day gets its own list.
            string apikey = $"API-LOGS:{eData.Service}:{eData.Controller}:{eData.Action}";
            string miniKey = apikey + ":MINI";
            string maxKey = apikey + ":MAX";
            string listKey = apikey + ":LIST:" + DateTime.UtcNow.ToString("yyyy-MM-dd");

            // 統計請求数
            await redisClient.IncrementAsync(apikey + ":COUNT", 1);

            // 統計最小值
            double miniVal = (double)await redisClient.GetValueAsync(miniKey, (StackExchange.Redis.RedisValue)double.MaxValue);
            // The double.MaxValue default means the first event for an endpoint always becomes the
            // minimum.
            if (miniVal > eData.Elapsed.TotalMilliseconds)
            {
                await redisClient.SetValueAsync(miniKey, (StackExchange.Redis.RedisValue)eData.Elapsed.TotalMilliseconds);
            }

            // 統計最大值
            double maxVal = (double)await redisClient.GetValueAsync(maxKey, (StackExchange.Redis.RedisValue)double.MinValue);
            // In the same way, double.MinValue makes the first event the maximum; both values are
            // kept in milliseconds.
            if (maxVal < eData.Elapsed.TotalMilliseconds)
            {
                await redisClient.SetValueAsync(maxKey, (StackExchange.Redis.RedisValue)eData.Elapsed.TotalMilliseconds);
            }

            // 統計列表
            await redisClient.EnqueueAsync(listKey, Helper.JsonHelper.ToJson(eData), 26208000);
        }
    }
}
