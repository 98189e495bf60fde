/*
 * Runs IDistributedLock against the local Redis. It reads lock keys directly through the lock
 * kind's database to check what the lock writes and removes.
 */
using Microsoft.Extensions.DependencyInjection;

namespace RenneVik.Caching.Tests;

public class DistributedLockTests
{
    private readonly IDistributedLock _locks;
    private readonly StackExchange.Redis.IDatabase _database;
    private readonly string _key = "lock-" + Guid.NewGuid();

    public DistributedLockTests()
    {
        var provider = Host.Build(Host.Redis).Provider;
        _locks = provider.GetRequiredService<IDistributedLock>();
        _database = provider.GetRequiredService<IConnectionPool>().GetDatabase("lock");
    }

    [Fact]
    public async Task ASecondTryIsRefusedWhileTheLockIsHeld()
    {
        var held = await _locks.TryAcquireAsync(_key);
        Assert.NotNull(held);
        // Lock keys carry the Testing:App:Lock prefix before the given key.
        Assert.Equal("Testing:App:Lock:" + _key, held.LockKey);
        Assert.Null(await _locks.TryAcquireAsync(_key));

        await held.ReleaseAsync();
        await using var again = await _locks.TryAcquireAsync(_key);
        Assert.NotNull(again);
    }

    [Fact]
    public async Task AcquireTimesOutWhileTheLockIsHeld()
    {
        await using var held = await _locks.AcquireAsync(_key);
        // The 300 ms wait ends in a TimeoutException because the first handle still holds the key.
        await Assert.ThrowsAsync<TimeoutException>(() => _locks.AcquireAsync(_key, TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public async Task ReleaseLeavesAKeyThatAnotherValueHolds()
    {
        var held = await _locks.TryAcquireAsync(_key);
        // Overwriting the key with another value stands for a different holder; Release must leave
        // that key, so the test deletes it itself.
        _database.StringSet(held!.LockKey, "other", TimeSpan.FromMinutes(1));

        held.Release();
        Assert.Equal("other", (string?)_database.StringGet(held.LockKey));
        _database.KeyDelete(held.LockKey);
    }

    [Fact]
    public async Task TheWatchdogKeepsTheLockPastItsExpiry()
    {
        var held = await _locks.TryAcquireAsync(_key, TimeSpan.FromSeconds(3));
        // Five seconds outlasts the three-second expiry, so the key still existing shows it was
        // renewed.
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.True(_database.KeyExists(held!.LockKey));

        await held.DisposeAsync();
        Assert.False(_database.KeyExists(held.LockKey));
        // Disposing again after DisposeAsync must not throw.
        held.Dispose();
    }
}
