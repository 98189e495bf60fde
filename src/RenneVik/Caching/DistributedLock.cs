/*
 * Takes Redis locks by setting a unique value under a prefixed key, with an expiry, only when the
 * key is absent. TryAcquireAsync tries once and returns null when the key is held. AcquireAsync
 * retries every 100 ms until the wait timeout passes and then throws TimeoutException. Both use
 * the pool's "Lock" database and prefix, and on success they wrap the database, key, value and
 * expiry in a DistributedLockHandle whose watchdog is started before it is returned.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
 
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenneVik.Caching;

/// <summary>
/// 分布式锁实现
/// </summary>
public class DistributedLock : IDistributedLock
{
    private readonly ILogger _logger;
    private readonly IServiceProvider _service;
    private readonly IConnectionPool _connection;
    private readonly string _instanceName;

    public DistributedLock(IServiceProvider service)
    {
        _service = service;
        _connection = service.GetRequiredService<IConnectionPool>();
        _logger = service.GetRequiredService<ILogger<DistributedLock>>();
        // Computed once: with instance name "Production:App:Lock", the key "orders" becomes
        // "Production:App:Lock:orders"; without an instance name the prefix is a lone colon,
        // giving ":orders".
        _instanceName = (_connection.InstanceName("Lock") ?? string.Empty).Trim(':') + ":";
    }

    /// <summary>
    /// 尝试获取分布式锁（不阻塞，立即返回）
    /// 使用Redis的SET NX EX命令（原子操作）
    /// </summary>
    public async Task<IDistributedLockHandle?> TryAcquireAsync(
        string lockKey,
        TimeSpan? expiry = null,
        CancellationToken cancellationToken = default)
    {
        var fullKey = _instanceName + lockKey;
        var value = Guid.NewGuid().ToString("N"); // 唯一标识符（避免误释放其他实例的锁）
        // The expiry defaults to 30 seconds and is passed on to the handle together with the
        // database the lock was taken on.
        var expiryTime = expiry ?? TimeSpan.FromSeconds(30);

        var database = await _connection.GetDatabaseAsync("Lock",cancellationToken);

        // 尝试获取锁：SET key value NX EX expirySeconds
        // NX（Not eXists）：只在键不存在时设置
        // EX（EXpire）：设置过期时间
        var lockAcquired = await database.StringSetAsync(
            fullKey,
            value,
            expiryTime,
            When.NotExists, // NX
            CommandFlags.None);

        if (!lockAcquired)
        {
            return null; // 锁已被其他进程持有
        }

        // 锁获取成功，启动看门狗
        var lockHandle = new DistributedLockHandle(database, fullKey, value, expiryTime, _logger);
        lockHandle.StartWatchdog();
        return lockHandle;
    }

    /// <summary>
    /// 获取分布式锁（带超时等待）
    /// 如果锁已被占用，会循环重试直到获取成功或超时
    /// </summary>
    public async Task<IDistributedLockHandle> AcquireAsync(
        string lockKey,
        TimeSpan? waitTimeout = null,
        TimeSpan? expiry = null,
        CancellationToken cancellationToken = default)
    {
        var fullKey = _instanceName + lockKey;
        // One value serves every attempt, so a key this call manages to set holds the same value
        // that its handle receives.
        var value = Guid.NewGuid().ToString("N");
        var expiryTime = expiry ?? TimeSpan.FromSeconds(30);
        var timeout = waitTimeout ?? TimeSpan.FromSeconds(30);

        var startTime = DateTime.UtcNow;
        var retryDelay = TimeSpan.FromMilliseconds(100); // 重试间隔

        var database = await _connection.GetDatabaseAsync("Lock", cancellationToken);
        // 循环重试直到获取锁或超时
        while (DateTime.UtcNow - startTime < timeout)
        {
            // Cancellation is checked before each attempt, and Task.Delay also throws when the
            // token fires during the wait.
            cancellationToken.ThrowIfCancellationRequested();

            var lockAcquired = await database.StringSetAsync(
                fullKey,
                value,
                expiryTime,
                When.NotExists,
                CommandFlags.None);

            if (lockAcquired)
            {
                // 锁获取成功，启动看门狗
                var lockHandle = new DistributedLockHandle(database, fullKey, value, expiryTime, _logger);
                lockHandle.StartWatchdog();
                return lockHandle;
            }

            // 锁被占用，等待一段时间后重试
            await Task.Delay(retryDelay, cancellationToken);
        }

        // 超时未获取到锁
        throw new TimeoutException($"获取锁 '{lockKey}' 超时（等待 {timeout.TotalSeconds} 秒）");
    }
}
