using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Set the autorun mode of a bank.
/// </summary>
public sealed record SetBankAutorun(Guid BankId, int Value)
    : ISetupShowMutation
{
    public string Description => "Set bank autorun";

    /// <summary>
    /// Value is stored as given, with no range check here; other banks are left unchanged.
    /// </summary>
    public ShowState Apply(ShowState state) =>
        state.WithUpdatedBank(BankId, b => b with { Autorun = Value });
}
