namespace RALBENOR.Mutations;

/// <summary>
/// The base of all state mutations; Apply returns a new state.
/// </summary>
public interface IMutation<TState>
{
    /// <summary>
    /// A readable label, shown in undo history and in logs.
    /// </summary>
    string Description { get; }

    // Top-level dispatch atomization - composition methods (Mutation.Compose, net-effect builders)
    // return a composite mutation whose Apply threads the state through internally without surfacing
    // intermediate states on any LogBeforeApply next subscriber. The state stream observers (FirstState publish,
    // DMX rebuilds) see exactly one emit per top-level Dispatch regardless of inner composition depth.
    TState Apply(TState state);
}
