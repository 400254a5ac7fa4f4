#nullable enable
using System.Collections.Immutable;
using RALBENOR.Merge;

namespace RALBENOR.Data.Models.State.DevicePatch;

/// <summary>
/// Describes how a single RALBENOR universe maps to a device-level output universe.
/// </summary>
[RecordAutoEqualityComparer]
public sealed record DeviceRouteEntry
{
    /// <summary>
    /// The RALBENOR-side universe number; OutputUniverseNumber is the one the device receives.
    /// </summary>
    public required ushort RalbenorUniverseNumber { get; init; }

    public required ushort OutputUniverseNumber { get; init; }

    public required OutputMethod Method { get; init; }

    /// <summary>
    /// Empty when no target address is set.
    /// </summary>
    public string TargetAddress { get; init; } = "";
}
