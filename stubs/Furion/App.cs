// Stand-in for the Furion package (not served by NuGet here): the members RenneVik.Caching calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Furion.ConfigurableOptions;

namespace Furion;

/// <summary>
/// 应用全局入口
/// </summary>
public static class App
{
    /// <summary>
    /// 主机的配置，由 <see cref="Inject"/> 交入
    /// </summary>
    public static IConfiguration Configuration { get; private set; }

    /// <summary>
    /// 绑定 path 处的配置节，配置节不存在时返回 null
    /// </summary>
    public static TOptions GetConfig<TOptions>(string path, bool loadPostConfigure = false)
    {
        var section = Configuration.GetSection(path);
        if (!section.Exists())
        {
            return default;
        }

        var options = section.Get<TOptions>();
        if (loadPostConfigure && options is IConfigurableOptions<TOptions> configurable)
        {
            configurable.PostConfigure(options, section);
        }
        return options;
    }

    /// <summary>
    /// 将主机的配置交给 <see cref="App"/>
    /// </summary>
    public static WebApplicationBuilder Inject(this WebApplicationBuilder builder)
    {
        Configuration = builder.Configuration;
        return builder;
    }
}
