/*
 * Takes a key and a value from the arguments and builds a web host with the caching services and
 * an in-memory CacheManager. It then prints a store, read, exist and remove round trip in the
 * example region. Last it shows that a held lock refuses a second try until it is released.
 */
using CacheManager.Core;
using Furion;
using RenneVik.Caching;

// 用法：dotnet run --project example -- <key> <value>
if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <key> <value>");
    // Exit code 1 when the key or the value is missing.
    return 1;
}
var key = args[0];
var value = args[1];

var builder = WebApplication.CreateBuilder(args);
builder.Inject();
builder.Services.AddCaching();
builder.Services.AddSingleton(typeof(ICacheManager<>), typeof(InMemoryCacheManager<>));
var app = builder.Build();

var pool = app.Services.GetRequiredService<IConnectionPool>();
var cache = app.Services.GetRequiredService<BaseCache>();
var locks = app.Services.GetRequiredService<IDistributedLock>();

Console.WriteLine($"HasCache(redis): {builder.Services.HasCache("redis")}");
Console.WriteLine($"Region cache: {pool.InstanceName("cache")}");
Console.WriteLine($"Region token: {pool.InstanceName("token")}");
// Default mode with a zero timeout is accepted, while Sliding or Absolute with zero would throw.
Console.WriteLine($"Store {key}={value}: {cache.Store(key, value, CacheType.Cache, "example", ExpirationMode.Default, TimeSpan.Zero)}");
Console.WriteLine($"Retrieve {key}: {cache.Retrieve<string>(key, CacheType.Cache, "example")}");
Console.WriteLine($"Exist {key}: {cache.Exist(key, CacheType.Cache, "example")}");
Console.WriteLine($"Remove {key}: {cache.Remove(key, CacheType.Cache, "example")}");
Console.WriteLine($"Exist {key}: {cache.Exist(key, CacheType.Cache, "example")}");

var held = await locks.TryAcquireAsync(key);
Console.WriteLine($"Lock {held?.LockKey}: acquired {held != null}");
// The first handle still holds the key, so this gives null.
var second = await locks.TryAcquireAsync(key);
Console.WriteLine($"Second try while held: acquired {second != null}");
await held!.ReleaseAsync();
Console.WriteLine("Lock released");
// Waits up to five seconds, and await using releases the lock when the program ends.
await using var again = await locks.AcquireAsync(key, TimeSpan.FromSeconds(5));
Console.WriteLine($"Acquire {again.LockKey}: acquired again");
return 0;
