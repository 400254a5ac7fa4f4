using System.Collections.Immutable;

namespace RALBENOR.Data.Models.State.DevicePatch;

/// <summary>Immutable MVU-compatible multicast routing snapshot.</summary>
/// <param name="UniverseRoutes">The list of lists representing per-RALBENOR-universe routing entries.</param>
/// <param name="DeviceRoutes">The dictionary mapping device IDs to their routing entries (case-insensitive comparer).</param>
public sealed record RoutingSnapshot
{
    /// <summary>
    /// Built once, so every caller of Empty gets the same reference and reference checks against it
    /// are cheap.
    /// </summary>
    private static readonly RoutingSnapshot EmptyInstance = new();
    /// <summary>Gets the list of lists representing per-RALBENOR-universe routing entries.</summary>
    public ImmutableListWithValueSemantics<ImmutableListWithValueSemantics<RoutingEntry>> UniverseRoutes { get; init; } = new();
    /// <summary>Gets the dictionary mapping device IDs to their routing entries.</summary>
    public ImmutableDictionary<string, ImmutableArray<DeviceRouteEntry>> DeviceRoutes { get; init; } = ImmutableDictionary.Create<string, ImmutableArray<DeviceRouteEntry>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Gets the shared singleton empty routing snapshot — use instead of constructing a new empty instance.</summary>
    public static RoutingSnapshot Empty => EmptyInstance;
}
