using RALBENOR.Merge.Security;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Data source for LiveAutomation timeline-driven overlay contribution.
/// </summary>
public interface ILiveAutomationOverlayDataSource : ITransitionAware
{
    /// <summary>
    /// Contribute returns without writing anything while this is false.
    /// </summary>
    bool HasLiveAutomations { get; }

    /// <summary>
    /// Gets LiveAutomation contributions for the given timestamp.
    /// </summary>
    System.Collections.Generic.IEnumerable<LiveAutomationContribution> GetContributions(long timestamp);

    /// <summary>
    /// Optional shared security context. When set by the host, this contributor's
    /// consume + ready paths can verify its state. Default: no supervision.
    /// </summary>
    RALBENOR.Merge.Security.ISecurityContext Security => null;
}

/// <summary>
/// A single LiveAutomation DMX contribution.
/// </summary>
public readonly struct LiveAutomationContribution
{
    /// <summary>
    /// Flat address: universe * 512 + channel, split back by the contributor.
    /// </summary>
    public int DmxAddress { get; init; }
    public byte Value { get; init; }
    /// <summary>
    /// Passed through as each contribution's source type, so automation entries can carry a source
    /// other than the contributor's own.
    /// </summary>
    public SourceType Source { get; init; }
}
