using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Set the patching information for a bank (TOML content).
/// </summary>
public sealed record SetBankPatching(Guid BankId, string? Value)
    : ISetupShowMutation
{
    public string Description => "Set bank patching";

    /// <summary>
    /// A null Value is stored as is, so patching text can be cleared by this same mutation.
    /// </summary>
    public ShowState Apply(ShowState state) =>
        state.WithUpdatedBank(BankId, b => b with { Patching = Value });
}
