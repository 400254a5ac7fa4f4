/*
 * Restores a whole snapshot: the incoming state is discarded and the snapshot's copy for the
 * requested tree is returned, with Apply using the working tree.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RestoreShowStateMutation(
    ShowStateTrees Snapshot) : ISetupShowMutation, ILockedInLiveMutation, ITreeScopedShowMutation
{
    public string Description => "Restore show state snapshot";

    public ShowState Apply(ShowState state) => ApplyTo(state, ShowTree.Working);

    public ShowState ApplyTo(ShowState state, ShowTree tree) => Snapshot.For(tree);
}
