namespace RALBENOR.Midi;

/// <summary>
/// Builds the program's MIDI input watcher, which lists the system's inputs through DryWetMidi
/// and follows hot-plug through its device watcher.
/// </summary>
public static class MidiDeviceWatcherFactory
{
    public static IMidiDeviceWatcher Create(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        return new DryWetMidiDeviceWatcher();
    }
}
