/*
 * Read access to received DMX values per universe and channel, plus each universe's receive status
 * and last-received timestamp.
 */
namespace RALBENOR.Merge.Contributors;

public interface IDmxInputSource
{
    byte GetValue(ushort universe, ushort channel);
    bool IsReceiving(ushort universe);
    long GetLastReceivedTimestamp(ushort universe);
}
