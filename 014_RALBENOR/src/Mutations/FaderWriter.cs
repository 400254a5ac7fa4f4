using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Mutations;

/// <summary>
/// The fader write path: a value write made in edit mode is sent as an undoable bundle, any
/// other write is dispatched as-is.
/// </summary>
public readonly record struct FaderWriter(
    IMutationDispatcher Dispatcher,
    IUndoableDispatch? Undoable,
    IModeService? Mode)
{
    /// <summary>The write as the user names it.</summary>
    public const string Description = "Move faders";

    /// <summary>
    /// Sends the write. <paramref name="fields"/> declares what the write carries; only value
    /// writes in edit mode, with an undoable dispatch present, go through the undo path.
    /// </summary>
    public void Send(IShowMutation write, FaderFields fields)
    {
        ArgumentNullException.ThrowIfNull(write);

        // Only pure value writes take the undo path; switch or mixed writes dispatch directly and
        // leave no undo entry.
        if (fields == FaderFields.Value)
            if (Undoable is { } undoable && Mode?.CurrentMode == RalbenorMode.Edit)
                new FaderEditBundle(Description, write, EditGestureKey.For(undoable, "Faders", "Value")!)
                    .SendAsUndoable(undoable, Dispatcher);
            else Dispatcher.Dispatch(write);
        else Dispatcher.Dispatch(write);
    }
}
