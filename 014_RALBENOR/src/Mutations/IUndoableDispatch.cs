namespace RALBENOR.Mutations;

/// <summary>
/// The undo-group dispatch path: opens a coalesced gesture (<see cref="BeginGesture"/> /
/// <see cref="EndGesture"/>) or a named group (<see cref="BeginGroup"/>). The narrow surface a
/// writer or viewmodel takes when it needs undo-grouping without the full mutation dispatcher.
/// </summary>
public interface IUndoableDispatch
{
    /// <summary>
    /// Dispatches the bundle within the open gesture, or as-is without one.
    /// </summary>
    Task DispatchAsync(IMutationBundle bundle);

    /// <summary>The composite gesture key while a gesture is open, null outside one.</summary>
    object? OpenGesture => null;

    /// <summary>Opens a coalesced gesture.</summary>
    void BeginGesture() { }

    /// <summary>Closes the coalesced gesture.</summary>
    void EndGesture() { }

    /// <summary>
    /// Opens a nestable undo group; disposing it commits as a single undoable segment.
    /// </summary>
    IDisposable BeginGroup(string description) => NoOpDisposable.Instance;

    /// <summary>Shared disposable used as the no-op fallback of <see cref="BeginGroup"/>.</summary>
    private sealed class NoOpDisposable : IDisposable
    {
        /// <summary>
        /// One shared instance is enough because Dispose does nothing and holds no state.
        /// </summary>
        public static readonly NoOpDisposable Instance = new();

        /// <summary>
        /// Disposing any number of times is harmless, so nested or repeated group ends need no
        /// guard.
        /// </summary>
        public void Dispose() { }
    }
}
