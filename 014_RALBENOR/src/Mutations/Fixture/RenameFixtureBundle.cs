/*
 * Renames one fixture as a bundle holding a single mutation, with no show or patch changes and no
 * validation.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
namespace RALBENOR.Mutations.Fixture;

public sealed record RenameFixtureBundle(Guid FixtureId, string Name) : IMutationBundle
{
    public string Description => "Rename fixture";
    public IEnumerable<IShowMutation> ShowMutations => Array.Empty<IShowMutation>();
    public IEnumerable<IDevicePatchMutation> PatchMutations => Array.Empty<IDevicePatchMutation>();
    public IEnumerable<IFixtureMutation> FixtureMutations => [new RenameFixtureMutation(FixtureId, Name)];

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState) { }

    /// <summary>
    /// Undo renames back to the name held before the change; if the fixture was missing then, it
    /// falls back to the new name, so the inverse repeats this rename.
    /// </summary>
    public IMutationBundle Inverse(BundleStateContext stateBefore) =>
        new RenameFixtureBundle(FixtureId, stateBefore.FixtureStoreStateBefore.Fixtures.GetValueOrDefault(FixtureId)?.Name ?? Name);
}
