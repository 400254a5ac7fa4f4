namespace RALBENOR.Data;

/// <summary>
/// A control that MIDI can drive and learn (<see cref="MidiControl"/>, the MIDI-aware button).
/// </summary>
public interface IMidiControl
{
    MidiEventType MidiEventType { get; set; }
    byte MidiEventId { get; set; }
    byte MidiEventChannel { get; set; }
    bool MidiLearn { get; set; }
    bool IsSelected { get; set; }
    void OnMidiEvent(MidiEventRalbenor e);
    void OnMidiEvent(byte midiValue);
    void UpdateAutomationInfo();
}
