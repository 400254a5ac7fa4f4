using System.Text.Json.Serialization;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Renames a program.
/// </summary>
public sealed record RenameProgramBundle(Guid ProgramId, string Name)
    : IMutationBundle {

    /// <summary>
    /// Returns the name of the bundle.
    /// </summary>
    public string Description => "Rename program";

    /// <summary>
    /// Returns the mutations to apply to the show state.
    /// </summary>
    public IEnumerable<IShowMutation> ShowMutations
        => [new SetProgramName(ProgramId, Name)];

    /// <summary>
    /// Returns the mutations to apply to the device patch state.
    /// </summary>
    public IEnumerable<IDevicePatchMutation> PatchMutations => [];

    /// <summary>
    /// Returns the mutations to apply to the fixture store state.
    /// </summary>
    public IEnumerable<IFixtureMutation> FixtureMutations => [];

    /// <inheritdoc />
    public void Validate(
        ShowState newShowState,
        DevicePatchState newPatchState,
        FixtureStoreState newFixtureState) {
    }

    /// <summary>
    /// Returns the inverse of the bundle.
    /// </summary>
    public IMutationBundle Inverse(BundleStateContext stateBefore)
        => new RenameProgramBundle(
            ProgramId,
            GetBeforeName(stateBefore.ShowTreesBefore.Working) ?? Name);

    /// <summary>
    /// Reads the name from the working show tree before the mutation applies; returns null when no
    /// program in any bank has this id, so the inverse falls back to the new name and undo leaves
    /// the name unchanged.
    /// </summary>
    private string? GetBeforeName(ShowState state)
        => state.Banks
            .SelectMany(bank => bank.Programs)
            .FirstOrDefault(Matches)
            ?.Name;

    /// <summary>
    /// Program ids are assumed unique across banks; only the first match is used.
    /// </summary>
    private bool Matches(ProgramState program)
        => program.Id == ProgramId;
}
