namespace RenneVik.Caching;

/// <summary>
/// 分布式锁的句柄
/// </summary>
public interface IDistributedLockHandle : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// 锁的 Key
    /// </summary>
    string LockKey { get; }

    /// <summary>
    /// 释放锁
    /// </summary>
    void Release();

    /// <summary>
    /// 释放锁
    /// </summary>
    Task ReleaseAsync();
}
