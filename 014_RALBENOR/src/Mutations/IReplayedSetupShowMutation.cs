using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

/// <summary>
/// A setup mutation whose replay folds through Reapply instead of Apply.
/// </summary>
public interface IReplayedSetupShowMutation : ISetupShowMutation
{
    // The tree after applying this mutation to it - the same state Apply produces at the head of a
    // log, and the state each subsequent hop starts from.
    // Drains inside BeginReplay skip the per-hop Apply publish and fold through this instead: each
    // hop's work depends on the tree the one before it left behind, so the folds themselves run in
    // order on the drain thread while the captured states carry the creation-time inputs those steps
    // read - renderers, store services, the fixture factory
    // Must call Apply first for whatever captures it needs - ImportFixturesAsync reads the pre-apply
    // working tree before returning the captured import state
    ShowState Reapply(ShowState state);
}
