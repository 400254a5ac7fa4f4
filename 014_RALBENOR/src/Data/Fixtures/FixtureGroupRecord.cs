using System.Collections.Immutable;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// A fixture group: its own identity plus ORDERED membership, held in
/// <see cref="FixtureIds"/>.
/// </summary>
public sealed record FixtureGroupRecord
{
    /// <summary>
    /// Key used by FixtureGroupOrder.AddLast in the groups dictionary.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>
    /// Tie-breaker in FixtureGroupOrder.Comparer when two groups share a Position.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>Optional. Empty when unset.</summary>
    public string GroupColor { get; init; } = string.Empty;

    /// <summary>Ordered: first entry is the group's first member.</summary>
    public required ImmutableArray<Guid> FixtureIds { get; init; }

    /// <summary>
    /// Only stored here; whether a group is removed when empty is decided elsewhere.
    /// </summary>
    public bool AutoDeleteWhenEmpty { get; init; }

    /// <summary>The left→right sort position. Distinct from
    /// <see cref="FixtureIds"/> membership order; see
    /// <see cref="FixtureGroupOrder"/>.</summary>
    public int Position { get; init; }
}
