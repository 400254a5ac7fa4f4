namespace RALBENOR.Rendering.Outputs;

public enum SharedPreviewSlotState
{
    /// <summary>
    /// Slot lifecycle cycles Free, Producing, PendingShow, Showing, then back to Free.
    /// </summary>
    Free,       // available to producer
    Producing,  // GPU rendering new frame; preview must not blit this slot
    PendingShow,// rendered; waiting to be shown
    Showing,    // displayed; safe to release once next frame arrives,
    /// <summary>Other name of <see cref="PendingShow"/>.</summary>
    Produced = PendingShow,
}
