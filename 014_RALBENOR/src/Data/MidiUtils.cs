/*
 * Converts between stored zero-based offsets and one-based display indexes, and formats a MIDI
 * mapping as a label. The control overload builds a MidiMappingData from the control's fields and
 * reuses the same formatting.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data;

public static class MidiUtils
{
    const int hrOffset = 1;
    public const byte MidiMaxValue = 127;

    public static int ConvertOffsetToHumanReadableIndex(int offset)
    {
        return offset + hrOffset;
    }

    public static int ConvertHumanReadableIndexToOffset(int index)
    {
        return index - hrOffset;
    }

    /// <summary>
    /// A null mapping or an event type of None gives "---" in short form and an empty string in
    /// long form. Otherwise, short form drops a leading "Note" from the type name, and a channel
    /// offset of 0 with Id 60 ends as "…1:60".
    /// </summary>
    public static string GetMidiControlName(MidiMappingData? mapping, bool shortFormat = true)
    {
        if (mapping == null || mapping.EventType == MidiEventType.None)
        {
            return shortFormat ? "---" : string.Empty;
        }

        var eventTypeName = Enum.GetName(mapping.EventType);
        if (shortFormat && eventTypeName != null && eventTypeName.StartsWith("Note", StringComparison.Ordinal))
        {
            eventTypeName = eventTypeName.Substring(4);
        }

        int channelNumber = ConvertOffsetToHumanReadableIndex(mapping.Channel);

        return $"{eventTypeName}{channelNumber}:{mapping.Id}";
    }

    /// <summary>
    /// The name of the MIDI event a control is bound to, in the form of
    /// <see cref="GetMidiControlName(MidiMappingData?, bool)"/>.
    /// </summary>
    public static string GetMidiControlName(IMidiControl control, bool shortFormat = true) =>
        GetMidiControlName(new MidiMappingData(control.MidiEventType, control.MidiEventChannel, control.MidiEventId), shortFormat);
}
