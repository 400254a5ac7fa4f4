using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Append any missing rows for the given fader states to
/// the fader store. Wraps <see cref="ShowState.WithEnsuredFaderStates"/>.
/// </summary>
public sealed record EnsureFaderStates(IReadOnlyList<FaderState> FaderStates) : ISetupShowMutation
{
    public string Description => "Ensure fader states";

    /// <summary>
    /// Only missing rows are appended, so applying this again with the same fader states adds
    /// nothing.
    /// </summary>
    public ShowState Apply(ShowState state) => state.WithEnsuredFaderStates(FaderStates);
}
