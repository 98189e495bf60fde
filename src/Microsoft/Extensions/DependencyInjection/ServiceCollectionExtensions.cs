using CacheManager.Core;
using Microsoft.Extensions.Configuration;
using RenneVik.Caching;
using System;
using System.Linq;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// 缓存服务注册扩展类
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// 注册缓存服务：连接池、默认缓存与分布式锁（单例）；缓存管理器由调用方注册
    /// </summary>
    /// <param name="services"></param>
    /// <returns></returns>
    public static IServiceCollection AddCaching(this IServiceCollection services)
    {
        services.AddSingleton<IConnectionPool, ConnectionPool>();
        services.AddSingleton<BaseCache, DefaultCache>();
        services.AddSingleton<IDistributedLock, DistributedLock>();
        return services;
    }

    /// <summary>
    /// 是否有指定缓存类型
    /// </summary>
    /// <param name="services"></param>
    /// <param name="typeName"></param>
    /// <returns></returns>
    public static bool HasCache(this IServiceCollection services, string typeName) => HasCache(typeName);

    /// <summary>
    /// True only when a cache manager section is configured and one of its cache configurations has
    /// this name, ignoring case.
    /// </summary>
    private static bool HasCache(string typeName)
    {
        // Cache configurations are read only from a "cacheManagers" section, so without one no name
        // is configured.
        if (HasCacheManager() && Furion.App.Configuration.Exists("cacheManagers"))
        {
            var cacheConfigurations = Furion.App.Configuration.GetCacheConfigurations();

            return cacheConfigurations != null && cacheConfigurations.Any(item =>
             item.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase)
            );
        }
        else
        {
            return false;
        }
    }

    private static bool HasCacheManager()
    {
        // Either the CacheManager "cacheManagers" section or "CacheOptions:DistributedCache"
        // counts as having a cache manager.
        return Furion.App.Configuration.Exists("cacheManagers") || Furion.App.Configuration.Exists("CacheOptions:DistributedCache");
    }
}
