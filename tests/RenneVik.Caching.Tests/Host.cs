using CacheManager.Core;
using Furion;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneVik.Caching.Tests;

/// <summary>
/// Builds the library as a back end does: in-memory settings, Inject(), AddCaching() and the
/// CacheManager stand-in, in the "Testing" environment.
/// </summary>
internal static class Host
{
    /// <summary>Settings of a Redis DistributedCache on the server that .ci/run starts.</summary>
    public static Dictionary<string, string?> Redis => new()
    {
        ["CacheOptions:DistributedCache:ConnectionString"] = "127.0.0.1:6379",
        ["CacheOptions:DistributedCache:InstanceName"] = "App",
    };

    public static (IServiceCollection Services, IServiceProvider Provider) Build(Dictionary<string, string?> settings)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Testing" });
        builder.Configuration.AddInMemoryCollection(settings);
        builder.Inject();
        builder.Services.AddCaching();
        builder.Services.AddSingleton(typeof(ICacheManager<>), typeof(InMemoryCacheManager<>));
        return (builder.Services, builder.Build().Services);
    }

    public static T Get<T>(Dictionary<string, string?> settings) where T : notnull => Build(settings).Provider.GetRequiredService<T>();
}
