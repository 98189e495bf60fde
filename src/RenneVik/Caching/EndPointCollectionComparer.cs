using StackExchange.Redis;

namespace RenneVik.Caching;

/// <summary>
/// Class EndPointCollectionComparer.
/// Implements the <see cref="IEqualityComparer{EndPointCollection}" />
/// </summary>
/// <seealso cref="IEqualityComparer{EndPointCollection}" />
public class EndPointCollectionComparer : IEqualityComparer<EndPointCollection>
{
    /// <summary>
    /// Determines whether the specified objects are equal.
    /// </summary>
    /// <param name="x">The first object of type <see cref="EndPointCollection" /> to compare.</param>
    /// <param name="y">The second object of type <see cref="EndPointCollection" /> to compare.</param>
    /// <returns><c>true</c> if the specified objects are equal; otherwise, <c>false</c>.</returns>
    public bool Equals(EndPointCollection? x, EndPointCollection? y)
    {
        // Reference equality also covers both being null.
        if (x == y)
        {
            return true;
        }

        if (x is null || y is null)
        {
            return false;
        }

        // Equality is order-insensitive: "b:2,a:1" and "a:1,b:2" produce the same sorted string.
        return Parse(x).Equals(Parse(y));
    }

    /// <summary>
    /// Returns a hash code for the specified object.
    /// </summary>
    /// <param name="obj">The <see cref="EndPointCollection" /> for which a hash code is to be returned.</param>
    /// <returns>A hash code for the specified object.</returns>
    public int GetHashCode(EndPointCollection obj)
    {
        // The hash code uses the same sorted string as Equals, so equal collections always hash
        // alike.
        return obj is null ? 0 : Parse(obj).GetHashCode();
    }

    /// <summary>
    /// Parses the <see cref="EndPointCollection" /> into a string.
    /// </summary>
    /// <param name="obj">The <see cref="EndPointCollection" />.</param>
    private string Parse(EndPointCollection obj)
    {
        // Sorting by each endpoint's string form makes the key independent of the order in which
        // endpoints were added.
        return string.Join(",", obj.OrderBy(item => item.ToString()));
    }
}
