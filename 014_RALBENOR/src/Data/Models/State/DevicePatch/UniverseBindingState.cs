namespace RALBENOR.Data.Models.State.DevicePatch;

/// <summary>Immutable snapshot of a device's universe-to-output binding.</summary>
/// <param name="DeviceId">The device identifier.</param>
/// <param name="RalbenorUniverseNumber">The RALBENOR universe number.</param>
/// <param name="OutputUniverseNumber">The ArtNet output universe number.</param>
public sealed record UniverseBindingState
{
    /// <summary>
    /// Record equality compares every property, so two bindings are equal only when device, RALBENOR
    /// universe and output universe all match.
    /// </summary>
    public required string DeviceId { get; init; }
    public required ushort RalbenorUniverseNumber { get; init; }
    public required ushort OutputUniverseNumber { get; init; }
}
