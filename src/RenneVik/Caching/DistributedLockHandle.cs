using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace RenneVik.Caching;

/// <summary>
/// 分布式锁的句柄
/// </summary>
public class DistributedLockHandle : IDistributedLockHandle, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Redis 数据库
    /// </summary>
    private readonly IDatabase _database;

    /// <summary>
    /// 锁的 Key
    /// </summary>
    private readonly string _key;

    /// <summary>
    /// 锁的值
    /// </summary>
    private readonly string _value;

    /// <summary>
    /// 锁的过期时间
    /// </summary>
    private readonly TimeSpan _expiry;

    /// <summary>
    /// 日志记录器
    /// </summary>
    private readonly ILogger? _logger;

    /// <summary>
    /// 看门狗定时器
    /// </summary>
    private Timer? _watchdogTimer;

    /// <summary>
    /// 是否已释放
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 释放锁的 Lua 脚本
    /// </summary>
    private const string RELEASE_SCRIPT = @"
            if redis.call('get', KEYS[1]) == ARGV[1] then
                return redis.call('del', KEYS[1])
            else
                return 0
            end";

    /// <summary>
    /// 续期锁的 Lua 脚本
    /// </summary>
    private const string RENEW_SCRIPT = @"
            if redis.call('get', KEYS[1]) == ARGV[1] then
                return redis.call('pexpire', KEYS[1], ARGV[2])
            else
                return 0
            end";
    /// <summary>
    /// 锁的 Key
    /// </summary>
    public string LockKey => _key;
    /// <summary>
    /// 关闭信号量
    /// </summary>
    private readonly SemaphoreSlim _releaseSemaphore = new(1, 1);
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="database">Redis 数据库</param>
    /// <param name="key">锁的 Key</param>
    /// <param name="value">锁的值</param>
    /// <param name="expiry">过期时间</param>
    /// <param name="logger">日志记录器</param>
    public DistributedLockHandle(
        IDatabase database,
        string key,
        string value,
        TimeSpan expiry,
        ILogger? logger)
    {
        _database = database;
        _key = key;
        _value = value;
        _expiry = expiry;
        _logger = logger;
    }

    /// <summary>
    /// 启动看门狗
    /// </summary>
    public void StartWatchdog()
    {
        if (_disposed)
        {
            return;
        }

        // The watchdog renews at a third of the expiry, so with a 30 s expiry it fires every 10 s
        // and two renewals can fail before the key lapses.
        var renewInterval = TimeSpan.FromMilliseconds(_expiry.TotalMilliseconds / 3);
        // The callback is async void through the timer delegate, so exceptions must be caught
        // inside RenewLockAsync or they would escape onto the thread pool.
        _watchdogTimer = new Timer(
            async _ => await RenewLockAsync(),
            null,
            renewInterval,
            renewInterval);
    }

    /// <summary>
    /// 续期锁
    /// </summary>
    private async Task RenewLockAsync()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            // The Lua script checks the owner value and resets the TTL in one atomic step, so a
            // lock that expired and was taken by another holder is never extended.
            var result = await _database.ScriptEvaluateAsync(
                RENEW_SCRIPT,
                new RedisKey[] { _key },
                new RedisValue[] { _value, (long)_expiry.TotalMilliseconds });

            // A zero or null reply means the key is gone or held under another value; renewing
            // further would be pointless, so the watchdog stops itself.
            if (result.IsNull || (long)result == 0)
            {
                _logger?.LogWarning("锁 {Key} 续期失败，可能已被释放", _key);
                await StopWatchdogAsync();
                return;
            }
            _logger?.LogDebug("锁 {Key} 续期成功，延长 {Expiry} 毫秒", _key, _expiry.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "锁 {Key} 续期发生异常", _key);
        }
    }

    /// <summary>
    /// 停止看门狗
    /// </summary>
    private async Task StopWatchdogAsync()
    {
        // The field is taken and cleared in one step, so the timer thread and a release never both
        // dispose the timer or find it null between check and use.
        var watchdogTimer = Interlocked.Exchange(ref _watchdogTimer, null);
        if (watchdogTimer != null)
        {
            // The timer is disposed before the release script runs so that no renewal can
            // re-extend the key after it has been deleted.
            await watchdogTimer.DisposeAsync();
        }
    }

    /// <summary>
    /// 释放锁
    /// </summary>
    public void Release()
    {
        // The semaphore serializes Release and ReleaseAsync so that concurrent callers run the
        // release script at most once; a released handle returns before it, so a second Dispose
        // does not wait on the disposed semaphore.
        if (_disposed)
        {
            return;
        }
        _releaseSemaphore.Wait();
        try
        {
            if (_disposed)
            {
                return;
            }

            StopWatchdogAsync().GetAwaiter().GetResult();
            // The release script deletes only when the stored value still matches, so a handle
            // whose lock expired and was re-acquired elsewhere cannot delete the other holder's
            // lock.
            _database.ScriptEvaluate(
                RELEASE_SCRIPT,
                new RedisKey[] { _key },
                new RedisValue[] { _value });
            _disposed = true;
        }
        finally
        {
            _releaseSemaphore.Release();
        }
    }

    /// <summary>
    /// 释放锁
    /// </summary>
    public async Task ReleaseAsync()
    {
        if (_disposed)
        {
            return;
        }
        await _releaseSemaphore.WaitAsync();
        try
        {
            if (_disposed)
            {
                return;
            }

            await StopWatchdogAsync();
            await _database.ScriptEvaluateAsync(
                RELEASE_SCRIPT,
                new RedisKey[] { _key },
                new RedisValue[] { _value });
            _disposed = true;
        }
        finally
        {
            _releaseSemaphore.Release();
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        Release();
        // The semaphore is disposed after Release; Release, ReleaseAsync or Dispose on a disposed
        // handle then return quietly, since the lock is already released.
        _releaseSemaphore.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 异步释放资源
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await ReleaseAsync();
        _releaseSemaphore.Dispose();
        GC.SuppressFinalize(this);
    }
}
