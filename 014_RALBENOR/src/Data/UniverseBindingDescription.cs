namespace RALBENOR.Data;

/// <summary>
/// Describes an assignment of a specific RALBENOR input universe to a Universe Offset (0-based)
/// within a physical output port.
/// This class standardizes universe values by making it explicit what kind of value is stored and where.
/// </summary>
public sealed record UniverseBindingDescription
{
    /// <summary>
    /// The sentinel for OutputUniverseNumber when only the offset is set.
    /// </summary>
    public const int LegacyOffsetOnly = -1;
    
    /// <summary>
    /// The universe in RALBENOR. This is used for logical grouping of LEDs/Devices within RALBENOR and is what the user sees.
    /// </summary>
    public ushort RalbenorUniverseNumber { get; set; }

    /// <summary>
    /// The universe offset within a physical port/interface. This is the physical address within a
    /// specified output interface that device universes are routed to.
    /// </summary>
    public ushort OutputUniverseOffset { get; set; }

    /// <summary>
    /// The one-based universe number for the output. -1 if it's not relevant.
    /// </summary>
    public int OutputUniverseNumber { get; set; } = UniverseBindingDescription.LegacyOffsetOnly;
}
