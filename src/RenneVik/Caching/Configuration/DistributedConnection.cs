namespace RenneVik.Caching.Configuration;

/// <summary>
/// 分布式缓存配置
/// </summary>
public class DistributedConnection
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DistributedConnection"/> class.
    /// </summary>
    public DistributedConnection()
    {
        // This sets the same value the bool default already gives, so a missing configuration
        // entry means connection failures do not abort.
        AbortOnConnectFail = false;
    }

    /// <summary>
    /// 连接字符串
    /// </summary>
    public string ConnectionString { get; set; }

    /// <summary>
    /// 连接失败时是否中止
    /// </summary>
    public bool AbortOnConnectFail { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    public string ProviderName { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    public string InstanceName { get; set; }
}
