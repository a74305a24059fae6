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

    /// <summary>
    /// The items in single quotes, as "['a', 'b']".
    /// </summary>
    public static string ToQuotedArrayString<T>(this IEnumerable<T>? items)
    {
        return "[" + string.Join(", ", (items ?? []).Select(item => $"'{item}'")) + "]";
    }
}
