using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Set whether a bank loops when reaching the end.
/// </summary>
public sealed record SetBankLooped(Guid BankId, bool Value)
    : ISetupShowMutation
{
    public string Description => "Set bank looped";

    /// <summary>
    /// Returns a new state rather than changing the given one; only the bank with BankId gets the
    /// new Looped value.
    /// </summary>
    public ShowState Apply(ShowState state) =>
        state.WithUpdatedBank(BankId, b => b with { Looped = Value });
}
