using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

/// <summary>
/// Compares two fixture-store states over a set of fixtures: a differing fixture record, or a
/// differing group that holds one of them or is named outright, counts as a change.
/// </summary>
internal static class FixtureStructuralDiff
{
    public static bool StillChanges(
        FixtureStoreState before,
        FixtureStoreState after,
        IEnumerable<Guid> fixtureIds,
        IEnumerable<Guid>? groupIds = null)
    {
        // Duplicate ids collapse here, and the set is reused for the group membership checks.
        var fixtures = new HashSet<Guid>(fixtureIds);
        foreach (var id in fixtures)
        {
            // A fixture absent on one side compares its record against null, so an addition or
            // removal counts as a change.
            if (!Equals(before.Fixtures.GetValueOrDefault(id), after.Fixtures.GetValueOrDefault(id)))
                return true;
        }

        // Named groups are compared even if they hold none of the fixtures.
        var groups = new HashSet<Guid>(groupIds ?? Array.Empty<Guid>());
        // Membership is gathered from both states so a fixture moved into or out of a group flags
        // that group.
        foreach (var group in before.Groups.Values)
        {
            if (HoldsAny(group, fixtures))
                groups.Add(group.Id);
        }
        foreach (var group in after.Groups.Values)
        {
            if (HoldsAny(group, fixtures))
                groups.Add(group.Id);
        }

        foreach (var id in groups)
        {
            // Missing on one side compares against null, so created or deleted groups count too.
            if (!Equals(before.Groups.GetValueOrDefault(id), after.Groups.GetValueOrDefault(id)))
                return true;
        }
        return false;
    }

    private static bool HoldsAny(FixtureGroupRecord group, HashSet<Guid> fixtureIds)
    {
        foreach (var id in group.FixtureIds)
        {
            if (fixtureIds.Contains(id))
                return true;
        }
        return false;
    }
}
