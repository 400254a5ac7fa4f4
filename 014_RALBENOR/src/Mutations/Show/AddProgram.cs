using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Adds a program to the active bank - the declarative record of the programs wizard's commit,
/// consumed on both write paths.
/// </summary>
/// <param name="State">The view state <see cref="ProgramState.FromDefinition"/> built.</param>
public sealed record AddProgram(ProgramState State) : ISetupShowMutation, ILockedInLiveMutation
{
    /// <inheritdoc/>
    public string Description => $"Add program \"{this.State.Name}\"";

    /// <inheritdoc/>
    public ShowState Apply(ShowState state)
    {
        // The program lands in whichever bank is active when this applies, so replaying it on a
        // tree with a different active bank puts it elsewhere.
        return state.WithAddedProgramToActiveBank(this.State);
    }
}
