using RALBENOR.Merge.Security;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Interface for accessing Programmer data with transition-aware gating.
/// Returns Programmer fader values and DMX addresses for contribution to DMX output.
/// </summary>
public interface IProgrammerDataSource : ITransitionAware
{
    /// <summary>True when programmer faders exist (UI loaded with fader data).</summary>
    bool HasProgrammerFaders { get; }

    /// <summary>
    /// Gets the current programmer fader values and addresses.
    /// </summary>
    System.ReadOnlyMemory<ProgrammerSnapshot> GetProgrammerFaders();

    /// <summary>
    /// Optional shared security context. When set by the host, this contributor's
    /// consume + ready paths can verify its state. Default: no supervision.
    /// </summary>
    RALBENOR.Merge.Security.ISecurityContext Security => null;
}

/// <summary>
/// Snapshot of a single programmer fader's state.
/// </summary>
public readonly struct ProgrammerSnapshot
{
    /// <summary>
    /// A single byte per fader, written to one channel.
    /// </summary>
    public byte Value { get; init; }
    /// <summary>
    /// Flat address: universe * 512 + channel.
    /// </summary>
    public int DmxAddress { get; init; }
}
