/*
 * Builds outgoing frames in the layout the assembler parses: header fields, then the payload, then
 * a little-endian Crc32Mpeg2 value over all preceding bytes. Encode shows the required order.
 * AllocateFrame writes the header, the payload is then filled in, and Seal runs last, because it
 * hashes whatever the frame holds at that moment.
 */
using System.Buffers.Binary;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Frame codec. The two start bytes open each frame and the checksum guards every byte before it, so a frame
/// is rejected on either a bad start sequence or a bad checksum.
/// </summary>
public static partial class DinPixieFrameCodec
{
  /// <summary>Encodes one frame carrying the given opcode, sequence number, and payload.</summary>
  public static byte[] Encode(byte opcode, ushort seq, ReadOnlySpan<byte> payload)
  {
    byte[] frame = AllocateFrame(opcode, seq, payload.Length);
    // The payload must be in place before Seal, or the checksum would cover zero bytes instead.
    payload.CopyTo(PayloadRegion(frame));
    Seal(frame);
    return frame;
  }

  /// <summary>Allocates a frame whose every byte but the payload and its checksum is written.</summary>
  internal static byte[] AllocateFrame(byte opcode, ushort seq, int payloadLength)
  {
    // The uint cast makes a negative length fail as well, since -1 becomes 4294967295.
    if ((uint)payloadLength > DinPixieFrameCodec.MaximumPayloadLength)
      throw new ArgumentOutOfRangeException(nameof(payloadLength));

    byte[] frame = new byte[DinPixieFrameCodec.HeaderLength + payloadLength + DinPixieFrameCodec.ChecksumLength];
    WriteFrameFields(frame, opcode, seq, payloadLength);
    return frame;
  }

  /// <summary>Writes the two start bytes, the version, the opcode, the sequence number, and the length field.</summary>
  internal static void WriteFrameFields(Span<byte> frame, byte opcode, ushort seq, int payloadLength)
  {
    // Rechecked because this method can also write into a caller's own span without going through
    // AllocateFrame.
    if ((uint)payloadLength > DinPixieFrameCodec.MaximumPayloadLength)
      throw new ArgumentOutOfRangeException(nameof(payloadLength));

    frame[DinPixieFrameCodec.StartByte1Offset] = DinPixieFrameCodec.StartByte1;
    frame[DinPixieFrameCodec.StartByte2Offset] = DinPixieFrameCodec.StartByte2;
    frame[DinPixieFrameCodec.VersionOffset] = DinPixieFrameCodec.Version;
    frame[DinPixieFrameCodec.OpcodeOffset] = opcode;
    BinaryPrimitives.WriteUInt16LittleEndian(frame.Slice(DinPixieFrameCodec.SequenceOffset), seq);
    // Stored as 16 bits little-endian, which the assembler reads back at the same offset.
    BinaryPrimitives.WriteUInt16LittleEndian(frame.Slice(DinPixieFrameCodec.PayloadLengthOffset), (ushort)payloadLength);
  }

  /// <summary>The payload region of a frame allocated with <see cref="AllocateFrame"/>.</summary>
  internal static Span<byte> PayloadRegion(byte[] frame) =>
    frame.AsSpan(DinPixieFrameCodec.HeaderLength, frame.Length - DinPixieFrameCodec.MinimumFrameLength);

  /// <summary>Computes and writes the checksum over everything a frame holds before the checksum itself.</summary>
  internal static void Seal(byte[] frame) => Seal(frame.AsSpan());

  internal static void Seal(Span<byte> frame)
  {
    // Everything except the trailing checksum is covered. The checksum is then written into the
    // bytes after the covered part.
    int covered = frame.Length - DinPixieFrameCodec.ChecksumLength;
    BinaryPrimitives.WriteUInt32LittleEndian(frame.Slice(covered), Crc32Mpeg2.Compute(frame.Slice(0, covered)));
  }
}
