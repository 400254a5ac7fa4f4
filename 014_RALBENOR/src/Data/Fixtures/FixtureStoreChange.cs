namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Describes a batch mutation on the fixture store: the fixtures and groups that were
/// added, removed or updated, plus the fixtures that were rejected.
///
/// CA1819: the repo convention bans arrays on public API; callers pass pre-built
/// immutable collections rather than raw <c>T[]</c>.
/// </summary>
public sealed record FixtureStoreChange
{
    /// <summary>No-delta change.</summary>
    public static readonly FixtureStoreChange Empty = new();

    /// <summary>
    /// Every list defaults to an empty ImmutableArray rather than default, so Length is safe to
    /// read; a caller that sets default(ImmutableArray) here makes HasChanges throw.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<System.Guid> AddedFixtures { get; init; } = System.Collections.Immutable.ImmutableArray<System.Guid>.Empty;

    public System.Collections.Immutable.ImmutableArray<System.Guid> RemovedFixtures { get; init; } = System.Collections.Immutable.ImmutableArray<System.Guid>.Empty;

    public System.Collections.Immutable.ImmutableArray<System.Guid> UpdatedFixtures { get; init; } = System.Collections.Immutable.ImmutableArray<System.Guid>.Empty;

    public System.Collections.Immutable.ImmutableArray<System.Guid> AddedGroups { get; init; } = System.Collections.Immutable.ImmutableArray<System.Guid>.Empty;

    public System.Collections.Immutable.ImmutableArray<System.Guid> RemovedGroups { get; init; } = System.Collections.Immutable.ImmutableArray<System.Guid>.Empty;

    public System.Collections.Immutable.ImmutableArray<System.Guid> UpdatedGroups { get; init; } = System.Collections.Immutable.ImmutableArray<System.Guid>.Empty;

    /// <summary>
    /// Rejected fixtures carry the whole record, not just an id, since a rejected fixture never
    /// entered the store and has no stored entry to look up.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<FixtureRecord> RejectedFixtures { get; init; } = System.Collections.Immutable.ImmutableArray<FixtureRecord>.Empty;

    /// <summary>
    /// Rejected fixtures are left out on purpose: a batch where every fixture was rejected reports
    /// no changes, even though RejectedFixtures is non-empty.
    /// </summary>
    public bool HasChanges =>
        AddedFixtures.Length > 0 ||
        RemovedFixtures.Length > 0 ||
        UpdatedFixtures.Length > 0 ||
        AddedGroups.Length > 0 ||
        RemovedGroups.Length > 0 ||
        UpdatedGroups.Length > 0;
}
