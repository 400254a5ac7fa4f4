using System.Text.Json.Serialization;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Reorders programs within the active bank by moving one program from
/// <paramref name="FromIndex"/> to <paramref name="ToIndex"/>.
/// </summary>
/// <param name="FromIndex">Source index inside active bank program collection.</param>
/// <param name="ToIndex">Destination index inside active bank program collection.</param>
public sealed record ReorderProgramsInActiveBank(int FromIndex, int ToIndex)
    : ISetupShowMutation {
    /// <summary>
    /// Display label for this mutation.
    /// </summary>
    public string Description => "Reorder programs";

    /// <summary>
    /// Applies the program reorder to the provided state.
    /// </summary>
    /// <param name="state">Show state to mutate.</param>
    /// <returns>Updated immutable show state.</returns>
    public ShowState Apply(ShowState state)
        => state.WithReorderedProgramsInActiveBank(FromIndex, ToIndex);
}
