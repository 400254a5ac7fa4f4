/*
 * A ref struct view of one mirrored output frame: its raw bytes, the time it was sent, a running
 * sequence number and a merge frame number.
 */
namespace RALBENOR.Output.Network;

public readonly ref struct MirroredFrame
{
    /// <summary>
    /// The span views the caller's buffer without copying it. Being a ref struct, the frame cannot
    /// be stored on the heap.
    /// </summary>
    private readonly ReadOnlySpan<byte> _bytes;

    private readonly DateTimeOffset _sentAtUtc;

    private readonly long _sequence;

    private readonly int _mergeFrame;

    public ReadOnlySpan<byte> Bytes => _bytes;

    public DateTimeOffset SentAtUtc => _sentAtUtc;

    public long Sequence => _sequence;

    public int MergeFrame => _mergeFrame;

    public MirroredFrame(ReadOnlySpan<byte> bytes, DateTimeOffset sentAtUtc, long sequence, int mergeFrame = 0)
    {
        _bytes = bytes;
        _sentAtUtc = sentAtUtc;
        _sequence = sequence;
        _mergeFrame = mergeFrame;
    }
}
