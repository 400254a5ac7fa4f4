#nullable enable
using RALBENOR.Data;

namespace RALBENOR.Services;

/// <summary>
/// Identifies a single incoming-message slot: a space, a channel and the per-channel id
/// (note number or CC number). <see cref="Of"/> bridges the egress event shape:
/// note on/off events collapse into the <see cref="MidiAddressSpace.Note"/> space, <c>CC</c>
/// maps onto <see cref="MidiAddressSpace.ControlChange"/> and <c>PC</c> onto <see cref="MidiAddressSpace.Program"/>;
/// any other <see cref="MidiEventType"/> has no receive counterpart and yields <c>null</c>.
/// </summary>
public readonly record struct MidiAddress(MidiAddressSpace Space, byte Channel, byte Id)
{
    /// <summary>
    /// Builds a <see cref="MidiAddress"/> from an egress event shape, or <c>null</c> for an event type that has
    /// no receive/automation counterpart.
    /// </summary>
    public static MidiAddress? Of(MidiEventType type, byte channel, byte id) => type switch
    {
        MidiEventType.NoteOnCalced or MidiEventType.NoteOffCalced => new MidiAddress(MidiAddressSpace.Note, channel, id),
        MidiEventType.CC => new MidiAddress(MidiAddressSpace.ControlChange, channel, id),
        MidiEventType.PC => new MidiAddress(MidiAddressSpace.Program, channel, id),
        _ => (MidiAddress?)null,
    };
}
