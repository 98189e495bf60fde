// Stand-in for the CacheManager.Core package (not served by NuGet here): the members RenneVik.Caching calls.
using Microsoft.Extensions.Configuration;

namespace CacheManager.Core;

/// <summary>
/// 一个缓存管理器的配置
/// </summary>
public class CacheConfiguration
{
    /// <summary>名称</summary>
    public string Name { get; set; }
}

/// <summary>
/// 从配置读取缓存管理器
/// </summary>
public static class CacheConfigurationExtensions
{
    /// <summary>
    /// "cacheManagers" 下每个子节一项，名称取自其 "name"；没有该配置节时抛出异常
    /// </summary>
    public static IEnumerable<CacheConfiguration> GetCacheConfigurations(this IConfiguration configuration)
    {
        var section = configuration.GetSection("cacheManagers");
        if (!section.Exists())
        {
            throw new InvalidOperationException("No 'cacheManagers' section found in the configuration.");
        }
        return section.GetChildren().Select(item => new CacheConfiguration { Name = item["name"] }).ToList();
    }
}
