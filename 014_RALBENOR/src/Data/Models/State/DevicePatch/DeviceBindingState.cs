/*
 * Immutable record that ties a device id to an output universe number and an offset within that
 * universe.
 */
namespace RALBENOR.Data.Models.State.DevicePatch;

public sealed record DeviceBindingState
{
    public required string DeviceId { get; init; }

    public required ushort OutputUniverseNumber { get; init; }

    public required ushort OutputUniverseOffset { get; init; }
}
