/*
 * Describes a batched flush of fader channels and virtual dimmers as a show mutation that can be
 * narrowed to a subset of attributes. WriteKey and Touches derive the written faders and affected
 * attribute keys from both lists. Only rebuilds the batch around a key predicate. Apply unlinks
 * hand writes, then writes the fader flushes, then the virtual dimmer values, passing along the
 * Fixtures map attached by WithFixtures.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

public sealed record FlushFadersBatch(
    IReadOnlyList<FaderFlush> Flushes,
    IReadOnlyList<VirtualDimmerFlush> VirtualDimmers) : IDivisiblePerformanceShowMutation
{
    public FlushFadersBatch(IReadOnlyList<FaderFlush> flushes)
        : this(flushes, Array.Empty<VirtualDimmerFlush>())
    {
    }

    public string Description => $"Flush {Flushes.Count + VirtualDimmers.Count} faders (batch)";

    public object WriteKey =>
        FaderWriteSet.For(Flushes.Select(flush => FaderWrite.For(flush.Key, flush.ChannelId, (int)flush.Fields))
            .Concat(VirtualDimmers.Select(dimmer => FaderWrite.VirtualDimmer(dimmer.FixtureId))));

    /// <summary>
    /// Only flushes that carry the Value field and have a key contribute, each yielding one key per
    /// kind from TouchedKinds; virtual dimmers add their own keys, and Distinct drops repeats
    /// across both lists.
    /// </summary>
    public IEnumerable<AttributeKey> Touches => Flushes
        .Where(flush => flush.Fields.HasFlag(FaderFields.Value) && flush.Key.HasValue)
        .SelectMany(flush => flush.Fields.TouchedKinds(flush.Key.Value.Kind)
            .Select(kind => new AttributeKey(flush.Key.Value.FixtureId, kind)))
        .Concat(VirtualDimmers.Select(dimmer => dimmer.Key))
        .Distinct();

    public IPerformanceShowMutation? Only(Func<AttributeKey, bool> keeps)
    {
        var keptFlushes = new List<FaderFlush>(Flushes.Count);
        // Stays true only if no flush lost fields and no dimmer was dropped, so Only can hand back
        // this same instance.
        var unchanged = true;
        foreach (var flush in Flushes)
        {
            var fields = FaderFieldsFilter.Keep(flush.Fields, flush.Key, keeps);
            unchanged &= fields == flush.Fields;
            if (fields != FaderFields.None)
            {
                keptFlushes.Add(flush with { Fields = fields });
            }
        }

        var keptDimmers = VirtualDimmers.Where(dimmer => keeps(dimmer.Key)).ToList();
        unchanged &= keptDimmers.Count == VirtualDimmers.Count;

        if (!unchanged)
        {
            // Null means the predicate removed everything.
            return keptFlushes.Count == 0 && keptDimmers.Count == 0
                ? null
                : this with
                {
                    Flushes = keptFlushes,
                    VirtualDimmers = keptDimmers
                };
        }

        return this;
    }

    public IReadOnlyDictionary<Guid, FixtureRecord>? Fixtures { get; init; }

    public IShowMutation WithFixtures(IReadOnlyDictionary<Guid, FixtureRecord> fixtures) => this with { Fixtures = fixtures };

    public ShowState Apply(ShowState state)
        => state.WithHandWritesUnlinked(
                Fixtures,
                Flushes.Where(flush => flush.Fields.HasFlag(FaderFields.Value)).Select(flush => flush.ChannelId),
                VirtualDimmers.Select(dimmer => dimmer.FixtureId))
            .WithFaderFlushBatch(Flushes)
            .WithVirtualDimmerValues(VirtualDimmers);
}
