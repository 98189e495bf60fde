// Stand-in for the Furion package (not served by NuGet here): the members RenneVik.Caching calls.
using Microsoft.Extensions.Configuration;

namespace Furion.ConfigurableOptions;

/// <summary>
/// 可后期配置的选项
/// </summary>
public interface IConfigurableOptions<TOptions>
{
    /// <summary>
    /// 选项后期配置
    /// </summary>
    void PostConfigure(TOptions options, IConfiguration configuration);
}
