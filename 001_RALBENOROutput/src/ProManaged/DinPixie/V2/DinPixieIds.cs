/*
 * Declares the result of applying a state payload, and frame counters that outside code can read
 * but only this assembly can set.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public enum DinPixieStateApply
{
    Applied,
    NeedsRefresh
}

public sealed class DinPixieAssemblerStats
{
    public long Frames { get; internal set; }
    public long CrcErrors { get; internal set; }
    public long LengthErrors { get; internal set; }
    public long VersionErrors { get; internal set; }
    public long PartialTimeouts { get; internal set; }
    public long DiscardedBytes { get; internal set; }
}
