/*
 * Implements BaseCache over CacheManager, resolving an ICacheManager for the value type from the
 * service provider on each call. Every operation first turns the cache type and the caller's
 * region into a full region name through GetRegion. GetRegion prefixes the pool's instance name
 * for the "token" kind when the type is Token, and for "cache" otherwise; an empty result selects
 * the manager overloads that take no region. Store and Retrieve use the manager for the value
 * type, while Exist, Expire, Remove and Flush use the manager for object. Store replaces an
 * existing entry by removing it before adding, and Retrieve turns any exception into a logged
 * miss.
 */
using CacheManager.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RenneVik.Caching.Options;

namespace RenneVik.Caching;

public class DefaultCache : BaseCache
{
    private readonly ILogger _logger;
    private readonly IServiceProvider _service;
    private readonly IConnectionPool _connection;

    private readonly LazyConcurrentDictionary<Type, object> _cacheManagers = new LazyConcurrentDictionary<Type, object>();

    public DefaultCache(IServiceProvider service)
    {
        _service = service;
        // The pool supplies the instance names used as region prefixes.
        _connection = service.GetRequiredService<IConnectionPool>();
        _logger = service.GetRequiredService<ILogger<DefaultCache>>();
    }

    public override bool Exist(string key, CacheType type, string region)
    {
        region = GetRegion(type, region);
        if (!string.IsNullOrWhiteSpace(region))
        {
            return this.CacheManager.Exists(key, region);
        }
        else
        {
            return this.CacheManager.Exists(key);
        }
    }

    public override void Expire(string key, CacheType type, string region, CacheManager.Core.ExpirationMode mode, TimeSpan expiration)
    {
        region = GetRegion(type, region);
        if (string.IsNullOrWhiteSpace(region))
        {
            this.CacheManager.Expire(key, mode, expiration);
        }
        else
        {
            this.CacheManager.Expire(key, region, mode, expiration);
        }
    }

