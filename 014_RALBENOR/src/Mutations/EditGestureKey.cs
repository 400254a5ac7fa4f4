namespace RALBENOR.Mutations;

/// <summary>
/// Identifies one user edit: the open gesture, the subject, and the property being edited.
/// </summary>
public sealed record EditGestureKey(object Gesture, object Subject, string Property)
{
    /// <summary>
    /// The edit key on the subject's behalf, or null when no gesture is open.
    /// </summary>
    public static EditGestureKey? For(IUndoableDispatch dispatch, object subject, string property) =>
        dispatch?.OpenGesture is { } gestureKey
            ? new EditGestureKey(gestureKey, subject, property)
            : null;
}
