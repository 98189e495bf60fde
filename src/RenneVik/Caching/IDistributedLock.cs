namespace RenneVik.Caching;

/// <summary>
/// 分布式锁
/// </summary>
public interface IDistributedLock
{
    /// <summary>
    /// 尝试获取分布式锁（不阻塞，立即返回），锁被占用时返回 null
    /// </summary>
    Task<IDistributedLockHandle?> TryAcquireAsync(string lockKey, TimeSpan? expiry = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取分布式锁（带超时等待），超时抛出 <see cref="TimeoutException"/>
    /// </summary>
    Task<IDistributedLockHandle> AcquireAsync(string lockKey, TimeSpan? waitTimeout = null, TimeSpan? expiry = null, CancellationToken cancellationToken = default);
}
