/*
 * Mutable struct pairing a display name with a MIDI event type and a byte id; readonly getters
 * avoid copies on readonly instances.
 */
namespace RALBENOR.Data;

public struct MidiControlState
{
    private string _name;
    private MidiEventType _midiEventType;
    private byte _midiEventId;
    public string Name { readonly get => _name; set => _name = value; }
    public MidiEventType MidiEventType { readonly get => _midiEventType; set => _midiEventType = value; }
    public byte MidiEventId { readonly get => _midiEventId; set => _midiEventId = value; }
}
