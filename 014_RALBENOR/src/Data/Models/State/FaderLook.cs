namespace RALBENOR.Data.Models.State;

/// <summary>
/// The render-time appearance token for a fader-style control. Pure presentation:
/// no model behaviour, no shape/geometry, no group membership. Set once on the
/// root <see cref="FaderState"/> (<c>RootFaderState.Look</c>) and propagated
/// unchanged through every satellite-view extension.
///
/// <para><b>State map-mutation policy.</b> Like <see cref="FaderState.Color"/> and
/// <see cref="FaderState.Value"/>, the value is persisted via the configuration
/// store but is <b>excluded from state maps</b> — captured by state maps only
/// as no-op markers so the renderer paints the live value regardless of recall.
/// The convert path rewrites entry channels 4..8 in the state map per the
/// persisted root's Look.</para>
///
/// <para>The reserved values (4, 6, 7, 8) are not yet wired. Selecting one in
/// the editor is prevented; templates in the bank that still carry a reserved
/// value are surfaced as a load-time error so the player replaces them rather
/// than silently caching an unreachable state.</para>
/// </summary>
public enum FaderLook : byte
{
    /// <summary>Plain manual slider — the current default for every fader.</summary>
    Manual       = 0,
    /// <summary>Oscillator-driven indicator rendering.</summary>
    Oscillator   = 1,
    /// <summary>Audio-mapping indicator rendering.</summary>
    Audio        = 2,
    /// <summary>VST-mapping indicator rendering.</summary>
    Vst          = 3,
    /// <summary>MIDI-input indicator rendering.</summary>
    Midi         = 4,
    /// <summary>LED-mapping indicator rendering — reserved.</summary>
    LedMapping   = 5,
    /// <summary>Live-override indicator rendering — reserved.</summary>
    LiveOverride = 6,
    /// <summary>Locked-fader indicator rendering — reserved.</summary>
    Locked       = 7,
    /// <summary>Locked-live-override indicator rendering — reserved.</summary>
    LockedLiveOverride = 8,
}
