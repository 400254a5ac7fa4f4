using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Mutations;

/// <summary>
/// Narrows a performance mutation to the items whose attribute keys pass a filter.
/// </summary>
internal static class DivisibleShowMutations
{
    /// <summary>
    /// Returns null when no item passes, a rebuilt mutation when only some pass, or the original mutation when all pass.
    /// </summary>
    /// <param name="mutation">Original mutation.</param>
    /// <param name="items">Items carried by the mutation.</param>
    /// <param name="keySelector">Maps an item to its attribute key.</param>
    /// <param name="predicate">Decides whether a key is kept.</param>
    /// <param name="rebuild">Builds a mutation from the kept items.</param>
    /// <returns>The narrowed mutation, or null.</returns>
    public static IPerformanceShowMutation? For<TItem>(
        IPerformanceShowMutation mutation,
        IEnumerable<TItem> items,
        Func<TItem, AttributeKey> keySelector,
        Func<AttributeKey, bool> predicate,
        Func<IReadOnlyList<TItem>, IPerformanceShowMutation> rebuild)
    {
        // Materialising once lets the count comparison below run without enumerating a lazy source
        // twice; an existing read-only collection is used as is.
        IReadOnlyCollection<TItem> all = items as IReadOnlyCollection<TItem> ?? items.ToList();
        List<TItem> kept = all.Where(item => predicate(keySelector(item))).ToList();
        if (kept.Count == 0)
        {
            return null;
        }

        // Equal counts mean every item passed, so the original mutation is returned unchanged
        // instead of an equivalent rebuilt copy.
        if (kept.Count != all.Count)
        {
            return rebuild(kept);
        }

        return mutation;
    }
}
