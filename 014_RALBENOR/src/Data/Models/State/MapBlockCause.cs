namespace RALBENOR.Data.Models.State;

/// <summary>
/// Why a delta channel is blocked from being a Map destination in the Live-preview
/// Behaviour block. <see langword="None"/> = not blocked. Distinguishing
/// <see cref="OtherMap"/> from <see cref="LiveChange"/> lets the UI surface a tooltip
/// that names the offending program.
/// </summary>
public enum MapBlockCause : byte
{
    /// <summary>The channel is not delta-block-blocked. The Map button is enabled.</summary>
    None = 0,

    /// <summary>
    /// A same-program "Live Changes" preview is open and the picked (universe, channel)
    /// overlaps the survivor set committed before the global-click land. The Map needs
    /// to be applied to a channel that has no in-progress Live edits.
    /// </summary>
    LiveChange = 1,

    /// <summary>
    /// The picked (U, C) is in another program's <c>ProgramState.ProgramFadeManuallyChangedChannels</c>
    /// (i.e. that program has an active fade with a Map committed on this channel). Setting a
    /// second manualDest would be ambiguous playback. The cause payload also carries the
    /// owning program (cross-zone callers only — same-zone callers already know their own).
    /// </summary>
    OtherMap = 2,

    /// <summary>The name the live-automation callers use for <see cref="OtherMap"/>.</summary>
    OtherMapping = OtherMap,
}
