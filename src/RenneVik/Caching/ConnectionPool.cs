/*
 * Keeps one Redis connection multiplexer per set of server endpoints and hands out databases and
 * key prefixes per cache kind, such as "cache", "token" or "lock". GetRegion turns the
 * CacheOptions section into a RedisRegion for a kind, holding the connection string, its endpoints
 * and a colon-joined instance name. GetConnectionMultiplexer reuses or creates the multiplexer for
 * those endpoints. Connect and ConnectAsync check that it is connected and bind an IDatabase for
 * the kind, replacing a disconnected multiplexer while holding a single semaphore. GetDatabase and
 * GetDatabaseAsync read the bound database after connecting, and the three dictionaries are shared
 * state filled lazily and emptied by Dispose.
 */
using Furion;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenneVik.Caching.Options;

namespace RenneVik.Caching;

/// <summary>
/// 缓存连接池
/// </summary>
public class ConnectionPool : IConnectionPool, IDisposable
{
    /// <summary>
    /// Created on the first read of EndPointCollectionComparer, which happens when the first pool
    /// instance initialises _connections.
    /// </summary>
    private static EndPointCollectionComparer _endPointCollectionComparer;

    /// <summary>
    /// Keyed by endpoint collection through the shared comparer, so kinds whose connection strings
    /// name the same servers, as that comparer judges them, share one multiplexer; Dispose sets
    /// this field to null.
    /// </summary>
    private volatile ConcurrentDictionary<StackExchange.Redis.EndPointCollection, StackExchange.Redis.ConnectionMultiplexer> _connections = new ConcurrentDictionary<StackExchange.Redis.EndPointCollection, StackExchange.Redis.ConnectionMultiplexer>(EndPointCollectionComparer);
    /// <summary>
    /// One semaphore for every kind and endpoint set, so only one caller at a time may create or
    /// replace a multiplexer and rebind databases.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Holds a region per kind name as given, compared case-sensitively, so "Lock" and "lock" are
    /// separate entries; a null region is stored too, so a kind without a connection string is not
    /// looked up again.
    /// </summary>
    private readonly ConcurrentDictionary<string, RedisRegion> _cachingTypes = new ConcurrentDictionary<string, RedisRegion>();
    /// <summary>
    /// Holds the database bound per kind; Connect replaces an entry whose multiplexer differs from
    /// the current one for its endpoints.
    /// </summary>
    private readonly ConcurrentDictionary<string, StackExchange.Redis.IDatabase> _databases = new ConcurrentDictionary<string, StackExchange.Redis.IDatabase>();

    private readonly CacheOptions _cacheOptions;

    private readonly IWebHostEnvironment _environment;
    public ConnectionPool(IWebHostEnvironment env)
    {
        // The options object is read once and kept; when it is null, every region and multiplexer
        // lookup in this class yields null.
        _cacheOptions = App.GetConfig<CacheOptions>("CacheOptions", true);
        _environment = env;
    }

    /// <summary>
    /// 获取数据库
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public StackExchange.Redis.IDatabase GetDatabase(string type = "")
    {
        // A blank kind means "cache", the same default every public method here applies.
        if (string.IsNullOrWhiteSpace(type))
        {
            type = "cache";
        }
        // Connect binds the database for this kind into _databases; when the kind has no region or
        // endpoints nothing is bound, and the lookup below returns null.
        Connect(type);
        _databases.TryGetValue(type, out var database);
        return database;
    }

