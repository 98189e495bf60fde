// Stand-in for the CacheManager.Core package (not served by NuGet here): the members RenneVik.Caching calls.
namespace CacheManager.Core;

/// <summary>
/// 缓存项
/// </summary>
public class CacheItem<T>
{
    /// <summary>
    /// 无区域的缓存项
    /// </summary>
    public CacheItem(string key, T value, ExpirationMode expiration, TimeSpan timeout)
        : this(key, null, value, expiration, timeout)
    {
    }

    /// <summary>
    /// 区域内的缓存项
    /// </summary>
    public CacheItem(string key, string region, T value, ExpirationMode expiration, TimeSpan timeout)
    {
        Key = key;
        Region = region;
        Value = value;
        ExpirationMode = expiration;
        ExpirationTimeout = timeout;
    }

    /// <summary>键</summary>
    public string Key { get; }

    /// <summary>区域</summary>
    public string Region { get; }

    /// <summary>值</summary>
    public T Value { get; }

    /// <summary>过期模式</summary>
    public ExpirationMode ExpirationMode { get; }

    /// <summary>过期时间</summary>
    public TimeSpan ExpirationTimeout { get; }
}
