using System.Reactive;
using System.Reactive.Linq;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Selectors;

namespace RALBENOR.Mutations;

/// <summary>
/// Live-mode comparisons of the running show against its saved design: the fade time, the
/// virtual dimmers and the fader switches.
/// </summary>
public static class LiveOverride
{
    /// <summary>The program's fade time differs from its saved design.</summary>
    public static bool FadeTimeDiffers(ShowState live, ShowState saved, Guid programId)
    {
        // The program is looked up by id in each tree separately, so a program present on one side
        // only reports no difference.
        var liveProgram = ShowSelectors.GetProgramById(live, programId);
        var savedProgram = ShowSelectors.GetProgramById(saved, programId);
        return liveProgram != null && savedProgram != null
            && liveProgram.FadeIn != savedProgram.FadeIn;
    }

    /// <summary>The fixture's effective dimmer in the active program differs from its saved design.</summary>
    public static bool VirtualDimmerDiffers(ShowState live, ShowState saved, Guid fixtureId)
    {
        // Only the live tree's active program is compared; the saved tree's own active program is
        // ignored, and the saved match is found by the live program's id.
        var liveProgram = live.ActiveProgram;
        var savedProgram = liveProgram != null ? ShowSelectors.GetProgramById(saved, liveProgram.Id) : null;
        // A null saved program also covers a null live program, which makes the later
        // null-forgiving access hold.
        return savedProgram != null
            && VirtualDimmer.Effective(liveProgram!.VirtualDimmerValues, fixtureId)
                != VirtualDimmer.Effective(savedProgram.VirtualDimmerValues, fixtureId);
    }

    /// <summary>The fader's live switches in the active program differ from its saved design.</summary>
    public static bool FaderSwitchDiffers(ShowState live, ShowState saved, Guid faderId) =>
        FaderSwitchDiffers(
            FaderIndex.Find(live.ActiveProgram?.States, faderId),
            FaderIndex.Find(
                live.ActiveProgram != null
                    ? ShowSelectors.GetProgramById(saved, live.ActiveProgram.Id)?.States
                    : null,
                faderId));

    /// <summary>
    /// The live switch-pair (inverted, locked) differs from its saved design; false when either
    /// side is missing.
    /// </summary>
    public static bool FaderSwitchDiffers(FaderState? live, FaderState? saved) =>
        live != null
            && saved != null
            && (live.Inverted != saved.Inverted || live.IsLocked != saved.IsLocked);

    /// <summary>In live mode, whether the program's fade time differs from the saved state.</summary>
    public static bool IsFadeTime(
        RalbenorMode mode,
        ShowState current,
        ShowState saved,
        Guid programId) =>
        mode == RalbenorMode.Live && FadeTimeDiffers(current, saved, programId);

    /// <summary>In live mode, whether the fixture's virtual dimmer differs from the saved state.</summary>
    public static bool IsVirtualDimmer(
        RalbenorMode mode,
        ShowState current,
        ShowState saved,
        Guid fixtureId) =>
        mode == RalbenorMode.Live && VirtualDimmerDiffers(current, saved, fixtureId);

    /// <summary>In live mode, whether the fader's switches differ from the saved state.</summary>
    public static bool IsFaderSwitch(
        RalbenorMode mode,
        ShowState current,
        ShowState saved,
        Guid faderId) =>
        mode == RalbenorMode.Live && FaderSwitchDiffers(current, saved, faderId);

    /// <summary>The shape-level convenience overload over <see cref="FaderSwitchDiffers(FaderState?,FaderState?)"/>.</summary>
    public static bool IsFaderSwitch(RalbenorMode mode, FaderState? current, FaderState? saved) =>
        mode == RalbenorMode.Live && FaderSwitchDiffers(current, saved);

    /// <summary>In live mode, whether the change is held against the saved state.</summary>
    public static bool IsHeld(
        RalbenorMode mode,
        ILiveOverrideMutation change,
        ShowState current,
        ShowState saved) =>
        mode == RalbenorMode.Live && change.IsHeldIn(current, saved);

    /// <summary>
    /// One ping per potential transition, fed by both the store's state changes and the mode
    /// service's mode changes.
    /// </summary>
    public static IObservable<Unit> Changes(IConfigurationStore store, IModeService mode)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(mode);
        // A ping means something may have changed, not that it did; subscribers re-run the checks
        // and may get pings with no real transition.
        return Observable.Merge(
            store.StateChanged.Select(_ => Unit.Default),
            mode.ModeChanged.Select(_ => Unit.Default));
    }
}
