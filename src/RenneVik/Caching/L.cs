using System.Globalization;
using System.Resources;

namespace RenneVik.Caching;

/// <summary>
/// 本地化文本
/// </summary>
internal static class L
{
    private static readonly ResourceManager Resources = new ResourceManager(typeof(L));

    /// <summary>
    /// 当前界面文化下 name 的文本，没有时返回 defaultValue
    /// </summary>
    public static string Get(string name, string defaultValue) => Resources.GetString(name, CultureInfo.CurrentUICulture) ?? defaultValue;
}
