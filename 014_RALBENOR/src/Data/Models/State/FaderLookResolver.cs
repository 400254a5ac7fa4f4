using RALBENOR.Merge;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Pure resolution of which look a fader shows: Locked (or LockedLiveOverride) first; then
/// LiveOverride (only in Live mode, else Manual); then the active source's look; an unset or
/// manual source shows the configured mapping (Midi > Vst > Audio), else Manual.
/// </summary>
public static class FaderLookResolver
{
    /// <summary>Resolves the look for one fader's current state and configuration.</summary>
    public static FaderLook Resolve(
        SourceType activeSource,
        bool isLocked,
        bool isLiveOverride,
        bool isLiveMode,
        bool hasMidi,
        bool hasVst,
        bool hasAudio)
    {
        // Locked takes priority over everything, including source and mode.
        if (isLocked)
        {
            return isLiveOverride ? FaderLook.LockedLiveOverride : FaderLook.Locked;
        }

        // An unset or manual source falls through so a configured mapping still lights its button.
        var source = isLiveOverride
            ? SourceType.LiveOverride
            : activeSource > SourceType.Manual
                ? activeSource
                : hasMidi
                    ? SourceType.Midi
                    : hasVst
                        ? SourceType.Vst
                        : hasAudio
                            ? SourceType.Audio
                            : SourceType.Manual;

        // A LiveOverride source shows Manual outside Live mode.
        return source switch
        {
            SourceType.Vst => FaderLook.Vst,
            SourceType.Audio => FaderLook.Audio,
            SourceType.Oscillator => FaderLook.Oscillator,
            SourceType.Midi => FaderLook.Midi,
            SourceType.LedMapping => FaderLook.LedMapping,
            SourceType.LiveOverride when isLiveMode => FaderLook.LiveOverride,
            _ => FaderLook.Manual,
        };
    }
}
