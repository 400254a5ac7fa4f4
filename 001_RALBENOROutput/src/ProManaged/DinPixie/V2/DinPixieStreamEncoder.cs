using System.Buffers.Binary;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Encodes one assembled stream frame into V2 serial frames, one per universe chunk.
///
/// Each frame holds a header (output address, universe, sequence number, end flag)
/// followed by the raw slot bytes.
///
/// Contract: all frames of one frame period share ONE <c>frameSeq</c> value, and the
/// last chunk of every output has the end flag set.
/// </summary>
public static class DinPixieStreamEncoder
{
  private const byte StreamDataType = 0x20;
  private const int HeaderLength = 11;
  private const int SeqOffset = 2;

  /// <summary>
  /// Encodes <paramref name="frame"/> into byte arrays — one per universe chunk.
  ///
  /// All returned frames share the same <paramref name="frameSeq"/>. The
  /// <see cref="DinPixieStreamFrame.OnWritten"/> callback is NOT applied here:
  /// the bytes may be stored or transmitted later, so invoking it is the
  /// transmitter's job once the bytes are actually written.
  /// </summary>
  public static IReadOnlyList<byte[]> Encode(DinPixieStreamFrame frame, ushort frameSeq)
  {
    ArgumentNullException.ThrowIfNull(frame);

    // The first pass checks every universe before any frame is built, so bad input throws without
    // partial output. It also counts the frames so the array is sized exactly.
    int total = 0;
    for (int oi = 0; oi < frame.Outputs.Count; oi++)
    {
      DinPixieStreamOutput output = frame.Outputs[oi];
      for (int ui = 0; ui < output.Universes.Count; ui++)
      {
        DinPixieStreamUniverse universe = output.Universes[ui];
        // Universe numbers must be below UNIVERSE_COUNT. Equal or larger values are rejected.
        if (universe.Universe >= V2.FlagsAndAddr.UNIVERSE_COUNT)
          throw new ArgumentException(
              $"Universe {universe.Universe} out of range 0..{FlagsAndAddr.UNIVERSE_MAX}", nameof(frame));
        // Slot counts above the wire cap are rejected. An empty slot block passes and yields a
        // header-only frame.
        if (universe.Slots.Length > DinPixieSerialUniverse.MAX_SLOTS_PER_FRAME)
          throw new ArgumentException(
              $"Above the {DinPixieSerialUniverse.MAX_SLOTS_PER_FRAME}-slot wire cap: universe carries {universe.Slots.Length} slots", nameof(frame));
        total++;
      }
    }

    // Frames are ordered by output, then by universe within that output, matching the input lists.
    var frames = new byte[total][];
    int k = 0;
    for (int oi = 0; oi < frame.Outputs.Count; oi++)
    {
      DinPixieStreamOutput output = frame.Outputs[oi];
      for (int ui = 0; ui < output.Universes.Count; ui++)
      {
        DinPixieStreamUniverse universe = output.Universes[ui];
        // The payload length is the header plus the slots, so 512 slots give 11 + 512 = 523 bytes.
        byte[] wire = DinPixieFrameCodec.CreateFrame(StreamDataType, 0, HeaderLength + universe.Slots.Length);
        Span<byte> payload = DinPixieFrameCodec.GetPayload(wire);
        payload[0] = output.Output;
        payload[1] = universe.Universe;
        // The sequence number goes little-endian into payload bytes 2..3. It is identical in every
        // frame of this call.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.Slice(SeqOffset), frameSeq);
        // Only the last universe in an output's list gets the end flag. An output with no
        // universes produces no frame at all.
        bool isLastChunkOfOutput = (ui == output.Universes.Count - 1);
        payload[SeqOffset + sizeof(ushort)] = (byte)(isLastChunkOfOutput ? 1 : 0);
        universe.Slots.Span.CopyTo(payload.Slice(HeaderLength));
        DinPixieFrameCodec.Seal(wire);
        frames[k] = wire;
        k++;
      }
    }
    return frames;
  }
}

/// <summary>
/// A single DMX-sized data block for one universe / serial output in a stream frame.
/// Wrapped in <see cref="ReadOnlyMemory{T}"/> so it's explicit that the byte array must
/// remain stable until the frame is encoded (do not mutate after enqueuing).
/// </summary>
public sealed record DinPixieStreamUniverse(byte Universe, ReadOnlyMemory<byte> Slots);
/// <summary>
/// All universe payloads destined for a single serial output address in one assembled
/// frame. Each entry inside <see cref="Universes"/> becomes one V2 frame on the serial wire.
/// </summary>
public sealed record DinPixieStreamOutput(byte Output, IReadOnlyList<DinPixieStreamUniverse> Universes);
/// <summary>
/// An assembled frame ready for the serial pipeline: every output's universe list plus a
/// completion callback. Consumed by <see cref="DinPixieStreamEncoder"/>, which byte-builds
/// the V2 frames directly.
/// </summary>
public sealed record DinPixieStreamFrame(
    IReadOnlyList<DinPixieStreamOutput> Outputs
)
{
  /// <summary>
  /// Encode never invokes this callback.
  /// </summary>
  public Action? OnWritten { get; init; }
}
