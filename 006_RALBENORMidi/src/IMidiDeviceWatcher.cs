namespace RALBENOR.Midi;

/// <summary>Keeps the list of connected MIDI inputs and reports when it changes.</summary>
public interface IMidiDeviceWatcher : IDisposable
{
    event Action<IReadOnlyList<MidiInputDeviceInfo>>? InputsChanged;

    IReadOnlyList<MidiInputDeviceInfo> CurrentInputs { get; }

    void Start();

    void Refresh();
}
