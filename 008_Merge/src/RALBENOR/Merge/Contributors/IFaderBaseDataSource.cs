using RALBENOR.Merge.Security;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Interface for accessing Fader Base data with transition-aware gating.
/// Returns fader values and DMX addresses for contribution to DMX output.
/// </summary>
public interface IFaderBaseDataSource : ITransitionAware
{
    /// <summary>True when faders exist (UI loaded with fader data).</summary>
    bool HasFaders { get; }

    /// <summary>
    /// Gets the current fader values and addresses.
    /// </summary>
    System.ReadOnlyMemory<FaderSnapshot> GetFaders();

    /// <summary>
    /// Optional shared security context. When set by the host, this contributor's
    /// consume + ready paths can verify its state. Default: no supervision.
    /// </summary>
    RALBENOR.Merge.Security.ISecurityContext Security => null;
}

/// <summary>
/// Snapshot of a single fader's state.
/// </summary>
public readonly struct FaderSnapshot
{
    /// <summary>
    /// Value is a single byte, so a fader contributes one coarse DMX channel.
    /// </summary>
    public byte Value { get; init; }
    /// <summary>
    /// Flat address: universe * 512 + channel, e.g. 1030 is universe 2, channel 6.
    /// </summary>
    public int DmxAddress { get; init; }
    public bool IsLocked { get; init; }
}
