/*
 * Lifecycle states for the merge engine; the last four members are aliases that share values with
 * earlier states.
 */
namespace RALBENOR.Merge;

public enum MergeState
{
    Stopped,
    Initializing,
    Running,
    Transitioning,
    Waiting,
    Faulted,
    Disposing,
    Disposed,
    /// <summary>
    /// Aliases compare equal to their targets, so a switch cannot list Normal and Running as
    /// separate cases.
    /// </summary>
    Normal = Running,
    Live = Running,
    Transition = Transitioning,
    Error = Faulted
}
