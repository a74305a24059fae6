namespace Shared.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// The items joined with ", " for logs; a null list gives "".
    /// </summary>
    public static string ToArrayString<T>(this IEnumerable<T>? items)
    {
        return items == null ? "" : string.Join(", ", items);
    }
}
