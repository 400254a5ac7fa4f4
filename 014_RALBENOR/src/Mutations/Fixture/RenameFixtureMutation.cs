/*
 * Renames one fixture in the immutable fixture store by returning a new state in which that
 * fixture's record has the new name.
 */
using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Fixture;

/// <summary>
/// Renames an existing fixture.
/// </summary>
public sealed record RenameFixtureMutation(
    Guid FixtureId,
    string Name) : IFixtureMutation
{
    public string Description => $"Rename fixture to {Name}";

    public FixtureStoreState Apply(FixtureStoreState state)
    {
        // If the id is not in the store, or the name is already the same, the same state instance
        // is returned and nothing changes.
        if (!state.Fixtures.TryGetValue(FixtureId, out var existing) || existing.Name == Name)
            return state;

        return state with
        {
            Fixtures = state.Fixtures.SetItem(FixtureId, existing with { Name = Name })
        };
    }
}
