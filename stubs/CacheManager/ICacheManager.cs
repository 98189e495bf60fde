// Stand-in for the CacheManager.Core package (not served by NuGet here): the members RenneVik.Caching calls.
namespace CacheManager.Core;

/// <summary>
/// 缓存管理器
/// </summary>
public interface ICacheManager<T> : IDisposable
{
    /// <summary>键是否存在</summary>
    bool Exists(string key);

    /// <summary>区域内的键是否存在</summary>
    bool Exists(string key, string region);

    /// <summary>设置过期</summary>
    void Expire(string key, ExpirationMode mode, TimeSpan timeout);

    /// <summary>设置区域内键的过期</summary>
    void Expire(string key, string region, ExpirationMode mode, TimeSpan timeout);

    /// <summary>移除</summary>
    bool Remove(string key);

    /// <summary>移除区域内的键</summary>
    bool Remove(string key, string region);

    /// <summary>读取</summary>
    T Get(string key);

    /// <summary>读取区域内的键</summary>
    T Get(string key, string region);

    /// <summary>清空</summary>
    void Clear();

    /// <summary>清空区域</summary>
    void ClearRegion(string region);

    /// <summary>读取，不存在时加入工厂给出的值</summary>
    bool TryGetOrAdd(string key, Func<string, T> valueFactory, out T value);

    /// <summary>读取区域内的键，不存在时加入工厂给出的值</summary>
    bool TryGetOrAdd(string key, string region, Func<string, string, T> valueFactory, out T value);

    /// <summary>读取，不存在时加入工厂给出的缓存项</summary>
    bool TryGetOrAdd(string key, Func<string, CacheItem<T>> valueFactory, out CacheItem<T> item);

    /// <summary>读取区域内的键，不存在时加入工厂给出的缓存项</summary>
    bool TryGetOrAdd(string key, string region, Func<string, string, CacheItem<T>> valueFactory, out CacheItem<T> item);
}
