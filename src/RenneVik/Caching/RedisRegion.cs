using StackExchange.Redis;

namespace RenneVik.Caching;

/// <summary>
/// 表示 Redis 配置区域。
/// </summary>
public class RedisRegion
{
    /// <summary>获取或设置实例名称。</summary>
    public string? InstanceName { get; set; }
    /// <summary>获取或设置端点集合。</summary>
    public EndPointCollection? EndPoints { get; set; }
    /// <summary>获取或设置连接字符串。</summary>
    public string? ConnectionString { get; set; }
}
