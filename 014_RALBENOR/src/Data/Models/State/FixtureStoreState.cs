/*
 * Holds the fixture and group dictionaries in an immutable record and derives lookup views from
 * them on first access. These views are the color and LED-mapped fixture ID sets, a map from
 * universe and start channel to fixture, and the groups in a fixed order. Equality compares the
 * two dictionaries by reference, so states built from the same dictionary instances count as
 * equal.
 */
using RALBENOR.Data.Fixtures;
using System.Collections.Immutable;

namespace RALBENOR.Data.Models.State;

public sealed record FixtureStoreState
{
    public FixtureStoreState()
    {
        _colorFixtures = new(() => FilterFixtures(f => f.IsColorFixture));
        _ledMappedFixtures = new(() => FilterFixtures(f => f.IsLedMapped));
        _fixturesByAddress = new(ComputeFixturesByAddress);
        _orderedGroups = new(ComputeOrderedGroups);
    }

    /// <summary>
    /// Used by with expressions. Because it is written by hand, the Lazy fields are created fresh
    /// instead of copied, so a copy whose Fixtures or Groups changed never returns views computed
    /// from the original.
    /// </summary>
    private FixtureStoreState(FixtureStoreState original)
    {
        Fixtures = original.Fixtures;
        Groups = original.Groups;
        _colorFixtures = new(() => FilterFixtures(f => f.IsColorFixture));
        _ledMappedFixtures = new(() => FilterFixtures(f => f.IsLedMapped));
        _fixturesByAddress = new(ComputeFixturesByAddress);
        _orderedGroups = new(ComputeOrderedGroups);
    }

    public ImmutableDictionary<Guid, FixtureRecord> Fixtures { get; init; } = ImmutableDictionary<Guid, FixtureRecord>.Empty;
    public ImmutableDictionary<Guid, FixtureGroupRecord> Groups { get; init; } = ImmutableDictionary<Guid, FixtureGroupRecord>.Empty;

    public bool Equals(FixtureStoreState other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Reference comparison is cheap and consistent with GetHashCode. Two states holding equal
        // contents in different dictionary instances are not equal.
        return ReferenceEquals(Fixtures, other.Fixtures) &&
               ReferenceEquals(Groups, other.Groups);
    }

    public override int GetHashCode() => HashCode.Combine(Fixtures, Groups);

    private readonly Lazy<ImmutableHashSet<Guid>> _colorFixtures;
    public ImmutableHashSet<Guid> ColorFixtureIds => _colorFixtures.Value;

    private readonly Lazy<ImmutableHashSet<Guid>> _ledMappedFixtures;
    public ImmutableHashSet<Guid> LedMappedFixtureIds => _ledMappedFixtures.Value;

    private readonly Lazy<ImmutableSortedDictionary<(ushort Universe, ushort StartChannel), Guid>> _fixturesByAddress;
    public ImmutableSortedDictionary<(ushort Universe, ushort StartChannel), Guid> FixturesByAddress => _fixturesByAddress.Value;

    private readonly Lazy<ImmutableList<FixtureGroupRecord>> _orderedGroups;
    public ImmutableList<FixtureGroupRecord> OrderedGroups => _orderedGroups.Value;

    private ImmutableHashSet<Guid> FilterFixtures(Func<FixtureRecord, bool> predicate)
    {
        var builder = ImmutableHashSet.CreateBuilder<Guid>();
        foreach (var kvp in Fixtures)
        {
            if (predicate(kvp.Value))
                builder.Add(kvp.Key);
        }

        return builder.ToImmutable();
    }

    private ImmutableSortedDictionary<(ushort Universe, ushort StartChannel), Guid> ComputeFixturesByAddress()
    {
        var builder = ImmutableSortedDictionary.CreateBuilder<(ushort Universe, ushort StartChannel), Guid>();
        foreach (var kvp in Fixtures)
        {
            // Keys sort by universe, then start channel, so (1, 10) comes before (2, 1). If two
            // fixtures share an address, the one enumerated last overwrites the earlier.
            builder[(kvp.Value.Universe, kvp.Value.StartChannel)] = kvp.Key;
        }

        return builder.ToImmutable();
    }

    private ImmutableList<FixtureGroupRecord> ComputeOrderedGroups()
    {
        var arr = new FixtureGroupRecord[Groups.Count];
        int i = 0;
        foreach (var kvp in Groups)
            arr[i++] = kvp.Value;
        // Dictionary enumeration order is arbitrary, so this sort by FixtureGroupOrder.Comparer is
        // what gives OrderedGroups its order.
        System.Array.Sort(arr, FixtureGroupOrder.Comparer);
        var builder = ImmutableList.CreateBuilder<FixtureGroupRecord>();
        foreach (var record in arr)
            builder.Add(record);
        return builder.ToImmutable();
    }
}
