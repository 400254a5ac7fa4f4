namespace RALBENOR.Utils.RecycleBin;

/// <summary>
/// Queues recycle and delete operations for the system recycle bin and tracks which paths are
/// still waiting, so a path is not reused before its delete has settled.
/// </summary>
public interface IRecycleBinQueue
{
    Task<RecycleOutcome> RecycleAsync(IReadOnlyList<string> paths);

    Task<RecycleOutcome> DeletePermanentlyAsync(IReadOnlyList<string> paths);

    bool IsPending(string path);

    Task WhenSettled(string path);

    IReadOnlyList<string> PendingPaths { get; }

    Task DrainAsync();
}
