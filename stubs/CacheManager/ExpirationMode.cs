// Stand-in for the CacheManager.Core package (not served by NuGet here): the members RenneVik.Caching calls.
namespace CacheManager.Core;

/// <summary>
/// 过期模式
/// </summary>
public enum ExpirationMode
{
    /// <summary>缓存的默认设置</summary>
    Default,
    /// <summary>永不过期</summary>
    None,
    /// <summary>自最后一次读取起计时</summary>
    Sliding,
    /// <summary>自加入起计时</summary>
    Absolute
}
