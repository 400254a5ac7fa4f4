/*
 * Snapshot of a recording's state, end reason, scene count, duration and memory use.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed record DinPixieRecordProgress(DinPixieRecordState State, DinPixieRecordEnd End, int Scenes, uint DurationMs, long Bytes, long CapacityBytes);
