using RALBENOR.Data;

namespace RALBENOR.Output.MidiInput
{
    /// <summary>
    /// Feeds a MIDI message into the MIDI input as if it had come from the active source.
    /// </summary>
    public interface IMidiInputInjector
    {
        void Inject(MidiEventRalbenor message);
    }
}
