using RALBENOR.Merge.Security;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Interface for accessing LED Mapping engine output with transition-aware gating.
/// </summary>
public interface ILedMappingDataSource : ITransitionAware
{
    /// <summary>True when LED mapping engine is initialized.</summary>
    bool HasLedMappingEngine { get; }

    /// <summary>True when in LED mapping mode.
    /// When true, LED output should be injected into the merge engine.</summary>
    bool HasActiveLedMapping { get; }

    /// <summary>True when active content declares LED mapping.</summary>
    bool HasLedMappingConfigured { get; }

    /// <summary>
    /// Gets the current LED values for injection into merge.
    /// </summary>
    System.ReadOnlyMemory<LedChannelOutput> GetLedContributions();

    /// <summary>
    /// Clears held LED output to prevent stale values.
    /// </summary>
    void ClearHeldState();

    /// <summary>
    /// Optional shared security context. When set by the host, this contributor's
    /// consume + ready paths can verify its state. Default: no supervision.
    /// </summary>
    RALBENOR.Merge.Security.ISecurityContext Security => null;
}

/// <summary>
/// Snapshot of a single LED channel output ready for merge injection.
/// </summary>
public readonly struct LedChannelOutput
{
    /// <summary>DMX address. Universe = DmxAddress / 512, Channel = DmxAddress % 512.</summary>
    public int DmxAddress { get; init; }
    /// <summary>
    /// Second flat address kept beside DmxAddress, since Value is a ushort and does not fit one
    /// 8-bit channel.
    /// </summary>
    public int FineDmxAddress { get; init; }

    /// <summary>LED channel value.</summary>
    public ushort Value { get; init; }
}
