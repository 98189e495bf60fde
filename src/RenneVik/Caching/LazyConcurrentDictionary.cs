/*
 * Keeps values behind Lazy inside a concurrent dictionary, so enumerating Items creates each value
 * still pending, and Clear drops entries whether or not they were ever created.
 */
using System.Collections.Concurrent;

namespace RenneVik.Caching;

/// <summary>
/// 值延迟创建的并发字典
/// </summary>
public class LazyConcurrentDictionary<TKey, TValue>
{
    private readonly ConcurrentDictionary<TKey, Lazy<TValue>> _dictionary = new ConcurrentDictionary<TKey, Lazy<TValue>>();

    /// <summary>
    /// 键值对
    /// </summary>
    public IEnumerable<KeyValuePair<TKey, TValue>> Items => _dictionary.Select(item => new KeyValuePair<TKey, TValue>(item.Key, item.Value.Value));

    /// <summary>
    /// 清空
    /// </summary>
    public void Clear() => _dictionary.Clear();
}
