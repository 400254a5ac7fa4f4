using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

// The tree-picking half of show-mutation invariance, for mutations that cover several trees within
// one show - the performance lifecycles apply to either, point 1's epoch advance is shared across
// both, and a follower holding the user tree still needs live's even operations to bear full weight.
public interface ITreeScopedShowMutation : IShowMutation
{
    // Apply a mutation to a specific show tree rather than user or live,
    // Otherwise the state given
    ShowState ApplyTo(ShowState state, ShowTree tree);
}
