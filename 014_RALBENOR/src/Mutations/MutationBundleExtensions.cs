using RALBENOR.Utils;

namespace RALBENOR.Mutations;

public static class MutationBundleExtensions
{
    /// <summary>
    /// Fire-and-forget send of an undo-aware bundle, for callers that cannot await the apply.
    /// A null undoable dispatches as-is.
    /// </summary>
    public static void SendAsUndoable(
        this IMutationBundle bundle,
        IUndoableDispatch? undoable,
        IMutationDispatcher dispatcher)
    {
        // The bundle and dispatcher are checked even when the undoable path will not use the
        // dispatcher, so misuse fails the same way on both paths.
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(dispatcher);
        if (undoable == null)
            dispatcher.Dispatch(bundle);
        else
            RALBENOR.Utils.Utils.FireAndForget(undoable.DispatchAsync(bundle));
    }
}
