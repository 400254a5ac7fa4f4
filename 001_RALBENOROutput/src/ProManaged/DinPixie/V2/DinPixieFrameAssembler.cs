/*
 * Turns arbitrary chunks of received bytes into verified frames. Feed appends each chunk to one
 * fixed buffer and keeps calling Next. Next skips to the start bytes, checks version, length and
 * checksum against the layout DinPixieFrameCodec writes, and removes consumed or rejected bytes
 * with Discard. Every drop and rejection is counted in the one stats object.
 */
using System.Buffers.Binary;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Decodes the V2 frame format from an untrusted byte stream. It buffers up to its capacity, counts every
/// timeout, version, length and checksum failure in its statistics, and resynchronises on the next start
/// bytes after a rejected frame.
/// </summary>
public sealed class DinPixieFrameAssembler
{
  /// <summary>
  /// Unconsumed bytes always sit packed at positions 0 to _length - 1, because Discard shifts the
  /// rest to the front.
  /// </summary>
  private readonly byte[] _buffer;
  private int _length;
  /// <summary>
  /// Time of the last copy into the buffer, used only for the partial timeout.
  /// </summary>
  private long _lastDataMs;
  private readonly DinPixieAssemblerStats _stats = new();

  /// <summary>The assembled frame buffer must hold at least the fixed envelope around an empty payload.</summary>
  public DinPixieFrameAssembler(int capacity)
  {
    if (capacity < DinPixieFrameCodec.MinimumFrameLength)
      throw new ArgumentOutOfRangeException(nameof(capacity));

    _buffer = new byte[capacity];
  }

  public int MaxPayload => _buffer.Length - DinPixieFrameCodec.MinimumFrameLength;

  public DinPixieAssemblerStats Stats => _stats;

  public void Feed(ReadOnlySpan<byte> data, long nowMs, ICollection<DinPixieFrame> delivered)
  {
    // The timeout is checked only when new bytes arrive, so feeding an empty span drains complete
    // frames without expiring a partial one.
    if (!data.IsEmpty)
    {
      // A frame left incomplete for longer than the partial timeout belongs to an abandoned stream.
      if (_length > 0 && nowMs - _lastDataMs > DinPixieFrameCodec.PartialTimeoutMilliseconds)
      {
        Stats.PartialTimeouts++;
        _length = 0;
      }
    }

    while (true)
    {
      // Buffered frames are taken out before more bytes are copied. Next returns false only while
      // fewer bytes are held than a whole frame, and a frame never exceeds capacity, so take below
      // is always positive and the loop always progresses.
      if (Next(out DinPixieFrame frame))
      {
        delivered.Add(frame);
        continue;
      }

      if (data.IsEmpty)
        break;

      // Example: with capacity 100, _length 90 and 30 incoming bytes, take is 10. The other 20 are
      // copied on a later pass, after Next has freed space.
      int take = Math.Min(_buffer.Length - _length, data.Length);
      data.Slice(0, take).CopyTo(_buffer.AsSpan(_length));
      _length += take;
      data = data.Slice(take);
      _lastDataMs = nowMs;
    }
  }

  /// <summary>Removes the first bytes and keeps the bytes after them.</summary>
  private void Discard(int count)
  {
    Buffer.BlockCopy(_buffer, count, _buffer, 0, _length - count);
    _length -= count;
  }

  private bool Next(out DinPixieFrame frame)
  {
    frame = default;

    // Skip every byte that cannot begin a frame; a rejected frame loses only its first byte so that the
    // search resumes right after it.
    while (true)
    {
      int start = 0;
      // A StartByte1 in the last held byte is kept, since its partner may still arrive.
      while (start < _length
        && (_buffer[start] != DinPixieFrameCodec.StartByte1
          || (start + 1 != _length && _buffer[start + 1] != DinPixieFrameCodec.StartByte2)))
      {
        start++;
      }

      if (start > 0)
      {
        Stats.DiscardedBytes += start;
        Discard(start);
      }

      if (_length < DinPixieFrameCodec.HeaderLength)
        return false;

      if (_buffer[DinPixieFrameCodec.VersionOffset] != DinPixieFrameCodec.Version)
      {
        Stats.VersionErrors++;
        Discard(1);
        continue;
      }

      int payload = BinaryPrimitives.ReadUInt16LittleEndian(_buffer.AsSpan(DinPixieFrameCodec.PayloadLengthOffset));

      // The length field is checked as soon as the header is present, so an impossible length is
      // rejected at once instead of waiting for bytes that could never fit.
      if (payload > MaxPayload)
      {
        Stats.LengthErrors++;
        Discard(1);
        continue;
      }

      int covered = DinPixieFrameCodec.HeaderLength + payload;
      int frameLength = covered + DinPixieFrameCodec.ChecksumLength;

      if (_length < frameLength)
        return false;

      // The checksum is read little-endian from the bytes right after the covered ones, the same
      // place and order Seal writes it.
      if (Crc32Mpeg2.Compute(_buffer.AsSpan(0, covered)) != BinaryPrimitives.ReadUInt32LittleEndian(_buffer.AsSpan(covered)))
      {
        Stats.CrcErrors++;
        Discard(1);
        continue;
      }

      Stats.Frames++;
      frame = new DinPixieFrame(
        _buffer[DinPixieFrameCodec.OpcodeOffset],
        BinaryPrimitives.ReadUInt16LittleEndian(_buffer.AsSpan(DinPixieFrameCodec.SequenceOffset)),
        _buffer.AsSpan(DinPixieFrameCodec.HeaderLength, payload).ToArray());
      Discard(frameLength);
      return true;
    }
  }
}
