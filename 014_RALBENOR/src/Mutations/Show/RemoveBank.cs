/*
 * Setup mutation, locked in live, that removes the bank matching BankId from the show state.
 */
using System;

namespace RALBENOR.Mutations.Show;

public sealed record RemoveBank(Guid BankId) : ISetupShowMutation, ILockedInLiveMutation
{
    public string Description => "Remove bank";

    public Data.Models.State.ShowState Apply(Data.Models.State.ShowState state) => state.WithRemovedBankById(BankId);
}
