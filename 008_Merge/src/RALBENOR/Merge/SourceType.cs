/*
 * Kinds of source that can drive a channel, with None as zero; the alias members at the end reuse
 * values of earlier members.
 */
namespace RALBENOR.Merge;

public enum SourceType
{
    None,
    FaderBase,
    LedMapping,
    Oscillator,
    Midi,
    Scene,
    Programmer,
    Vst,
    Audio,
    Submaster,
    DmxInput,
    Automation,
    LiveOverride,
    /// <summary>
    /// Aliases share values, so SourceType.Sound equals SourceType.LedMapping, and ToString on a
    /// shared value may return either name.
    /// </summary>
    MIDI = Midi,
    Dmx = DmxInput,
    Manual = FaderBase,
    Resting = FaderBase,
    FaderOverride = Programmer,
    GoButton = Oscillator,
    Sound = LedMapping,
    Playing = Scene,
    Sum = Submaster
}
