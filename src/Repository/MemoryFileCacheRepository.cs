/*
 * Caches values in two levels: a concurrent in-memory dictionary, plus a JSON file per key in a
 * directory, so a read that misses memory can reload the entry from disk. Each value is stored as
 * JSON text with an absolute UTC expiry, and every read checks that expiry and deserializes again.
 * A timer started in the constructor purges expired memory entries and their files every minute.
 * Dependents group keys so that they can be removed together.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using net.syreRa.Helper;

namespace net.syreRa.Repository;

public class MemoryFileCacheRepository : ICacheRepository
{
    /// <summary>
    /// The stored form, held in memory and written to disk as is; Type records typeof(T) at write
    /// time, but reads deserialize to the caller's T.
    /// </summary>
    private sealed class CacheItem
    {
        public string Data { get; set; } = "";
        public DateTime Expiration { get; set; }
        public string Type { get; set; } = "";
    }

    private readonly string keyPrefix;
    public string KeyPrefix => keyPrefix;

    private readonly ConcurrentDictionary<string, CacheItem> memoryCache = new();
    /// <summary>
    /// Maps "dependent:" plus the dependent key to the cache keys registered under it; it lives
    /// only in memory and is never rebuilt from files.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentBag<string>> dependents = new();
    /// <summary>
    /// Used as a set, since the bool values are never read; entries reloaded from files by GetAsync
    /// are not added back here.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> allKeysSet = new();
    private readonly string cacheDir;
    private readonly Timer cleanupTimer;

    public MemoryFileCacheRepository(string cacheDirectory, string keyPrefix = "memory:")
    {
        this.keyPrefix = keyPrefix;
        cacheDir = cacheDirectory;

        if (!Directory.Exists(cacheDir))
        {
            Directory.CreateDirectory(cacheDir);
        }

        // 定时清理过期缓存
        cleanupTimer = new Timer(CleanupExpiredItems, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public async Task SetAsync<T>(string key, T data, int seconds, ICacheRepository.CacheDependent? dependent = null, bool fireAndForget = false) where T : class, new()
    {
        // With seconds of 60 at 12:00:00 UTC the entry is valid until 12:01:00; zero or negative
        // seconds make it expired at once, so GetAsync returns default.
        var expiration = DateTime.UtcNow.AddSeconds(seconds);
        var item = new CacheItem
        {
            Data = JsonSerializer.Serialize(data),
            Expiration = expiration,
            Type = typeof(T).AssemblyQualifiedName ?? ""
        };

        // Memory is updated before the file is written, so a fire-and-forget write is readable
        // from memory straight away.
        memoryCache[key] = item;
        allKeysSet[key] = true;

        // 保存到文件
        if (fireAndForget)
        {
            // The caller does not wait for this write and never sees an exception it throws.
            _ = Task.Run(() => SaveToFile(key, item));
        }
        else
        {
            await Task.Run(() => SaveToFile(key, item));
        }

        // 依赖关系
        if (dependent != null)
        {
            var depKey = $"dependent:{dependent.GetKey()}";
            dependents.GetOrAdd(depKey, _ => new ConcurrentBag<string>()).Add(key);
        }
    }

    public async Task<T?> GetAsync<T>(string key) where T : class, new()
    {
        // 先从内存获取
        if (memoryCache.TryGetValue(key, out var item))
        {
            // An expired memory entry is left in place and the lookup falls through to the file,
            // which was written with the same expiry.
            if (item.Expiration > DateTime.UtcNow)
            {
                return JsonSerializer.Deserialize<T>(item.Data);
            }
        }

        // 从文件获取
        var fileItem = await Task.Run(() => LoadFromFile(key));
        if (fileItem != null)
        {
            if (fileItem.Expiration > DateTime.UtcNow)
            {
                // 重新加载到内存
                memoryCache[key] = fileItem;
                return JsonSerializer.Deserialize<T>(fileItem.Data);
            }
        }

        // For a reference type T this is null, which is also the result for a missing, expired or
        // unreadable entry.
        return default;
    }

    public async Task<bool> ExistsAsync(string key)
    {
        if (memoryCache.TryGetValue(key, out var item) && item.Expiration > DateTime.UtcNow)
        {
            return true;
        }

        var fileItem = await Task.Run(() => LoadFromFile(key));
        return fileItem != null && fileItem.Expiration > DateTime.UtcNow;
    }

    public async Task RemoveAsync(string key)
    {
        memoryCache.TryRemove(key, out _);
        allKeysSet.TryRemove(key, out _);

        await Task.Run(() => DeleteFile(key));
    }

    public async Task RemoveAsync(ICacheRepository.CacheDependent dependent)
    {
        var depKey = $"dependent:{dependent.GetKey()}";
        // The group is removed before its keys, so a second call for the same dependent finds
        // nothing.
        if (dependents.TryRemove(depKey, out var keys))
        {
            foreach (var key in keys)
            {
                await RemoveAsync(key);
            }
        }
    }

    public async Task ClearAsync()
    {
        memoryCache.Clear();
        dependents.Clear();
        allKeysSet.Clear();

        await Task.Run(() =>
        {
            if (Directory.Exists(cacheDir))
            {
                // Deletes every file in the directory, not only .cache files.
                foreach (var file in Directory.GetFiles(cacheDir))
                {
                    File.Delete(file);
                }
            }
        });
    }

    public Task<string[]> GetAllKeysAsync()
    {
        // Returns a snapshot of the keys set since this instance was created, minus those removed
        // or purged.
        return Task.FromResult(allKeysSet.Keys.ToArray());
    }

    private void CleanupExpiredItems(object? state)
    {
        var now = DateTime.UtcNow;
        var expiredKeys = new List<string>();

        foreach (var kvp in memoryCache)
        {
            // Only memory entries are checked, so files whose key is not in memory are left on
            // disk.
            if (kvp.Value.Expiration <= now)
            {
                expiredKeys.Add(kvp.Key);
            }
        }

        foreach (var key in expiredKeys)
        {
            memoryCache.TryRemove(key, out _);
            allKeysSet.TryRemove(key, out _);
            DeleteFile(key);
        }
    }

    private void SaveToFile(string key, CacheItem item)
    {
        var filePath = GetFilePath(key);
        var json = JsonSerializer.Serialize(item);
        File.WriteAllText(filePath, json);
    }

    private CacheItem? LoadFromFile(string key)
    {
        var filePath = GetFilePath(key);
        if (File.Exists(filePath))
        {
            // A file that cannot be read or parsed is treated as a miss.
            try
            {
                var json = File.ReadAllText(filePath);
                return JsonSerializer.Deserialize<CacheItem>(json);
            }
            catch
            {
            }
        }
        return null;
    }

    private void DeleteFile(string key)
    {
        var filePath = GetFilePath(key);
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    private string GetFilePath(string key)
    {
        // The file is named by the MD5 of the key, the same in every process, so a restart reads it back.
        var hash = key.MD5Encrypt();
        return Path.Combine(cacheDir, $"{hash}.cache");
    }
}
