/*
 * Positional record holding a MIDI event type, with the channel and id each stored as a byte.
 */
namespace RALBENOR.Data.Models.State;

public sealed record MidiMappingData(MidiEventType EventType, byte Channel, byte Id);
