// Stand-in for Melanchall.DryWetMidi.Core: the channel events RALBENOR converts.
namespace Melanchall.DryWetMidi.Core;

public enum MidiEventType : byte
{
    NoteOff,
    NoteOn,
    ControlChange,
    ProgramChange,
    TimingClock,
    Continue,
    ActiveSensing,
}

public abstract class MidiEvent
{
    protected MidiEvent(MidiEventType eventType) => EventType = eventType;

    public MidiEventType EventType { get; }

    public override string ToString() => EventType.ToString();
}

public sealed class NoteOnEvent(byte noteNumber, byte velocity) : MidiEvent(MidiEventType.NoteOn)
{
    public byte Channel { get; set; }
    /// <summary>
    /// Plain bytes here take any value, where DryWetMidi's SevenBitNumber and FourBitNumber reject
    /// note, velocity or channel values that are out of range.
    /// </summary>
    public byte NoteNumber { get; set; } = noteNumber;
    public byte Velocity { get; set; } = velocity;
    public override string ToString() => $"Note On [{Channel}] ({NoteNumber}, {Velocity})";
}

public sealed class NoteOffEvent(byte noteNumber, byte velocity) : MidiEvent(MidiEventType.NoteOff)
{
    public byte Channel { get; set; }
    public byte NoteNumber { get; set; } = noteNumber;
    public byte Velocity { get; set; } = velocity;
    public override string ToString() => $"Note Off [{Channel}] ({NoteNumber}, {Velocity})";
}

public sealed class ControlChangeEvent(byte controlNumber, byte controlValue) : MidiEvent(MidiEventType.ControlChange)
{
    public byte Channel { get; set; }
    public byte ControlNumber { get; set; } = controlNumber;
    public byte ControlValue { get; set; } = controlValue;
    public override string ToString() => $"Control Change [{Channel}] ({ControlNumber}, {ControlValue})";
}

public sealed class ProgramChangeEvent(byte programNumber) : MidiEvent(MidiEventType.ProgramChange)
{
    public byte Channel { get; set; }
    public byte ProgramNumber { get; set; } = programNumber;
    public override string ToString() => $"Program Change [{Channel}] ({ProgramNumber})";
}
