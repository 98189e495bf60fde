namespace RenneVik.Caching;

/// <summary>
/// 缓存类型
/// </summary>
public enum CacheType
{
    /// <summary>
    /// 普通缓存
    /// </summary>
    Cache,

    /// <summary>
    /// 令牌缓存
    /// </summary>
    Token
}
