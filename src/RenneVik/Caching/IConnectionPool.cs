using StackExchange.Redis;

namespace RenneVik.Caching;

/// <summary>
/// Redis链接池
/// </summary>
public interface IConnectionPool : IDisposable
{
    /// <summary>
    /// 获取实例名
    /// </summary>
    string InstanceName(string type = "");
    /// <summary>
    /// 获取数据库
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    IDatabase GetDatabase(string type = "");

    /// <summary>
    /// 获取数据库
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    Task<IDatabase> GetDatabaseAsync(string type = "", CancellationToken cancellationToken = default);

    /// <summary>
    /// 链接至Redis
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    IConnectionMultiplexer Connect(string type = "");

    /// <summary>
    /// 链接至Redis
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    Task<IConnectionMultiplexer> ConnectAsync(string type = "", CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取区域
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    RedisRegion GetRegion(string type = "");
}
