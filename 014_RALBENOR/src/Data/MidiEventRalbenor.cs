/*
 * Mutable struct carrying one MIDI event as a type plus channel, id and value bytes; copying the
 * struct copies all four fields.
 */
namespace RALBENOR.Data;

public struct MidiEventRalbenor
{
    private MidiEventType _type;
    private byte _channel;
    private byte _id;
    private byte _value;

    public MidiEventType Type { readonly get => _type; set => _type = value; }
    public byte Channel { readonly get => _channel; set => _channel = value; }
    public byte Id { readonly get => _id; set => _id = value; }
    public byte Value { readonly get => _value; set => _value = value; }
}
