/*
 * Wraps a bank rename as a single SetBankName show mutation, with no patch or fixture mutations
 * and a Validate that accepts any resulting state.
 */
using System.Linq;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RenameBankBundle(
    Guid BankId,
    string Name) : IMutationBundle
{
    public string Description => "Rename bank";
    public IEnumerable<IShowMutation> ShowMutations =>
    [
        new SetBankName(BankId, Name)
    ];
    public IEnumerable<IDevicePatchMutation> PatchMutations => [];
    public IEnumerable<IFixtureMutation> FixtureMutations => [];

    public void Validate(
        ShowState newShowState,
        Data.Models.State.DevicePatch.DevicePatchState newPatchState,
        Data.Models.State.FixtureStoreState newFixtureState)
    {
    }
    /// <summary>
    /// Renames back to the bank's name in the working tree from before the change. If that bank is
    /// absent, the new name is reused, so undoing leaves the name as it is.
    /// </summary>
    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        var bank = stateBefore.ShowTreesBefore.Working.Banks.FirstOrDefault(b => b.Id == BankId);
        return new RenameBankBundle(BankId, bank?.Name ?? Name);
    }
}
