/*
 * 替身（stand-in）：本项目作者自己的 Redis 包 syreRa.Redis.Extension 无法获取，这里只写出库里调用到的成员，
 * 基于 StackExchange.Redis 连接真实的 Redis 服务器。第一次使用时才连接，所以没有 Redis 时主机也能启动。
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace syreRa.Redis.Extension
{
    /// <summary>Redis 连接设置</summary>
    public class RedisSettings
    {
        /// <summary>StackExchange.Redis 格式的连接字符串，例如 127.0.0.1:6379</summary>
        public string ConnectionString { get; set; } = "127.0.0.1:6379";
    }

    /// <summary>列表的一页</summary>
    public class PageSet
    {
        public string[] Items { get; set; } = [];
    }

    /// <summary>Redis 客户端</summary>
    public class RedisClient
    {
        private readonly Lazy<ConnectionMultiplexer> connection;

        public RedisClient(IOptions<RedisSettings> settings)
        {
            var options = ConfigurationOptions.Parse(settings.Value.ConnectionString);
            options.AbortOnConnectFail = false;
            connection = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(options));
        }

        public IDatabase Database => connection.Value.GetDatabase();

        public Task<long> IncrementAsync(string key, long by) => Database.StringIncrementAsync(key, by);

        public async Task<RedisValue> GetValueAsync(string key, RedisValue dv)
        {
            var value = await Database.StringGetAsync(key);
            return value.IsNull ? dv : value;
        }

        public Task<bool> SetValueAsync(string key, RedisValue value) => Database.StringSetAsync(key, value);

        public Task<bool> SetValueAsync<T>(string key, T data, int seconds)
            => Database.StringSetAsync(key, JsonSerializer.Serialize(data), TimeSpan.FromSeconds(seconds));

        public async Task<long> EnqueueAsync(string key, RedisValue value, int? expirySeconds = null)
        {
            var length = await Database.ListRightPushAsync(key, value);
            if (expirySeconds != null)
            {
                await Database.KeyExpireAsync(key, TimeSpan.FromSeconds(expirySeconds.Value));
            }
            return length;
        }

        public async Task<T?> GetObjectAsync<T>(string key)
        {
            var value = await Database.StringGetAsync(key);
            return value.IsNullOrEmpty ? default : JsonSerializer.Deserialize<T>(value.ToString());
        }

        public Task<bool> ExistsAsync(string key) => Database.KeyExistsAsync(key);

        public Task<bool> RemoveAsync(string key) => Database.KeyDeleteAsync(key);

        /// <summary>按页读取列表，页码从1开始</summary>
        public PageSet GetList(string key, int page, int pageSize)
        {
            long start = (Math.Max(page, 1) - 1L) * pageSize;
            var values = Database.ListRange(key, start, start + pageSize - 1);
            return new PageSet { Items = values.Select(v => v.ToString()).ToArray() };
        }
    }
}
