using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Adds a bank wired over the card's input ports.</summary>
/// <param name="State">The view state <see cref="BankState.Routed"/> built for the ports.</param>
public sealed record AddBank(BankState State) : ISetupShowMutation, ILockedInLiveMutation
{
    /// <inheritdoc/>
    public string Description => "Add bank";

    /// <inheritdoc/>
    public ShowState Apply(ShowState state)
    {
        // Applying returns a new tree and leaves the input untouched, so the committed and working
        // copies stay independent.
        return state.WithAddedBank(this.State);
    }
}
