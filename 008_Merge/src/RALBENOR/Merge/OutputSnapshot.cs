using OutputConstants = RALBENOR.Merge.Service.ProgramFadeChannelPlan;

namespace RALBENOR.Merge;

/// <summary>
/// Immutable snapshot of merge output.
/// Thread-safe for consumers to read.
/// </summary>
public sealed class OutputSnapshot : IOutputSnapshot
{
    /// <summary>
    /// Zero universes, so every lookup on this instance returns an empty span or zero.
    /// </summary>
    public static readonly OutputSnapshot Empty = new(0, 0, Array.Empty<byte>(), 0);

    /// <summary>
    /// The most universes an output frame carries: the program registers its merge service with 32
    /// and routes RALBENOR universes 1 to 32 to devices.
    /// </summary>
    public const int MaxUniverseCount = 32;

    /// <summary>
    /// DMX channels of one universe, as the engine lays them out.
    /// </summary>
    public const int UniverseChannelCount = OutputConstants.ChannelsPerUniverse;

    public long Timestamp { get; }
    public int FrameNumber { get; }
    public int UniverseCount => _universeCount;

    private readonly byte[] _buffer;
    private readonly int _universeCount;

    /// <summary>
    /// The buffer is kept, not copied; the engine hands in one of its rotating snapshot buffers, so
    /// the caller must not write to it while the snapshot is published.
    /// </summary>
    internal OutputSnapshot(
        long timestamp,
        int frameNumber,
        byte[] buffer,
        int universeCount)
    {
        Timestamp = timestamp;
        FrameNumber = frameNumber;
        _buffer = buffer;
        _universeCount = universeCount;
    }

    public ReadOnlySpan<byte> GetUniverse(int universeId)
    {
        // The unsigned cast rejects negative ids and ids past the count in one comparison.
        if ((uint)universeId >= (uint)_universeCount)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        return _buffer.AsSpan(universeId * OutputConstants.ChannelsPerUniverse, OutputConstants.ChannelsPerUniverse);
    }

    public byte GetValue(int universeId, int channelId)
    {
        if ((uint)universeId >= (uint)_universeCount)
        {
            return 0;
        }

        if ((uint)channelId >= (uint)OutputConstants.ChannelsPerUniverse)
        {
            return 0;
        }

        return _buffer[universeId * OutputConstants.ChannelsPerUniverse + channelId];
    }

    /// <summary>
    /// Only the used part is returned; the backing array can be longer than universeCount times
    /// ChannelsPerUniverse.
    /// </summary>
    public ReadOnlySpan<byte> GetFlatBuffer()
    {
        return _buffer.AsSpan(0, _universeCount * OutputConstants.ChannelsPerUniverse);
    }

    /// <summary>
    /// Full copy of the backing array, so the clone stays valid after the engine reuses the
    /// original buffer.
    /// </summary>
    public IOutputSnapshot Clone()
    {
        var buffer = new byte[_buffer.Length];
        _buffer.AsSpan().CopyTo(buffer);
        return new OutputSnapshot(Timestamp, FrameNumber, buffer, _universeCount);
    }
}
