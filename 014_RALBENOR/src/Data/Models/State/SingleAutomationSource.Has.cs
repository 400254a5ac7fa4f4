using RALBENOR.Data.Enums;

namespace RALBENOR.Data.Models.State;

public static partial class SingleAutomationSource
{
    /// <summary>
    /// Whether the fader is automated by this kind once the live layer is applied: a MIDI mapping,
    /// a VST id above zero, or an audio binding with a level above zero. Other kinds never count.
    /// </summary>
    private static bool Has(FaderState fader, LiveAutomationLayer layer, LiveAutomationKind kind) => kind switch
    {
        LiveAutomationKind.Midi => EffectiveFaderBinding.EffectiveMidi(fader, layer) is not null,
        LiveAutomationKind.Vst => EffectiveFaderBinding.EffectiveVstId(fader, layer) > 0,
        LiveAutomationKind.Audio => (EffectiveFaderBinding.EffectiveAudio(fader, layer)?.SoundLevel ?? 0) > 0,
        _ => false,
    };
}
