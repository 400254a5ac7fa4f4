using RALBENOR.Data;

namespace RALBENOR.Utils.Automation
{
    /// <summary>A MIDI-controllable element with the name shown for it in the automation lists.</summary>
    public interface IMidiNamedControl
    {
        string Name { get; }

        IMidiControl MidiControl { get; }
    }
}
