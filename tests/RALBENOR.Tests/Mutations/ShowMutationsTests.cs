using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using Xunit;

namespace RALBENOR.Tests.Mutations;

// A show edit as the dispatcher applies it: a bundle's show mutations turn one ShowState into the
// next, its Inverse (built from the state before) undoes it, and applying the bundle again redoes it.
public class ShowMutationsTests
{
    private static ShowState Apply(ShowState state, IMutationBundle bundle) =>
        bundle.ShowMutations.Aggregate(state, (s, m) => m.Apply(s));

    [Fact]
    public void RenameBank_UndoByInverse_RedoByReapply()
    {
        var bank = new BankState { Name = "Intro" };
        var show = new AddBank(bank).Apply(new ShowState());
        Assert.Equal(bank.Id, show.ActiveBankId);

        var rename = new RenameBankBundle(bank.Id, "Finale");
        var renamed = Apply(show, rename);
        Assert.Equal("Finale", renamed.Banks.Single(b => b.Id == bank.Id).Name);

        var context = new BundleStateContext(new ShowStateTrees(show, show, null), new DevicePatchState(), new FixtureStoreState());
        var undone = Apply(renamed, rename.Inverse(context));
        Assert.Equal("Intro", undone.Banks.Single(b => b.Id == bank.Id).Name);

        var redone = Apply(undone, rename);
        Assert.Equal(renamed, redone);
    }
}
