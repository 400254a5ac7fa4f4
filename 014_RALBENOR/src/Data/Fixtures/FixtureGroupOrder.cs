using System.Collections.Immutable;
using RALBENOR.Data.Utils;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Shared ordering primitives for fixture groups — which group leads,
/// where a newly added group goes, and the order implied by an older
/// show file.
/// </summary>
public static class FixtureGroupOrder
{
    /// <summary>
    /// Leftmost first: lowest sort position, then group name (natural
    /// order) so the order is total.
    /// </summary>
    public static readonly System.Collections.Generic.IComparer<FixtureGroupRecord> Comparer =
        System.Collections.Generic.Comparer<FixtureGroupRecord>.Create((a, b) =>
        {
            // Position decides first; names only break ties, compared naturally so "Group 2" sorts
            // before "Group 10".
            int byPosition = a.Position.CompareTo(b.Position);
            return byPosition != 0
                ? byPosition
                : NaturalStringComparer.Instance.Compare(a.Name, b.Name);
        });

    /// <summary>
    /// Adds <paramref name="group"/> placed LAST in the left→right order —
    /// one past the highest existing position. Membership is unaffected.
    /// </summary>
    public static ImmutableDictionary<Guid, FixtureGroupRecord> AddLast(
        this ImmutableDictionary<Guid, FixtureGroupRecord> groups, FixtureGroupRecord group)
    {
        // One past the current maximum, so gaps left by removed groups are never refilled; e.g.
        // positions 0, 3 give 4.
        int next = groups.IsEmpty ? 0 : groups.Values.Max(g => g.Position) + 1;
        // Add throws if a group with the same Id is already present.
        return groups.Add(group.Id, group with { Position = next });
    }

    /// <summary>
    /// The left→right order <paramref name="fileOrder"/> implies for a file
    /// that carried no positions: entries sort by their fixture's absolute
    /// start address; unpatched or unknown entries go last at
    /// <see cref="int.MaxValue"/>, keeping the file's relative order.
    /// </summary>
    public static ImmutableArray<Guid> FromOlderShow(
        IReadOnlyList<Guid> fileOrder, IReadOnlyDictionary<Guid, FixtureRecord> fixtures) =>
        fileOrder
            .Select((id, index) =>
            {
                // StartChannel 0 or less counts as unpatched and goes to the end with unknown ids.
                int address = fixtures.TryGetValue(id, out FixtureRecord fixture) &&
                              fixture.StartChannel > 0
                    ? fixture.AbsoluteStartAddress
                    : int.MaxValue;
                // The file index is kept so ThenBy preserves file order among equal addresses,
                // including all the int.MaxValue entries.
                return (id, index, address);
            })
            .OrderBy(e => e.address)
            .ThenBy(e => e.index)
            .Select(e => e.id)
            .ToImmutableArray();
}
