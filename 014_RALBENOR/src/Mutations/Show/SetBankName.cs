using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Set the human-readable name of a bank.
/// </summary>
public sealed record SetBankName(Guid BankId, string Value) : ISetupShowMutation
{
    public string Description => "Set bank name";

    /// <summary>
    /// Only Name changes; other bank fields are kept.
    /// </summary>
    public ShowState Apply(ShowState state)
        => state.WithUpdatedBank(BankId, b => b with { Name = Value });
}
