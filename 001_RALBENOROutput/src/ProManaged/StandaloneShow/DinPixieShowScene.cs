namespace RALBENOR.Output.ProManaged.StandaloneShow;

/// <summary>
/// One scene of a $ON5 show: the time it ends at and one frame per universe.
/// </summary>
public sealed record DinPixieShowScene (uint EndTimeMs, IReadOnlyList<ReadOnlyMemory<byte>> Frames);
