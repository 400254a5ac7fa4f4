using System;
using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Fixture;

/// <summary>
/// Move one fixture group so it lands at a new zero-based position in
/// the <see cref="FixtureStoreState.OrderedGroups"/> projection.  The
/// group is taken out of its current slot and inserted at the target
/// index, then every group whose rank no longer matches its position
/// is re-issued a contiguous rank.
/// </summary>
/// <remarks>
/// Unknown ids are no-ops; an out-of-range index is clamped to the list.
/// </remarks>
public sealed record MoveGroupMutation(Guid GroupId, int ToIndex)
    : IFixtureMutation
{
    public string Description => $"Move group {GroupId} to {ToIndex}";

    public FixtureStoreState Apply(FixtureStoreState state)
    {
        ImmutableList<FixtureGroupRecord> ordered = state.OrderedGroups;
        int fromIdx = ordered.FindIndex(g => g.Id == GroupId);
        if (fromIdx < 0)
            return state;

        // Clamping keeps the target inside the list, so with 4 groups a ToIndex of 9 becomes 3 and
        // -2 becomes 0.
        int target = Math.Clamp(ToIndex, 0, ordered.Count - 1);
        if (fromIdx == target)
            return state;

        // The record is read from the original list, because after RemoveAt the index fromIdx
        // points at a different group.
        ImmutableList<FixtureGroupRecord> reordered = ordered
            .RemoveAt(fromIdx)
            .Insert(target, ordered[fromIdx]);

        ImmutableDictionary<Guid, FixtureGroupRecord> groups = state.Groups;
        // Only groups whose Position differs from their new index get rewritten, so an earlier
        // move to index 1 leaves ranks 0 and 3 of a four-item list unchanged.
        for (int i = 0; i < reordered.Count; i++)
        {
            if (reordered[i].Position != i)
            {
                FixtureGroupRecord updated = reordered[i] with { Position = i };
                groups = groups.SetItem(updated.Id, updated);
            }
        }
        return state with { Groups = groups };
    }
}
