/*
 * Chooses which MIDI library the app uses: RtMidi or DryWetMidi.
 */
namespace RALBENOR.Enums;

public enum MidiProviderType
{
    RtMidi,
    DryWetMidi,
}
