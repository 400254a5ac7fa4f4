/*
 * Lookup reporting which source type and instance currently drives a given universe channel.
 */
namespace RALBENOR.Merge;

public interface ISourceSnapshot
{
    (SourceType Source, int Instance) GetActiveSource(int universeId, int channelId);
}
