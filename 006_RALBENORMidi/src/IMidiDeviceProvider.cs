namespace RALBENOR.Midi;

/// <summary>MIDI inputs offered by the program's own output devices (hardware with a MIDI port).</summary>
public interface IMidiDeviceProvider
{
    event EventHandler? InputDeviceChanged;

    IEnumerable<MidiPortItem> GetInputDevices();

    IMidiDevice CreateDevice(MidiPortItem port);
}
