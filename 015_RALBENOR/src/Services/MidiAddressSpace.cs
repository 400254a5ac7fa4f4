/*
 * Distinguishes three MIDI address spaces: control change, note and program.
 */
namespace RALBENOR.Services;

public enum MidiAddressSpace
{
    ControlChange,
    Note,
    Program
}
