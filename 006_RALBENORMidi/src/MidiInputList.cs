using Melanchall.DryWetMidi.Multimedia;

namespace RALBENOR.Midi;

/// <summary>
/// A static utility class to find and acquire a list of midi input devices via <see cref="MidiInputDeviceInfo"/> read from the system.
/// </summary>
public static class MidiInputList
{
    /// <summary>
    /// Reads the list of midi input devices from the system.
    /// </summary>
    public static IReadOnlyList<MidiInputDeviceInfo> ReadFromSystem()
    {
        var result = new List<MidiInputDeviceInfo>();
        foreach (InputDevice item in InputDevice.GetAll())
        {
            try
            {
                // The device name serves as both identifier and display name. Two devices with the
                // same name therefore cannot be told apart, and the tracker treats them as one.
                result.Add(new MidiInputDeviceInfo(item.Name, item.Name));
            }
            finally
            {
                // Each InputDevice is disposed right after its name is read, even if Add throws,
                // so no device handles stay open.
                item.Dispose();
            }
        }
        return result;
    }
}
