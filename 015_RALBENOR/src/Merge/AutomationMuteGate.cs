using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Merge;

/// <summary>
/// Applies one show's mute flags to an <see cref="IMergeEngine"/> — the per-source
/// automation gates (<c>ShowState.IsOscillatorEnabled</c> / <c>IsAudioEnabled</c> /
/// <c>IsMidiEnabled</c> / <c>IsVstEnabled</c>).
/// </summary>
public static class AutomationMuteGate
{
    /// <summary>
    /// Applies the four automation mutes from one show's <see cref="ShowState"/>.
    /// </summary>
    /// <param name="state">The show state whose automation flags drive the mutes.</param>
    /// <param name="engine">The merge engine the source gates are applied to.</param>
    public static void Apply(ShowState state, IMergeEngine engine)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(engine);

        engine.SetSourceMuted(SourceType.Oscillator, !state.IsOscillatorEnabled);
        engine.SetSourceMuted(SourceType.Audio, !state.IsAudioEnabled);
        engine.SetSourceMuted(SourceType.Midi, !state.IsMidiEnabled);
        engine.SetSourceMuted(SourceType.Vst, !state.IsVstEnabled);
    }
}
