/*
 * Runs BaseCache against the process-wide in-memory CacheManager store. Each test instance gets a
 * fresh GUID key and region, so tests don't see each other's entries. The tests cover the round
 * trip, the null and expiration rules and clearing a region.
 */
using CacheManager.Core;

namespace RenneVik.Caching.Tests;

public class DefaultCacheTests
{
    private readonly BaseCache _cache = Host.Get<BaseCache>(Host.Redis);
    private readonly string _key = "key-" + Guid.NewGuid();
    private readonly string _region = "region-" + Guid.NewGuid();

    [Fact]
    public void StoreRetrieveExistRemove()
    {
        Assert.True(_cache.Store(_key, "value", CacheType.Cache, _region, ExpirationMode.Default, TimeSpan.Zero));
        Assert.Equal("value", _cache.Retrieve<string>(_key, CacheType.Cache, _region));
        Assert.True(_cache.Exist(_key, CacheType.Cache, _region));
        // Token entries live apart from Cache entries, so the same key and region are absent
        // there.
        Assert.False(_cache.Exist(_key, CacheType.Token, _region));

        Assert.True(_cache.Remove(_key, CacheType.Cache, _region));
        Assert.False(_cache.Exist(_key, CacheType.Cache, _region));
    }

    [Fact]
    public void StoreRules()
    {
        // Storing null reports success but creates nothing; over an existing value it removes that
        // value, so Retrieve then gives null.
        Assert.True(_cache.Store<string>(_key, null, CacheType.Cache, _region, ExpirationMode.Default, TimeSpan.Zero));
        Assert.False(_cache.Exist(_key, CacheType.Cache, _region));
        _cache.Store(_key, "value", CacheType.Cache, _region, ExpirationMode.Default, TimeSpan.Zero);
        Assert.True(_cache.Store<string>(_key, null, CacheType.Cache, _region, ExpirationMode.Default, TimeSpan.Zero));
        Assert.Null(_cache.Retrieve<string>(_key, CacheType.Cache, _region));

        // Sliding and Absolute need a positive timeout, and zero is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => _cache.Store(_key, "value", CacheType.Cache, _region, ExpirationMode.Sliding, TimeSpan.Zero));
        Assert.Throws<ArgumentOutOfRangeException>(() => _cache.Store(_key, "value", CacheType.Cache, _region, ExpirationMode.Absolute, TimeSpan.Zero));

        Assert.True(_cache.Store(_key, "value", CacheType.Cache, _region, ExpirationMode.Absolute, TimeSpan.FromMilliseconds(200)));
        // The region is prefixed with Testing:App:Caching, and a region that already carries that
        // prefix is not prefixed again, so both names reach the same entry.
        Assert.True(_cache.Exist(_key, CacheType.Cache, "Testing:App:Caching:" + _region));
        // 400 ms is twice the 200 ms lifetime, so the entry has expired by the next check.
        Thread.Sleep(400);
        Assert.False(_cache.Exist(_key, CacheType.Cache, _region));
    }

    [Fact]
    public void BlankKeyRemoveAndFlushClearTheRegion()
    {
        var other = "other-" + Guid.NewGuid();
        _cache.Store(_key, "value", CacheType.Cache, _region, ExpirationMode.None, TimeSpan.Zero);
        _cache.Store(_key, "value", CacheType.Cache, other, ExpirationMode.None, TimeSpan.Zero);

        // A blank key removes the whole region and leaves other regions alone.
        Assert.True(_cache.Remove(" ", CacheType.Cache, _region));
        Assert.False(_cache.Exist(_key, CacheType.Cache, _region));
        Assert.True(_cache.Exist(_key, CacheType.Cache, other));

        _cache.Flush(CacheType.Cache, other);
        Assert.False(_cache.Exist(_key, CacheType.Cache, other));
    }
}
