namespace RenneVik.Caching.Configuration;

/// <summary>
/// Redis配置
/// </summary>
public class RedisConfiguration
{
    /// <summary>
    /// 分布式缓存
    /// </summary>
    public DistributedConnection DistributedCache { get; set; }

    /// <summary>
    /// 添加Token缓存配置
    /// </summary>
    public string TokenConnection { get; set; }
}
