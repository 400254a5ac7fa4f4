using RALBENOR.Data;

namespace RALBENOR.Midi;

/// <summary>An opened MIDI input that raises each message it receives.</summary>
public interface IMidiDevice : IDisposable
{
    event EventHandler<MidiEventRalbenor>? MidiEvent;
}