    public override bool Remove(string key, CacheType type, string region)
    {
        region = GetRegion(type, region);
        // A blank key means clear: the whole cache when there is no region, or only that region
        // when there is one. A failure while clearing is logged and returns false, while errors
        // from removing a single key propagate to the caller.
        if (string.IsNullOrWhiteSpace(key))
        {
            bool updated = false;
            try
            {
                if (string.IsNullOrWhiteSpace(region))
                {
                    this.CacheManager.Clear();
                }
                else
                {
                    this.CacheManager.ClearRegion(region);
                }
                updated = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Remove cache error for key: {Key}, type: {Type}, region: {Region}", key, type, region);
                updated = false;
            }
            return updated;
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(region))
            {
                return this.CacheManager.Remove(key, region);
            }
            else
            {
                return this.CacheManager.Remove(key);
            }
        }
    }

    public override TValue Retrieve<TValue>(string key, CacheType type, string region)
    {
        region = GetRegion(type, region);
        TValue value;
        try
        {
            // Any exception, including one from a manager that is not registered, is logged and
            // gives default(TValue), so callers cannot tell an error from a miss.
            value = string.IsNullOrWhiteSpace(region) ? this.GetCacheManager<TValue>().Get(key) : this.GetCacheManager<TValue>().Get(key, region);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Retrieve cache error for key: {Key}, type: {Type}, region: {Region}", key, type, region);
            value = default(TValue);
        }
        return value;
    }

    public override bool Store<TValue>(string key, TValue value, CacheType type, string region, CacheManager.Core.ExpirationMode mode, TimeSpan expiration)
    {
        // A default value, such as null or 0, is not stored and still counts as success; an entry the
        // key already holds is removed, so readers get the default and not the old value.
        if (EqualityComparer<TValue>.Default.Equals(value, default(TValue)))
        {
            region = GetRegion(type, region);
            if (string.IsNullOrWhiteSpace(region))
            {
                this.GetCacheManager<TValue>().Remove(key);
            }
            else
            {
                this.GetCacheManager<TValue>().Remove(key, region);
            }
            return true;
        }
        bool updated = false;

        // Only Default or None may be combined with a zero expiration; for example, Absolute with
        // TimeSpan.Zero throws before anything is written.
        if (expiration == TimeSpan.Zero)
        {
            if (mode == global::CacheManager.Core.ExpirationMode.Sliding || mode == global::CacheManager.Core.ExpirationMode.Absolute)
            {
                throw new ArgumentOutOfRangeException("mode",
                    L.Get("ExpirationMode_OutOfRange", "过期时间为零时，过期模式只允许设置为 Default、None"));
            }
        }

        CacheManager.Core.ICacheManager<TValue> cacheManager = this.GetCacheManager<TValue>();

        region = GetRegion(type, region);

        // Default mode stores the bare value, so no mode or expiration from this call is attached
        // to the entry.
        if (mode == global::CacheManager.Core.ExpirationMode.Default)
        {
            #region 设置为永不过期
            TValue _value;
            if (string.IsNullOrWhiteSpace(region))
            {
                // TryGetOrAdd only adds when the key is absent, so an existing entry is removed
                // first; if that removal returns false, nothing is written and the method returns
                // false.
                if (cacheManager.Exists(key))
                {
                    if (cacheManager.Remove(key))
                    {
                        cacheManager.TryGetOrAdd(key, k => value, out _value);
                        updated = true;
                    }
                }
                else
                {
                    cacheManager.TryGetOrAdd(key, k => value, out _value);
                    updated = true;
                }
            }
            else
            {
                if (cacheManager.Exists(key, region))
                {
                    if (cacheManager.Remove(key, region))
                    {
                        cacheManager.TryGetOrAdd(key, region, (k, r) => value, out _value);
                        updated = true;
                    }
                }
                else
                {
                    cacheManager.TryGetOrAdd(key, region, (k, r) => value, out _value);
                    updated = true;
                }
            }
            #endregion
        }
        else
        {
            #region 设置缓存存储
            CacheManager.Core.CacheItem<TValue> item = null;

            if (string.IsNullOrWhiteSpace(region))
            {
                // The item carries the requested mode and expiration, for example Sliding with ten
                // minutes.
                item = new CacheManager.Core.CacheItem<TValue>(key, value, mode, expiration);

                if (cacheManager.Exists(key))
                {
                    if (cacheManager.Remove(key))
                    {
                        // The out argument overwrites item with the entry the cache holds
                        // afterwards; the value is not used further.
                        cacheManager.TryGetOrAdd(key, k => item, out item);
                        updated = true;
                    }
                }
                else
                {
                    cacheManager.TryGetOrAdd(key, k => item, out item);
                    updated = true;
                }
            }
            else
            {
                item = new CacheManager.Core.CacheItem<TValue>(key, region, value, mode, expiration);

                if (cacheManager.Exists(key, region))
                {
                    if (cacheManager.Remove(key, region))
                    {
                        cacheManager.TryGetOrAdd(key, region, (k, r) => item, out item);
                        updated = true;
                    }
                }
                else
                {
                    cacheManager.TryGetOrAdd(key, region, (k, r) => item, out item);
                    updated = true;
                }
            }
            #endregion
        }

        return updated;
    }

    public override void Flush(CacheType type, string region)
    {
        region = GetRegion(type, region);
        if (string.IsNullOrWhiteSpace(region))
        {
            this.CacheManager.Clear();
        }
        else
        {
            this.CacheManager.ClearRegion(region);
        }
    }

    /// <summary>
    /// Disposes only the values in _cacheManagers that implement IDisposable; the managers resolved
    /// through GetCacheManager are not touched here.
    /// </summary>
    public override void Dispose()
    {
        if (_cacheManagers != null)
        {
            foreach (var item in _cacheManagers.Items)
            {
                if (item.Value is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            _cacheManagers.Clear();
        }
    }

    private CacheManager.Core.ICacheManager<T> GetCacheManager<T>()
    {

        // GetService returns null when no manager for T is registered; the result is not cached,
        // so every call resolves it again.
        return _service.GetService<CacheManager.Core.ICacheManager<T>>();
    }

    /// <summary>
    /// The manager for object, used by the operations that have no value type.
    /// </summary>
    private CacheManager.Core.ICacheManager<object> CacheManager { get { return GetCacheManager<object>(); } }

    /// <summary>
    /// 获取缓存区域名称
    /// </summary>
    /// <param name="type"></param>
    /// <param name="region"></param>
    /// <returns></returns>
    private string GetRegion(CacheType type, string region)
    {
        string hostRedisRegion = string.Empty;

        // Only Token uses the "token" kind; every other cache type shares the "cache" prefix.
        if (type == CacheType.Token)
        {
            hostRedisRegion = _connection.InstanceName("token");
        }
        else
        {
            hostRedisRegion = _connection.InstanceName("cache");
        }
        if (!string.IsNullOrWhiteSpace(hostRedisRegion))
        {
            // Dots and colons at both ends of each part are removed, so the join below puts
            // exactly one colon between them.
            hostRedisRegion = hostRedisRegion.Trim('.', ':');
        }
        if (!string.IsNullOrWhiteSpace(region))
        {
            region = region.Trim('.', ':');
        }
        // If the caller's region already starts with the prefix and a separator, it is stripped, e.g.
        // prefix "Dev:App:Caching" with region "Dev:App:Caching:users" gives "Dev:App:Caching:users",
        // not a doubled prefix, while "Dev:App:CachingUsers" is kept whole.
        if (!string.IsNullOrWhiteSpace(hostRedisRegion) && !string.IsNullOrWhiteSpace(region) && region.StartsWith(hostRedisRegion, StringComparison.OrdinalIgnoreCase)
            && (region.Length == hostRedisRegion.Length || region[hostRedisRegion.Length] is '.' or ':'))
        {
            region = region.Substring(hostRedisRegion.Length, region.Length - hostRedisRegion.Length).Trim('.', ':');
        }
        // For example, prefix "Dev:App:Token" with no region gives "Dev:App:Token", and with
        // region "users" it gives "Dev:App:Token:users". With no prefix, "users" stays "users",
        // and when both are empty the result is "", which selects the overloads without a region.
        return $"{hostRedisRegion}:{region}".Trim(':');
    }
}
