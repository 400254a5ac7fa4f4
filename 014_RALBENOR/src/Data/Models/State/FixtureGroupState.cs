/*
 * Describes one fixture in a group as an immutable record with compiler-generated value equality
 * over all its properties, so a copy made with a changed field compares unequal to the original.
 */
using System.Diagnostics;

namespace RALBENOR.Data.Models.State;

[DebuggerDisplay("FixtureState {DebuggerDisplay(),nq}")]
public record FixtureGroupState
{
    public uint Color { get; init; }

    public DmxAddress DmxAddress { get; init; }

    public string DmxAddressTitle { get; init; } = string.Empty;

    /// <summary>
    /// Faders starts as an empty list rather than null, so code can enumerate it on a freshly built
    /// record.
    /// </summary>
    public ImmutableListWithValueSemantics<FixtureFaderState> Faders { get; init; } = [];

    public string FixtureName { get; init; } = string.Empty;

    public string FixtureOriginalName { get; init; } = string.Empty;

    public string FixtureSize { get; init; } = string.Empty;

    public Guid Guid { get; init; }

    public Guid DatabaseId { get; init; }

    public int Id { get; init; }

    public bool IsFavourite { get; init; }

    public string Manufacturer { get; init; } = string.Empty;

    public string Mode { get; init; } = string.Empty;

    public Guid LedStripId { get; init; }
}
