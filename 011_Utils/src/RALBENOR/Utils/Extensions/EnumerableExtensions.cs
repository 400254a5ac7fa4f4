using System.Runtime.CompilerServices;

namespace RALBENOR.Utils.Extensions;

/// <summary>Small collection helpers used across the program.</summary>
public static class EnumerableExtensions
{
    /// <summary>Runs <paramref name="action"/> on each item, in order.</summary>
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
            action(item);
    }

    /// <summary>
    /// Removes every item that matches <paramref name="predicate"/> from the collection itself and
    /// returns the collection with what is left.
    /// </summary>
    public static ICollection<T> RemoveWhere<T>(this ICollection<T> collection, Func<T, bool> predicate)
    {
        foreach (var item in collection.Where(predicate).ToList())
            collection.Remove(item);
        return collection;
    }

    /// <summary>The name of the calling method (for log lines).</summary>
    public static string GetMethodName(this object _, [CallerMemberName] string memberName = "") => memberName;
}
