/*
 * Translates the program's MIDI event enum into DryWetMidi's event type with one switch
 * expression, so both can be compared in DryWetMidi's terms.
 */
using DryWetMidiEventType = Melanchall.DryWetMidi.Core.MidiEventType;

namespace RALBENOR.Midi;

/// <summary>Maps the program's MIDI event types onto DryWetMidi's.</summary>
public static class MidiEventTypeExtensions
{
    /// <summary>
    /// Clock becomes TimingClock. Every other enum member, and any undefined value, yields null, so
    /// callers must handle a type that has no DryWetMidi counterpart.
    /// </summary>
    public static DryWetMidiEventType? ToMidiEventType(this RALBENOR.Data.MidiEventType type) => type switch
    {
        RALBENOR.Data.MidiEventType.NoteOn => DryWetMidiEventType.NoteOn,
        RALBENOR.Data.MidiEventType.NoteOff => DryWetMidiEventType.NoteOff,
        RALBENOR.Data.MidiEventType.ControlChange => DryWetMidiEventType.ControlChange,
        RALBENOR.Data.MidiEventType.ProgramChange => DryWetMidiEventType.ProgramChange,
        RALBENOR.Data.MidiEventType.Clock => DryWetMidiEventType.TimingClock,
        RALBENOR.Data.MidiEventType.Continue => DryWetMidiEventType.Continue,
        RALBENOR.Data.MidiEventType.ActiveSensing => DryWetMidiEventType.ActiveSensing,
        _ => null,
    };
}
