using CacheManager.Core;

namespace RenneVik.Caching;

/// <summary>
/// 缓存基类
/// </summary>
public abstract class BaseCache : IDisposable
{
    /// <summary>
    /// 是否存在
    /// </summary>
    public abstract bool Exist(string key, CacheType type, string region);

    /// <summary>
    /// 设置过期
    /// </summary>
    public abstract void Expire(string key, CacheType type, string region, ExpirationMode mode, TimeSpan expiration);

    /// <summary>
    /// 移除
    /// </summary>
    public abstract bool Remove(string key, CacheType type, string region);

    /// <summary>
    /// 读取
    /// </summary>
    public abstract TValue Retrieve<TValue>(string key, CacheType type, string region);

    /// <summary>
    /// 存储
    /// </summary>
    public abstract bool Store<TValue>(string key, TValue value, CacheType type, string region, ExpirationMode mode, TimeSpan expiration);

    /// <summary>
    /// 清空
    /// </summary>
    public abstract void Flush(CacheType type, string region);

    /// <summary>
    /// 释放
    /// </summary>
    public abstract void Dispose();
}
