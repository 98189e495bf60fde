/*
 * Turns a connection string of semicolon-separated "key=value" pairs into a comma-separated Redis
 * configuration string, copying Db and InstanceName into their own properties. Parsing runs only
 * from the single-string constructor, and only when that string holds non-whitespace text; the
 * two-argument constructor stores its values exactly as given. Value returns the same instance, so
 * the object can be passed wherever IOptions<RedisOptions> is expected.
 */
using System.Text;
using Microsoft.Extensions.Options;

namespace RenneVik.Caching.Options;

/// <summary>
/// Redis配置
/// </summary>
public class RedisOptions : IOptions<RedisOptions>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RedisOptions"/> class.
    /// </summary>
    /// <param name="connectionString">连接字符串</param>
    /// <param name="db">数据库</param>
    public RedisOptions(string connectionString, int db)
    {
        ConnectionString = connectionString;
        Db = db;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisOptions"/> class.
    /// </summary>
    /// <param name="connectionString">连接字符串</param>
    public RedisOptions(string connectionString)
    {
        // A null, empty or whitespace-only string skips parsing and falls back to localhost:6379
        // with database 0.
        if (!string.IsNullOrWhiteSpace(connectionString))
        {
            Init(connectionString);
        }
        else
        {
            ConnectionString = "localhost:6379";
            Db = 0;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisOptions"/> class.
    /// </summary>
    public RedisOptions() : this("localhost:6379", 0)
    {
    }

    /// <summary>
    /// 连接字符串
    /// </summary>
    public string ConnectionString { get; set; }
    /// <summary>
    /// 数据库
    /// </summary>
    public int Db { get; set; }

    /// <summary>
    /// 实例名
    /// </summary>
    public string InstanceName { get; set; }

    /// <summary>
    /// 解析地址
    /// </summary>
    /// <param name="connectionString"></param>
    private void Init(string connectionString)
    {
        if (!string.IsNullOrWhiteSpace(connectionString))
        {
            // Keys match regardless of case, so "db" and "Db" count as the same key. Adding a key
            // that is already present throws ArgumentException.
            IDictionary<string, string> connections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] paramPair = null;
            // Both the ASCII semicolon and the full-width semicolon separate entries.
            foreach (string cStr in connectionString.Split(new char[]
                 {
                     ';',
                     '；'
                 }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrWhiteSpace(cStr))
                {
                    // Split at the first "=" only, so a value keeps its own "=", e.g. "a=b=c" gives
                    // "b=c"; RemoveEmptyEntries drops a trailing "=".
                    paramPair = cStr.Split(new char[1] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    // An entry without "=" is taken as the host, but only if no Host or Data
                    // Source key has been stored yet. Any later bare entries are dropped.
                    if (paramPair.Length > 1)
                    {
                        connections.Add(paramPair[0], paramPair[1]);
                    }
                    else if (!connections.ContainsKey("Host") && !connections.ContainsKey("Data Source"))
                    {
                        connections.Add("Host", paramPair[0]);
                    }
                }
            }

            string value = string.Empty;

            if (connections.ContainsKey("Db"))
            {
                value = connections["Db"];
                // Convert.ToInt32 throws FormatException on a non-numeric Db value.
                Db = (string.IsNullOrWhiteSpace(value) ? 0 : Convert.ToInt32(value));
                connections.Remove("Db");
            }

            if (connections.ContainsKey("InstanceName"))
            {
                value = connections["InstanceName"];
                InstanceName = (string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim());
                connections.Remove("InstanceName");
            }

            // AbortOnConnectFail is renamed to abortConnect, the option name that ends up in the
            // output string. If abortConnect is already present, that explicit value is kept and
            // the renamed one is dropped.
            if (connections.ContainsKey("AbortOnConnectFail"))
            {
                value = connections["AbortOnConnectFail"];
                connections.Remove("AbortOnConnectFail");
                if (!connections.ContainsKey("abortConnect"))
                {
                    connections.Add("abortConnect", value);
                }
            }

            StringBuilder endPoints = new StringBuilder();
            bool endpointFinded = false;
            // Host takes precedence over Data Source. Both keys are removed so that neither is
            // repeated among the trailing options.
            if (connections.ContainsKey("Host"))
            {
                value = connections["Host"];
                if (!endpointFinded && !string.IsNullOrWhiteSpace(value))
                {
                    endPoints.Append(value);
                    endpointFinded = true;
                }

                connections.Remove("Host");
            }

            if (connections.ContainsKey("Data Source"))
            {
                value = connections["Data Source"];
                if (!endpointFinded && !string.IsNullOrWhiteSpace(value))
                {
                    endPoints.Append(value);
                    endpointFinded = true;
                }

                connections.Remove("Data Source");
            }

            DictionaryExtentions.AppendRedisTimeout(connections);

            // Every entry still in the dictionary is appended as key=value. For example,
            // "Host=h:6379;Db=2;password=p" sets Db to 2 and produces "h:6379,password=p", plus
            // whatever entries AppendRedisTimeout leaves in the dictionary.
            if (connections != null && connections.Count > 0)
            {
                endPoints.Append(",");
                endPoints.Append(string.Join(",",
                    connections.Select(item => { return item.Key + "=" + item.Value; }).ToArray()));
            }

            ConnectionString = endPoints.ToString();
        }
    }

    /// <summary>
    /// 获取当前配置实例
    /// </summary>
    public RedisOptions Value => this;
}
