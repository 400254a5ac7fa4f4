/*
 * Immutable record describing one device's configuration, where DeviceId, DisplayName and Address
 * must be set at construction and changes are made by copying with `with` rather than mutating.
 */
#nullable enable
using System;
using System.Collections.Immutable;
using RALBENOR.Merge;

namespace RALBENOR.Data.Models.State.DevicePatch;

[RecordAutoEqualityComparer]
public sealed record DeviceConfigState
{
    public required string DeviceId { get; init; }

    public required string DisplayName { get; init; }

    public required string Address { get; init; }

    /// <summary>
    /// Optional text fields default to empty strings rather than null, so consumers can read them
    /// without null checks.
    /// </summary>
    public string MacAddress { get; init; } = "";

    public string SerialNumber { get; init; } = "";

    public string NetworkMask { get; init; } = "";

    public DeviceType Type { get; init; }

    public OutputMethod Method { get; init; }

    public ushort UniverseCount { get; init; }

    public ImmutableListWithValueSemantics<ushort> OutputUniverseNumbers { get; init; } = [];

    public bool IsConfigurable { get; init; }

    public string AddressForOutput { get; init; } = "";

    public string ParentDeviceId { get; init; } = "";
}
