/*
 * Read-only view of one output frame: its timestamp and frame number, values by universe or single
 * channel, one flat buffer of all values, and a way to clone the view.
 */
namespace RALBENOR.Merge;

public interface IOutputSnapshot
{
    long Timestamp { get; }
    int FrameNumber { get; }
    int UniverseCount { get; }

    ReadOnlySpan<byte> GetUniverse(int universeId);
    byte GetValue(int universeId, int channelId);
    ReadOnlySpan<byte> GetFlatBuffer();

    IOutputSnapshot Clone();
}
