namespace RALBENOR.Merge;

/// <summary>
/// Lifecycle of the merge engine; Transitioning is distinct from Running.
/// </summary>
public enum MergeState
{
    Stopped,
    Initializing,
    Running,
    Transitioning
}
