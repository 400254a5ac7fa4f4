// Stand-in for managed-midi's Commons.Music.Midi: port details, received-data arguments and the
// MidiEvent parser RALBENOR calls.
namespace Commons.Music.Midi;

public interface IMidiPortDetails
{
    string Id { get; }
    string Name { get; }
}

public class MidiReceivedEventArgs : EventArgs
{
    public long Timestamp { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public int Start { get; set; }
    public int Length { get; set; }
}

public readonly struct MidiEvent
{
    public const byte NoteOff = 0x80;
    public const byte NoteOn = 0x90;
    public const byte PAf = 0xA0;
    public const byte CC = 0xB0;
    public const byte Program = 0xC0;
    public const byte CAf = 0xD0;
    public const byte Pitch = 0xE0;
    public const byte SysEx1 = 0xF0;
    public const byte MtcQuarterFrame = 0xF1;
    public const byte SongPositionPointer = 0xF2;
    public const byte SongSelect = 0xF3;
    public const byte TuneRequest = 0xF6;
    public const byte SysEx2 = 0xF7;
    public const byte MidiClock = 0xF8;
    public const byte MidiTick = 0xF9;
    public const byte MidiStart = 0xFA;
    public const byte MidiContinue = 0xFB;
    public const byte MidiStop = 0xFC;
    public const byte ActiveSense = 0xFE;
    public const byte Reset = 0xFF;

    private readonly byte _status;

    public MidiEvent(byte status, byte msb, byte lsb)
    {
        _status = status;
        Msb = msb;
        Lsb = lsb;
    }

    /// <summary>Message type: the high nibble for channel messages, the whole byte for system ones.</summary>
    public byte EventType => _status >= 0xF0 ? _status : (byte)(_status & 0xF0);
    public byte Channel => (byte)(_status & 0x0F);
    public byte Msb { get; }
    public byte Lsb { get; }

    /// <summary>Splits raw bytes into events; running status is not used by RtMidi input.</summary>
    public static IEnumerable<MidiEvent> Convert(byte[] bytes, int index, int size)
    {
        int i = index, end = index + size;
        while (i < end)
        {
            byte status = bytes[i];
            if (status == SysEx1)
            {
                int stop = Array.IndexOf(bytes, SysEx2, i, end - i);
                i = stop < 0 ? end : stop + 1;
                yield return new MidiEvent(SysEx1, 0, 0);
                continue;
            }

            int length = FixedDataSize(status);
            byte msb = length > 0 && i + 1 < end ? bytes[i + 1] : (byte)0;
            byte lsb = length > 1 && i + 2 < end ? bytes[i + 2] : (byte)0;
            yield return new MidiEvent(status, msb, lsb);
            i += 1 + length;
        }
    }

    private static int FixedDataSize(byte statusByte) => (statusByte & 0xF0) switch
    {
        0xF0 => statusByte switch { MtcQuarterFrame or SongSelect => 1, SongPositionPointer => 2, _ => 0 },
        Program or CAf => 1,
        _ => 2,
    };
}
