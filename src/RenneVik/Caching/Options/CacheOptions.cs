using Furion.ConfigurableOptions;
using Microsoft.Extensions.Configuration;
using RenneVik.Caching.Configuration;

namespace RenneVik.Caching.Options;

/// <summary>
/// 缓存配置选项
/// </summary>
public sealed class CacheOptions : IConfigurableOptions<CacheOptions>
{
    /// <summary>
    /// 分布式缓存
    /// </summary>
    public DistributedConnection DistributedCache { get; set; }

    /// <summary>
    /// 添加Token缓存配置
    /// </summary>
    public string TokenConnection { get; set; }

    /// <summary>
    /// 选项后期配置
    /// </summary>
    /// <param name="options"></param>
    /// <param name="configuration"></param>
    public void PostConfigure(CacheOptions options, IConfiguration configuration)
    {
    }
}
