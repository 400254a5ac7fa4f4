/*
 * Sorts a Collection in place with a stable OrderBy copy, then clears it and re-adds every item,
 * so equal keys keep their order.
 */
using System.Collections.ObjectModel;

namespace RALBENOR.Utils.Extensions;

public static class SortExtensions
{
    public static void Sort<TSource, TKey>(this Collection<TSource> source, Func<TSource, TKey> keySelector)
    {
        List<TSource> sorted = [.. source.OrderBy(keySelector).ToList()];
        source.Clear();

        foreach (TSource sortie in sorted)
        {
            source.Add(sortie);
        }
    }
}