    /// <inheritdoc/>
    public string InstanceName(string type = "")
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            type = "cache";
        }

        // Null when the options are missing or no connection string is configured for the kind.
        return GetRegion(type)?.InstanceName;
    }

    /// <summary>
    /// 异步获取数据库
    /// </summary>
    /// <param name="type"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<StackExchange.Redis.IDatabase> GetDatabaseAsync(string type = "", CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            type = "cache";
        }
        // Same path as GetDatabase, but the wait for the semaphore is asynchronous.
        await ConnectAsync(type, cancellationToken);
        _databases.TryGetValue(type, out var database);
        return database;
    }

    /// <summary>
    /// 连接Redis缓存服务器
    /// </summary>
    /// <param name="type">连接类型</param>
    public StackExchange.Redis.IConnectionMultiplexer Connect(string type = "")
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            type = "cache";
        }

        // Creates a multiplexer on first use for these endpoints, or returns the stored one
        // whatever its state; null when there is no region.
        var connection = GetConnectionMultiplexer(type);

        StackExchange.Redis.IDatabase database = null;
        // Fast path without the lock: a connected multiplexer whose database for this kind is
        // bound to it is returned at once.
        if (connection != null && connection.IsConnected)
        {
            var rennevikDatabase = _databases.GetOrAdd(type, key =>
            {
                return connection.GetDatabase();
            });
            // A database still bound to a replaced multiplexer is not used; the locked path rebinds it.
            database = rennevikDatabase.Multiplexer == connection ? rennevikDatabase : null;
        }
        if (database != null && connection != null && connection.IsConnected)
        {
            return connection;
        }

        // Reached when there is no multiplexer, when it is disconnected, or when the kind's
        // database belongs to an older multiplexer.
        _connectionLock.Wait();

        try
        {
            // Tests the value read before the lock, so a caller that waited behind another still
            // runs the update step; that step keeps a connected multiplexer unchanged and only
            // rebinds the database.
            if (database == null)
            {
                var region = GetRegion(type);

                if (region != null && region.EndPoints != null && region.EndPoints.Count > 0)
                {
                    // Replaces a shared multiplexer only when it is disconnected; the old one is
                    // disposed.
                    connection = _connections.AddOrUpdate(region.EndPoints,
                         ep =>
                         {
                             // Parse sets AbortOnConnectFail to false, so Connect returns a
                             // multiplexer that keeps retrying in the background instead of
                             // throwing when the servers are down; its log goes to the console.
                             return StackExchange.Redis.ConnectionMultiplexer.Connect(Parse(region.ConnectionString), Console.Out);
                         },
                        (ep, conn) =>
                        {
                            if (!conn.IsConnected)
                            {
                                conn.Dispose();
                                conn = StackExchange.Redis.ConnectionMultiplexer.Connect(Parse(region.ConnectionString), Console.Out);
                            }
                            return conn;
                        });
                    // The database is rebound on both paths so that it refers to the multiplexer
                    // just stored, which is what the identity check on the fast path expects next
                    // time.
                    _databases.AddOrUpdate(type, key =>
                    {
                        return connection.GetDatabase();
                    }, (key, db) =>
                    {
                        return connection.GetDatabase();
                    });
                }
            }
        }
        finally
        {
            _connectionLock.Release();
        }
        // May be a disconnected multiplexer or null; callers fetch the database separately from
        // _databases.
        return connection;
    }

    /// <summary>
    /// 连接Redis缓存服务器
    /// </summary>
    /// <param name="type"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<StackExchange.Redis.IConnectionMultiplexer> ConnectAsync(string type = "", CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            type = "cache";
        }

        var connection = GetConnectionMultiplexer(type);

        StackExchange.Redis.IDatabase database = null;
        if (connection != null && connection.IsConnected)
        {
            var rennevikDatabase = _databases.GetOrAdd(type, key =>
            {
                return connection.GetDatabase();
            });
            // A database still bound to a replaced multiplexer is not used; the locked path rebinds it.
            database = rennevikDatabase.Multiplexer == connection ? rennevikDatabase : null;
        }
        if (database != null && connection != null && connection.IsConnected)
        {
            return connection;
        }

        // Same flow as Connect; the token only cancels the wait for the semaphore, and creating a
        // multiplexer below still blocks the thread.
        await _connectionLock.WaitAsync(cancellationToken);

        try
        {
            if (database == null)
            {
                var region = GetRegion(type);

                if (region != null && region.EndPoints != null && region.EndPoints.Count > 0)
                {
                    connection = _connections.AddOrUpdate(region.EndPoints,
                         ep =>
                         {
                             return StackExchange.Redis.ConnectionMultiplexer.Connect(Parse(region.ConnectionString), Console.Out);
                         },
                        (ep, conn) =>
                        {
                            if (!conn.IsConnected)
                            {
                                conn.Dispose();
                                conn = StackExchange.Redis.ConnectionMultiplexer.Connect(Parse(region.ConnectionString), Console.Out);
                            }
                            return conn;
                        });
                    _databases.AddOrUpdate(type, key =>
                    {
                        return connection.GetDatabase();
                    }, (key, db) =>
                    {
                        return connection.GetDatabase();
                    });
                }
            }
        }
        finally
        {
            _connectionLock.Release();
        }
        return connection;
    }

    /// <summary>
    /// 获取缓存类型
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public RedisRegion GetRegion(string type = "")
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            type = "cache";
        }

        if (_cacheOptions != null)
        {
            // Built once per kind name; GetOrAdd may run this factory more than once under
            // contention, but only one result is kept.
            return _cachingTypes.GetOrAdd(type, key =>
            {
                string connectionString = string.Empty;
                string instanceName = string.Empty;
                // The token connection is read first and is then overridden by the distributed
                // cache settings when those name a Redis provider or none. The kind key never
                // selects a different server, so every kind shares one connection string and
                // differs only in its instance name.
                if (!string.IsNullOrWhiteSpace(_cacheOptions.TokenConnection))
                {
                    RedisOptions redisOptions = new RedisOptions(_cacheOptions.TokenConnection);
                    connectionString = redisOptions.ConnectionString;
                    instanceName = redisOptions.InstanceName;
                }

                if (_cacheOptions.DistributedCache != null && !string.IsNullOrWhiteSpace(_cacheOptions.DistributedCache.ConnectionString))
                {
                    if (string.IsNullOrWhiteSpace(_cacheOptions.DistributedCache.ProviderName)
                           || (_cacheOptions.DistributedCache.ProviderName.ToUpper().Contains(".REDIS")))
                    {
                        // The instance name is taken from this section even when it is blank, in
                        // which case the default below applies.
                        instanceName = _cacheOptions.DistributedCache.InstanceName;
                        connectionString = _cacheOptions.DistributedCache.ConnectionString;
                    }
                }

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    return null;
                }
                // Adds abortConnect, connectTimeout, syncTimeout and responseTimeout before
                // parsing, wherever they are missing.
                connectionString = connectionString.AppendRedisTimeout();

                // Parsed only to obtain the endpoints that key _connections; the multiplexer
                // itself is later built from the stored string.
                StackExchange.Redis.ConfigurationOptions configurationOptions = Parse(connectionString);

                var envNames = new List<string>();
                if (string.IsNullOrWhiteSpace(instanceName))
                {
                    instanceName = "VelraTro"; //默认装配名称
                }

                if (_environment != null)
                {
                    // The environment name comes first, so a kind's prefix differs between
                    // environments that share a server.
                    envNames.Add(_environment.EnvironmentName);
                }

                envNames.Add(instanceName);
                // The last name part depends on the kind, e.g. environment "Production", instance
                // "VelraTro" and kind "token" give "Production:VelraTro:Token"; unknown kinds end
                // in "Caching".
                switch (key.ToLower())
                {
                    case "token":
                        envNames.Add("Token");
                        break;
                    case "public":
                        envNames.Add("Public");
                        break;
                    case "lock":
                        envNames.Add("Lock");
                        break;
                    default:
                        envNames.Add("Caching");
                        break;
                }
                return new RedisRegion()
                {
                    InstanceName = string.Join(":", envNames),
                    ConnectionString = connectionString,
                    EndPoints = configurationOptions.EndPoints
                };
            });
        }
        return null;
    }

    /// <summary>
    /// Gets the connection multiplexer.
    /// </summary>
    /// <param name="type">The cache type.</param>
    /// <returns>A Redis connection.</returns>
    private StackExchange.Redis.ConnectionMultiplexer GetConnectionMultiplexer(string type = "")
    {
        // Without options there is never a multiplexer, so Connect falls through to the locked
        // path and returns null.
        if (_cacheOptions != null)
        {
            if (string.IsNullOrWhiteSpace(type))
            {
                type = "cache";
            }

            var region = GetRegion(type);

            if (region != null && region.EndPoints != null && region.EndPoints.Count > 0)
            {
                // Just reuse the multiplexer for the same server configuration.
                StackExchange.Redis.ConnectionMultiplexer created = null;
                var connection = _connections.GetOrAdd(region.EndPoints, ep =>
               {
                   return created = StackExchange.Redis.ConnectionMultiplexer.Connect(Parse(region.ConnectionString), Console.Out);
               });
                // GetOrAdd may run the factory for several callers at once; a multiplexer that was
                // not kept is disposed.
                if (created != null && created != connection)
                {
                    created.Dispose();
                }
                return connection;
            }
            return null;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// 连接字符串
    /// </summary>
    /// <param name="connectionString"></param>
    private StackExchange.Redis.ConfigurationOptions Parse(string connectionString)
    {
        // KeepAlive is in seconds, and AllowAdmin permits admin commands on every multiplexer this
        // pool builds.
        StackExchange.Redis.ConfigurationOptions configurationOptions = StackExchange.Redis.ConfigurationOptions.Parse(connectionString);
        configurationOptions.AbortOnConnectFail = false;
        configurationOptions.KeepAlive = 30;
        configurationOptions.AllowAdmin = true;

        return configurationOptions;
    }

    /// <summary>
    /// 释放
    /// </summary>
    public void Dispose()
    {
        // Closes and disposes every stored multiplexer, then drops all cached regions and
        // databases, so the next lookups would have to rebuild them.
        if (_connections != null)
        {
            foreach (var item in _connections)
            {
                if (item.Value != null)
                {
                    item.Value.Close();
                    item.Value.Dispose();
                }
            }
            _connections.Clear();
            _connections = null;
        }

        if (_cachingTypes != null)
        {
            _cachingTypes.Clear();
        }

        if (_databases != null)
        {
            _databases.Clear();
        }
    }

    /// <summary>
    /// Gets the shared comparer instance used to compare Redis endpoints.
    /// </summary>
    public static EndPointCollectionComparer EndPointCollectionComparer
    {
        get
        {
            if (_endPointCollectionComparer == null)
            {
                _endPointCollectionComparer = new EndPointCollectionComparer();
            }
            return _endPointCollectionComparer;
        }
    }
}
