using RALBENOR.Midi;

namespace RALBENOR.Data.ViewModels;

/// <summary>
/// Опис MIDI DMX контролу для відображення у UI.
/// </summary>
/// <param name="Text">Текст для відображення (напр., "CC 74 Ch1" або "Not mapped").</param>
/// <param name="HasMapping">Чи існує mapping для цього контролу.</param>
public sealed record MidiDisplayInfo(string Text, bool HasMapping)
{
    /// <summary>
    /// Порожній стан (not mapped).
    /// </summary>
    public static MidiDisplayInfo Empty => new(string.Empty, false);

    /// <summary>
    /// Формує display info з mapping.
    /// </summary>
    public static MidiDisplayInfo FromMapping(MidiEventType type, byte channel, byte id)
    {
        // An undefined event type means no mapping exists, so callers get the shared empty state
        // with HasMapping false.
        if (type == MidiEventType.Undefined)
        {
            return Empty;
        }

        // Channels are stored zero-based and shown one-based. For example, CC 74 on channel 0
        // reads "CC 74 Ch1". NoteOn and NoteOff share one label.
        var text = type switch
        {
            MidiEventType.CC => $"CC {id} Ch{channel + 1}",
            MidiEventType.NoteOn => $"Note {id} Ch{channel + 1}",
            MidiEventType.NoteOff => $"Note {id} Ch{channel + 1}",
            MidiEventType.Program => $"PC {id} Ch{channel + 1}",
            _ => $"{type} {id} Ch{channel + 1}"
        };

        // Every defined type, including ones not listed in the switch, counts as mapped.
        return new(text, true);
    }
}
