namespace RALBENOR.Data.Services;

/// <summary>
/// Empty set → Saved, non-empty subset → PartiallySaved, empty subset → Discarded.
///
/// The fourth value is "the prompt was unanswerable" — the surface is gone, so no
/// choice was made. <c>!= EditExitOutcome.Cancelled</c> is a genuine-exit test.
/// </summary>
public enum EditExitOutcome
{
    /// <summary>
    /// Treat any value other than Cancelled as a completed exit.
    /// </summary>
    Saved,
    Discarded,
    PartiallySaved,
    Cancelled,
    /// <summary>Every listed change was kept, or there was nothing to keep.</summary>
    Clean,
    /// <summary>No listed change was kept; the edits were swept away.</summary>
    Swept,
    /// <summary>Some but not all listed changes were kept.</summary>
    Partial,
}
