/*
 * Checks the configuration helpers without a Redis server. HasCache is matched against the
 * cacheManagers names, and RedisOptions turns semicolon-separated pairs into the comma-separated
 * Redis form. EndPointCollectionComparer compares endpoint lists regardless of order.
 */
using Microsoft.Extensions.DependencyInjection;
using RenneVik.Caching.Options;
using StackExchange.Redis;

namespace RenneVik.Caching.Tests;

public class ConfigurationTests
{
    [Fact]
    public void HasCacheFindsAConfiguredCacheManagerName()
    {
        var configured = Host.Build(new() { ["cacheManagers:0:name"] = "Redis" }).Services;
        // The name match ignores case: Redis is configured and redis is found.
        Assert.True(configured.HasCache("redis"));
        Assert.False(configured.HasCache("memory"));

        // No cacheManagers section at all, or only Redis settings, gives false rather than an
        // error.
        Assert.False(Host.Build(new()).Services.HasCache("redis"));
        Assert.False(Host.Build(Host.Redis).Services.HasCache("redis"));
    }

    [Fact]
    public void RedisOptionsTurnsAnAdoStringIntoTheRedisForm()
    {
        var options = new RedisOptions("Host=127.0.0.1:6379;Db=2;InstanceName=App");

        var parts = options.ConnectionString.Split(',');
        Assert.Equal("127.0.0.1:6379", parts[0]);
        // The defaults follow the host in no fixed order, so they are sorted before comparing; Db
        // and InstanceName are taken out of the string.
        Assert.Equal(new[] { "abortConnect=false", "connectTimeout=15000", "responseTimeout=15000", "syncTimeout=5000" }, parts.Skip(1).Order());
        Assert.Equal(2, options.Db);
        Assert.Equal("App", options.InstanceName);
    }

    [Fact]
    public void RedisOptionsRules()
    {
        // Host wins over Data Source even when Data Source comes first.
        Assert.StartsWith("a:1,", new RedisOptions("Data Source=b:2;Host=a:1").ConnectionString);
        // A full-width semicolon also separates pairs, and a leading part with no name is used as
        // the host.
        Assert.StartsWith("b:2,", new RedisOptions("b:2；Db=1").ConnectionString);
        var renamed = new RedisOptions("a:1;AbortOnConnectFail=true").ConnectionString;
        Assert.Contains("abortConnect=true", renamed);
        Assert.DoesNotContain("AbortOnConnectFail", renamed);
        // AbortOnConnectFail is renamed to abortConnect, but an abortConnect already given wins.
        Assert.Contains("abortConnect=false", new RedisOptions("a:1;abortConnect=false;AbortOnConnectFail=true").ConnectionString);
        // A blank string gives the local default alone, with no defaults appended.
        Assert.Equal("localhost:6379", new RedisOptions(" ").ConnectionString);
        // Equals signs inside a value are kept.
        Assert.Contains("password=abc==", new RedisOptions("a:1;password=abc==").ConnectionString);
    }

    [Fact]
    public void EndPointsInAnotherOrderAreEqual()
    {
        var comparer = new EndPointCollectionComparer();
        var first = ConfigurationOptions.Parse("a:1,b:2").EndPoints;
        var second = ConfigurationOptions.Parse("b:2,a:1").EndPoints;

        Assert.True(comparer.Equals(first, second));
        Assert.Equal(comparer.GetHashCode(first), comparer.GetHashCode(second));
        Assert.False(comparer.Equals(first, ConfigurationOptions.Parse("a:1,c:3").EndPoints));
    }
}
