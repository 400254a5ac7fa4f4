/*
 * Adds one fixture group to the store. With AsGiven set, it writes the group by id and replaces
 * any unequal group stored there; otherwise it appends the group only when the id is absent.
 * Either path returns the same state when nothing changes.
 */
using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Fixture;

public sealed record AddGroupMutation(
    FixtureGroupRecord Group,
    bool AsGiven = false) : IFixtureNetEffect
{
    public string Description => $"Add group {Group.Name}";

    /// <summary>
    /// Only this group's id is checked; no fixture ids take part.
    /// </summary>
    public bool StillChanges(FixtureStoreState saved, FixtureStoreState now)
        => FixtureStructuralDiff.StillChanges(saved, now, [], [Group.Id]);

    public FixtureStoreState Apply(FixtureStoreState state)
    {
        if (AsGiven)
        {
            if (!state.Groups.TryGetValue(Group.Id, out FixtureGroupRecord? existing)
                || !Equals(existing, Group))
            {
                return state with { Groups = state.Groups.SetItem(Group.Id, Group) };
            }

            return state;
        }

        // A new group: if one with this id is already there the effect is left.
        if (!state.Groups.ContainsKey(Group.Id))
            return state with { Groups = state.Groups.AddLast(Group) };

        return state;
    }
}
