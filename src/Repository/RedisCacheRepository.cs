/*
 * Caches values in Redis through a RedisClient and puts keyPrefix before every key. Each set also
 * appends the prefixed key to a list named by the prefix plus __all_keys__. When a dependent is
 * given, it appends the key to a list named by the prefix plus dependent: and the dependent's key.
 * Group removal, clearing and key listing read those lists back. Redis expires the values by the
 * seconds argument.
 */
namespace net.syreRa.Repository
{
    public class RedisCacheRepository(
        global::syreRa.Redis.Extension.RedisClient redisClient
        , string keyPrefix = "cache:"
    ) : ICacheRepository
    {
        private readonly string keyPrefix = keyPrefix;
        public string KeyPrefix => keyPrefix;

        /// <summary>
        /// With the default prefix the list is cache:__all_keys__, and the key user:1 is stored as
        /// cache:user:1.
        /// </summary>
        private readonly string allKeysList = keyPrefix + "__all_keys__";

        public async Task SetAsync<T>(string key, T data, int seconds, ICacheRepository.CacheDependent? dependent = null, bool fireAndForget = false) where T : class, new()
        {
            var prefixedKey = keyPrefix + key;

            // The three writes run on a pool thread, and the caller returns before they finish or
            // fail.
            if (fireAndForget)
            {
                _ = Task.Run(async () =>
                {
                    if (dependent != null)
                        await redisClient.EnqueueAsync(keyPrefix + "dependent:" + dependent.GetKey(), prefixedKey);
                    await redisClient.SetValueAsync(prefixedKey, data, seconds);
                    // Entries are appended, not deduplicated, so setting a key twice lists it
                    // twice.
                    await redisClient.EnqueueAsync(allKeysList, prefixedKey);
                });
            }
            else
            {
                if (dependent != null)
                    await redisClient.EnqueueAsync(keyPrefix + "dependent:" + dependent.GetKey(), prefixedKey);
                await redisClient.SetValueAsync(prefixedKey, data, seconds);
                await redisClient.EnqueueAsync(allKeysList, prefixedKey);
            }
        }

        public async Task<T?> GetAsync<T>(string key) where T : class, new()
        {
            var prefixedKey = keyPrefix + key;
            return await redisClient.GetObjectAsync<T>(prefixedKey);
        }

        public async Task<bool> ExistsAsync(string key)
        {
            var prefixedKey = keyPrefix + key;
            return await redisClient.ExistsAsync(prefixedKey);
        }

        public async Task RemoveAsync(string key)
        {
            var prefixedKey = keyPrefix + key;
            await redisClient.RemoveAsync(prefixedKey);
        }

        public async Task RemoveAsync(ICacheRepository.CacheDependent dependent)
        {
            var depKey = dependent.GetKey();
            // Page 1 with size int.MaxValue reads the whole list at once; the entries are already
            // prefixed, so they are removed directly.
            var pageSet = redisClient.GetList(keyPrefix + "dependent:" + depKey, 1, int.MaxValue);
            foreach (var c in pageSet.Items)
            {
                if (!string.IsNullOrWhiteSpace(c))
                    await redisClient.RemoveAsync(c);
            }
            // The group list itself is deleted after its members.
            await redisClient.RemoveAsync(keyPrefix + "dependent:" + depKey);
        }

        public async Task ClearAsync()
        {
            var pageSet = redisClient.GetList(allKeysList, 1, int.MaxValue);
            foreach (var c in pageSet.Items)
            {
                if (!string.IsNullOrWhiteSpace(c))
                    await redisClient.RemoveAsync(c);
            }
            await redisClient.RemoveAsync(allKeysList);
        }

        public async Task<string[]> GetAllKeysAsync()
        {
            var pageSet = await Task.FromResult(redisClient.GetList(allKeysList, 1, int.MaxValue));
            var keys = new List<string>();
            foreach (var c in pageSet.Items)
            {
                var key = c.ToString();
                // Entries without this prefix are skipped, and the prefix is cut off, so
                // cache:user:1 becomes user:1.
                if (!string.IsNullOrWhiteSpace(key) && key.StartsWith(keyPrefix))
                {
                    keys.Add(key[keyPrefix.Length..]);
                }
            }
            return keys.ToArray();
        }
    }
}
