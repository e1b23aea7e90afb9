namespace net.syreRa.Repository
{
    /// <summary>
    /// 缓存仓储
    /// </summary>
    public interface ICacheRepository
    {
        /// <summary>
        /// 键前缀
        /// </summary>
        string KeyPrefix { get; }

        /// <summary>
        /// 设置缓存，<paramref name="dependent"/> 不为空时登记到依赖分组，可以整组移除
        /// </summary>
        Task SetAsync<T>(string key, T data, int seconds, CacheDependent? dependent = null, bool fireAndForget = false) where T : class, new();

        /// <summary>
        /// 获取缓存，不存在或已过期时返回 null
        /// </summary>
        Task<T?> GetAsync<T>(string key) where T : class, new();

        /// <summary>
        /// 缓存是否存在
        /// </summary>
        Task<bool> ExistsAsync(string key);

        /// <summary>
        /// 移除缓存
        /// </summary>
        Task RemoveAsync(string key);

        /// <summary>
        /// 移除依赖分组中的所有缓存
        /// </summary>
        Task RemoveAsync(CacheDependent dependent);

        /// <summary>
        /// 清空缓存
        /// </summary>
        Task ClearAsync();

        /// <summary>
        /// 获取所有的键
        /// </summary>
        Task<string[]> GetAllKeysAsync();

        /// <summary>
        /// 缓存依赖
        /// </summary>
        /// <param name="key">依赖键</param>
        public class CacheDependent(string key)
        {
            /// <summary>
            /// 获取依赖键
            /// </summary>
            public string GetKey() => key;
        }
    }
}
