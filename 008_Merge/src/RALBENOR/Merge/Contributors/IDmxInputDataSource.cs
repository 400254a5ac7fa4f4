using RALBENOR.Merge.Security;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Interface for accessing DMX Input fader data with transition-aware gating.
/// </summary>
public interface IDmxInputDataSource : ITransitionAware
{
    /// <summary>True when DMX Input faders exist.</summary>
    bool HasActiveDmxInputFaders { get; }

    /// <summary>True when at least one DMX input port is active and armed.</summary>
    bool IsDmxInputActive { get; }

    /// <summary>
    /// Gets the passthrough DMX value for a registered DMX Input fader.
    /// </summary>
    byte GetInputValue(ushort universe, ushort channel);

    /// <summary>
    /// Gets all configured DMX Input faders.
    /// </summary>
    System.Collections.Generic.IEnumerable<DmxInputFaderSnapshot> GetDmxInputFaders();

    /// <summary>
    /// Optional shared security context. When set by the host, this contributor's
    /// consume + ready paths can verify its state. Default: no supervision.
    /// </summary>
    RALBENOR.Merge.Security.ISecurityContext Security => null;
}
