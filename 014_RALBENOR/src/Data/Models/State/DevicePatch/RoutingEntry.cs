namespace RALBENOR.Data.Models.State.DevicePatch;

/// <summary>Immutable MVU-compatible routing entry.</summary>
/// <param name="DeviceId">The device identifier.</param>
/// <param name="Address">The device's network address.</param>
/// <param name="OutputUniverseNumber">The ArtNet output universe number.</param>
/// <param name="Method">The output delivery method.</param>
/// <param name="TargetAddress">The target address, empty by default.</param>
public sealed record RoutingEntry
{
    public required string DeviceId { get; init; }
    public required string Address { get; init; }
    public required ushort OutputUniverseNumber { get; init; }
    public required OutputMethod Method { get; init; }
    /// <summary>
    /// Defaults to the empty string rather than null, so record equality and string handling never
    /// meet a null here.
    /// </summary>
    public string TargetAddress { get; init; } = "";
}
