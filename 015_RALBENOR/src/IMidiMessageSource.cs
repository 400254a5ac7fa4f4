using RALBENOR.Data;

namespace RALBENOR;

/// <summary>
/// A source of incoming MIDI events.
/// </summary>
public interface IMidiMessageSource
{
    /// <summary>Called with each MIDI event received.</summary>
    Action<MidiEventRalbenor>? MessageHandler { get; set; }
}
