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

    public static List<T> AddIfNotPresent<T>(this IEnumerable<T> items, T item)
    {
        return items.Contains(item) ? items.ToList() : [.. items, item];
    }

    public static List<T> RemoveIfPresent<T>(this IEnumerable<T> items, T item)
    {
        return items.Where(present => !Equals(present, item)).ToList();
    }

    /// <summary>
    /// The items in single quotes, as "['a', 'b']".
    /// </summary>
    public static string ToQuotedArrayString<T>(this IEnumerable<T>? items)
    {
        return "[" + string.Join(", ", (items ?? []).Select(item => $"'{item}'")) + "]";
    }
}
