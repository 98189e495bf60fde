// Stand-in for the Furion package (not served by NuGet here): the members RenneVik.Caching calls.
namespace Microsoft.Extensions.Configuration;

/// <summary>
/// 配置扩展
/// </summary>
public static class ConfigurationExtensions
{
    /// <summary>
    /// key 处的配置节是否存在
    /// </summary>
    public static bool Exists(this IConfiguration configuration, string key) => configuration.GetSection(key).Exists();
}
