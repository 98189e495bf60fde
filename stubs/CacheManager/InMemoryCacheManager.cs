// Stand-in for the CacheManager.Core package (not served by NuGet here): an in-memory cache manager whose
// one store every ICacheManager<T> of the process shares, as a distributed handle would.
namespace CacheManager.Core;

/// <summary>
/// 进程内缓存管理器
/// </summary>
public class InMemoryCacheManager<T> : ICacheManager<T>
{
    /// <inheritdoc/>
    public bool Exists(string key) => Exists(key, null);

    /// <inheritdoc/>
    public bool Exists(string key, string region)
    {
        lock (CacheStore.Items)
        {
            return CacheStore.Find(region, key) != null;
        }
    }

    /// <inheritdoc/>
    public void Expire(string key, ExpirationMode mode, TimeSpan timeout) => Expire(key, null, mode, timeout);

    /// <inheritdoc/>
    public void Expire(string key, string region, ExpirationMode mode, TimeSpan timeout)
    {
        lock (CacheStore.Items)
        {
            var entry = CacheStore.Find(region, key);
            if (entry != null)
            {
                entry.Mode = mode;
                entry.Timeout = timeout;
                entry.Since = DateTime.UtcNow;
            }
        }
    }

    /// <inheritdoc/>
    public bool Remove(string key) => Remove(key, null);

    /// <inheritdoc/>
    public bool Remove(string key, string region)
    {
        lock (CacheStore.Items)
        {
            return CacheStore.Find(region, key) != null && CacheStore.Items.Remove((region, key));
        }
    }

    /// <inheritdoc/>
    public T Get(string key) => Get(key, null);

    /// <inheritdoc/>
    public T Get(string key, string region)
    {
        lock (CacheStore.Items)
        {
            return CacheStore.Find(region, key)?.Value is T value ? value : default;
        }
    }

    /// <inheritdoc/>
    public void Clear()
    {
        lock (CacheStore.Items)
        {
            CacheStore.Items.Clear();
        }
    }

    /// <inheritdoc/>
    public void ClearRegion(string region)
    {
        lock (CacheStore.Items)
        {
            foreach (var item in CacheStore.Items.Keys.Where(item => item.Region == region).ToList())
            {
                CacheStore.Items.Remove(item);
            }
        }
    }

    /// <inheritdoc/>
    public bool TryGetOrAdd(string key, Func<string, T> valueFactory, out T value)
    {
        value = GetOrAdd(key, null, () => new CacheItem<T>(key, valueFactory(key), ExpirationMode.Default, TimeSpan.Zero)).Value;
        // Always true here, even when the factory gives null; CacheManager's TryGetOrAdd returns
        // false when the factory yields null.
        return true;
    }

    /// <inheritdoc/>
    public bool TryGetOrAdd(string key, string region, Func<string, string, T> valueFactory, out T value)
    {
        value = GetOrAdd(key, region, () => new CacheItem<T>(key, region, valueFactory(key, region), ExpirationMode.Default, TimeSpan.Zero)).Value;
        return true;
    }

    /// <inheritdoc/>
    public bool TryGetOrAdd(string key, Func<string, CacheItem<T>> valueFactory, out CacheItem<T> item)
    {
        item = GetOrAdd(key, null, () => valueFactory(key));
        // Likewise true for a null item, where CacheManager gives false.
        return true;
    }

    /// <inheritdoc/>
    public bool TryGetOrAdd(string key, string region, Func<string, string, CacheItem<T>> valueFactory, out CacheItem<T> item)
    {
        item = GetOrAdd(key, region, () => valueFactory(key, region));
        return true;
    }

    /// <summary>
    /// 共享存储不随管理器释放
    /// </summary>
    public void Dispose()
    {
    }

    private static CacheItem<T> GetOrAdd(string key, string region, Func<CacheItem<T>> create)
    {
        lock (CacheStore.Items)
        {
            var entry = CacheStore.Find(region, key);
            if (entry != null)
            {
                return new CacheItem<T>(key, region, entry.Value is T value ? value : default, entry.Mode, entry.Timeout);
            }

            var item = create();
            CacheStore.Items[(region, key)] = new CacheEntry
            {
                Value = item.Value,
                Mode = item.ExpirationMode,
                Timeout = item.ExpirationTimeout,
                Since = DateTime.UtcNow
            };
            return item;
        }
    }
}

/// <summary>
/// 进程内共享的缓存存储，按区域与键存放
/// </summary>
internal static class CacheStore
{
    internal static readonly Dictionary<(string Region, string Key), CacheEntry> Items = new();

    /// <summary>
    /// 未过期的项；过期的项被移除。Sliding 的项每次被找到时重新计时
    /// </summary>
    internal static CacheEntry Find(string region, string key)
    {
        if (!Items.TryGetValue((region, key), out var entry))
        {
            return null;
        }

        var now = DateTime.UtcNow;
        if ((entry.Mode == ExpirationMode.Absolute || entry.Mode == ExpirationMode.Sliding) && now - entry.Since >= entry.Timeout)
        {
            Items.Remove((region, key));
            return null;
        }

        if (entry.Mode == ExpirationMode.Sliding)
        {
            entry.Since = now;
        }
        return entry;
    }
}

/// <summary>
/// 存储中的一项
/// </summary>
internal sealed class CacheEntry
{
    public object Value { get; set; }
    public ExpirationMode Mode { get; set; }
    public TimeSpan Timeout { get; set; }
    public DateTime Since { get; set; }
}
