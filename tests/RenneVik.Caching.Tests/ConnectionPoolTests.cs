/*
 * Exercises IConnectionPool: real reads and writes on the local Redis, and replacement of
 * multiplexers that failed to connect. It also checks instance names built as environment,
 * instance and kind, for example Testing:App:Token from the Testing environment and InstanceName
 * App.
 */
namespace RenneVik.Caching.Tests;

public class ConnectionPoolTests
{
    [Fact]
    public void GetDatabaseWorksOnRedisAndKindsShareOneMultiplexer()
    {
        var pool = Host.Get<IConnectionPool>(Host.Redis);
        var key = "test:" + Guid.NewGuid();

        var database = pool.GetDatabase();
        Assert.True(database.StringSet(key, "value", TimeSpan.FromMinutes(1)));
        Assert.Equal("value", (string?)database.StringGet(key));
        // Without a separate token connection, both kinds get the same multiplexer.
        Assert.Same(pool.Connect("cache"), pool.Connect("token"));
    }

    [Fact]
    public async Task AReplacedDisconnectedMultiplexerIsDisposed()
    {
        // Port 1 has no server, so every connect yields a disconnected multiplexer.
        var pool = Host.Get<IConnectionPool>(new()
        {
            ["CacheOptions:DistributedCache:ConnectionString"] = "127.0.0.1:1,connectTimeout=100,syncTimeout=100",
        });

        var first = pool.Connect();
        var second = await pool.ConnectAsync();
        // Each connect replaces the disconnected multiplexer and disposes the previous one, so
        // after three calls the first two are disposed and Ping on them throws.
        pool.Connect();
        Assert.Throws<ObjectDisposedException>(() => first.GetDatabase().Ping());
        Assert.Throws<ObjectDisposedException>(() => second.GetDatabase().Ping());
    }

    [Fact]
    public void EachKindHasItsOwnInstanceName()
    {
        var pool = Host.Get<IConnectionPool>(Host.Redis);

        Assert.Equal("Testing:App:Token", pool.InstanceName("token"));
        Assert.Equal("Testing:App:Public", pool.InstanceName("public"));
        // Kind names match regardless of case, and an unknown kind or none falls back to Caching.
        Assert.Equal("Testing:App:Lock", pool.InstanceName("Lock"));
        Assert.Equal("Testing:App:Caching", pool.InstanceName("orders"));
        Assert.Equal("Testing:App:Caching", pool.InstanceName());
    }

    [Fact]
    public void RegionRules()
    {
        var token = "Host=127.0.0.1:6379;InstanceName=Token";
        // The TokenConnection's InstanceName is used only when the DistributedCache provider is
        // not Redis: the Redis provider keeps App, while SqlServer switches to Token.
        Assert.Equal("Testing:App:Caching", Host.Get<IConnectionPool>(new(Host.Redis)
        {
            ["CacheOptions:TokenConnection"] = token,
            ["CacheOptions:DistributedCache:ProviderName"] = "Microsoft.Extensions.Caching.Redis",
        }).InstanceName());
        Assert.Equal("Testing:Token:Caching", Host.Get<IConnectionPool>(new(Host.Redis)
        {
            ["CacheOptions:TokenConnection"] = token,
            ["CacheOptions:DistributedCache:ProviderName"] = "SqlServer",
        }).InstanceName());
        // With no instance name configured anywhere, the middle part is VelraTro.
        Assert.Equal("Testing:VelraTro:Caching", Host.Get<IConnectionPool>(new()
        {
            ["CacheOptions:TokenConnection"] = "Host=127.0.0.1:6379",
        }).InstanceName());

        // Options given in the Redis form, even with a space after a comma, are kept in the
        // region's connection string.
        var given = StackExchange.Redis.ConfigurationOptions.Parse(Host.Get<IConnectionPool>(new()
        {
            ["CacheOptions:DistributedCache:ConnectionString"] = "abortConnect=true,127.0.0.1:6379, syncTimeout=1000",
        }).GetRegion().ConnectionString);
        Assert.True(given.AbortOnConnectFail);
        Assert.Equal(1000, given.SyncTimeout);

        // An InstanceName without a ConnectionString gives no region and no instance name.
        var none = Host.Get<IConnectionPool>(new() { ["CacheOptions:DistributedCache:InstanceName"] = "App" });
        Assert.Null(none.GetRegion());
        Assert.Null(none.InstanceName());
    }
}
