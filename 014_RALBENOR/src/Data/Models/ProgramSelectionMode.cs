namespace RALBENOR.Data.Models;

/// <summary>
/// Controls how an event154 / PreviousProgram / NextProgram automation binding
/// picks its target from the show's program pool. The legacy positional mode is
/// the default so saved automation states load unchanged; the ID modes back the
/// MIDI Learn workflow (channel + note → exact program).
/// </summary>
public enum ProgramSelectionMode
{
    /// <summary>
    /// Value 0–127 → <c>PogramFading[0..7]</c>, ignoring snapshot order, demo-cue
    /// filtering and shuffle state. Current (legacy) behaviour.
    /// </summary>
    Index,

    /// <summary>
    /// Value 0–127 → programs with <c>SnapshotId == BindingId</c>, filtered to demo-cues
    /// in demo-mode and to the currently shuffled state. If no match, the MIDI event
    /// is dropped (no fallback to index).
    /// </summary>
    Id,

    /// <summary>
    /// Same as <see cref="Id"/>, but falls back to <see cref="Index"/> semantics when
    /// the captured SnapshotId is <see cref="Guid.Empty"/> or missing from the pool
    /// (backfill-timer race, or stale mapping). Never drops events.
    /// </summary>
    IdWithFallback,
}
