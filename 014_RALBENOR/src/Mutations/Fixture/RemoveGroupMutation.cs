/*
 * Deletes one group from the fixture store by id, leaving the state unchanged when that id is
 * absent.
 */
using RALBENOR.Data.Models.State;
namespace RALBENOR.Mutations.Fixture;

public sealed record RemoveGroupMutation(Guid GroupId) : IFixtureNetEffect
{
    public string Description => $"Remove group {GroupId}";

    public bool StillChanges(FixtureStoreState saved, FixtureStoreState now) =>
        FixtureStructuralDiff.StillChanges(saved, now, [], [GroupId]);

    public FixtureStoreState Apply(FixtureStoreState state)
    {
        // An absent id returns the same instance, so duplicate or repeated removals are no-ops.
        if (!state.Groups.ContainsKey(GroupId))
            return state;

        return state with { Groups = state.Groups.Remove(GroupId) };
    }
}
