/*
 * Three MIDI bytes per binding; Disabled zeroes all three.
 */
namespace RALBENOR.Data.Services.ShowPackage;

public readonly record struct MidiBinding(byte EventType, byte Channel, byte NoteOrCc)
{
    public static MidiBinding Disabled => new(0, 0, 0);
}
