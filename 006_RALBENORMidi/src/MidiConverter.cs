/*
 * Turns one three-byte MIDI message into a sequence holding exactly one event. The status byte is
 * first tested against the channel-message checks, which look only at its upper nibble, and then
 * against the system real-time checks, which need an exact byte; the first match sets the event
 * type. For channel messages the low nibble becomes the channel, while real-time messages get
 * channel 0. A status that matches nothing is logged and still returned, typed Unknown.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using Serilog;

namespace RALBENOR.Midi;

/// <summary>
/// A utility for converting midi bytes into ralbenor midi events.
/// </summary>
public sealed class MidiConverter
{
    /// <summary>
    /// Parses midi data bytes into midi events.
    /// </summary>
    /// <param name="midiData">The midi data to parse.</param>
    /// <returns>A collection of <see cref="MidiEventRalbenor"/> instances parsed from the provided midi data.</returns>
    public IEnumerable<MidiEventRalbenor> ParseMidiData(byte[] midiData)
    {
        // Throws unless exactly three bytes are given, so even single-byte real-time messages must
        // arrive padded to three.
        Guard.HasSizeEqualTo(midiData, 3, nameof(midiData));

        byte status = midiData[0];
        byte data1 = midiData[1];
        byte data2 = midiData[2];

        MidiEventRalbenor midiEvent = new() { Type = MidiEventType.Unknown };

        if (IsNoteOn(status))
        {
            midiEvent.Type = MidiEventType.NoteOn;
            // Example: status 0x93 gives 0x93 & 0xF0 = 0x90, which is Note On, and 0x93 & 0x0F =
            // 3, which is channel 3.
            midiEvent.Channel = (byte)(status & 0x0F);
            midiEvent.Id = data1;
            // Data2 is copied as is, so a Note On with value 0 stays a NoteOn event with Value 0.
            midiEvent.Value = data2;
        }
        else
        if (IsNoteOff(status))
        {
            midiEvent.Type = MidiEventType.NoteOff;
            midiEvent.Channel = (byte)(status & 0x0F);
            midiEvent.Id = data1;
            midiEvent.Value = data2;
        }
        else
        if (IsControlChange(status))
        {
            midiEvent.Type = MidiEventType.ControlChange;
            midiEvent.Channel = (byte)(status & 0x0F);
            midiEvent.Id = data1;
            midiEvent.Value = data2;
        }

        else //Handle universal 
        if (IsTimingClock(status))
        {
            midiEvent.Type = MidiEventType.MidiTimeClock;
            midiEvent.Channel = 0;
            midiEvent.Id = data1;
            midiEvent.Value = data2;
        }
        else
        if (IsActiveSensing(status))
        {
            midiEvent.Type = MidiEventType.ActiveSensing;
            midiEvent.Channel = 0;
            midiEvent.Id = data1;
            midiEvent.Value = data2;
        }
        else
        if (IsStart(status))
        {
            midiEvent.Type = MidiEventType.Start;
            midiEvent.Channel = 0;
            midiEvent.Id = data1;
            midiEvent.Value = data2;
        }
        else
        if (IsStop(status))
        {
            midiEvent.Type = MidiEventType.Stop;
            midiEvent.Channel = 0;
            midiEvent.Id = data1;
            midiEvent.Value = data2;
        }
        else
        if (IsContinue(status))
        {
            midiEvent.Type = MidiEventType.Continue;
            midiEvent.Channel = (byte)(status & 0x0F);
            midiEvent.Id = 0;
            midiEvent.Value = data1;
        }
        else
        {
            // No fields are set here, so Channel, Id and Value keep their defaults.
            Log.Error("Unknown MIDI event received. Status: {Status}", status);
        }

        return [midiEvent];
    }

    /// <summary>
    /// Masking keeps any of the 16 channels matching, e.g. 0x8F &amp; 0xF0 = 0x80.
    /// </summary>
    internal static bool IsNoteOff(byte status) => (status & 0xF0) == 0x80;

    internal static bool IsNoteOn(byte status) => (status & 0xF0) == 0x90;

    internal static bool IsControlChange(byte status) => (status & 0xF0) == 0xB0;

    /// <summary>
    /// Real-time statuses have no channel nibble, so the whole byte is compared.
    /// </summary>
    internal static bool IsTimingClock(byte status) => status == 0xF8;

    internal static bool IsActiveSensing(byte status) => status == 0xFE;

    internal static bool IsStart(byte status) => status == 0xFA;

    internal static bool IsStop(byte status) => status == 0xFC;

    internal static bool IsContinue(byte status) => status == 0xFB;
}
