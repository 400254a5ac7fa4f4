/*
 * Writes a fader flush into the show state, optionally scoped to one fixture attribute. Touches
 * and Only expose the affected attribute kinds, so callers can split the mutation or drop it.
 * WithFixtures stamps the fixture snapshot that Apply reads.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Mutations.Show;

public sealed record FlushFader(
    Guid ChannelId,
    FaderFields Fields,
    FaderProgramData Data,
    FaderState State,
    AttributeKey? Key)
    : IDivisiblePerformanceShowMutation, IPerformanceShowMutation, IShowMutation, IMutation<ShowState>, ILastWriteWins, IFixtureStampedShowMutation
{
    public string Description => "Flush fader state";

    public object WriteKey => FaderWrite.For(Key, ChannelId, (int)Fields);

    public IEnumerable<AttributeKey> Touches
    {
        get
        {
            // An unscoped flush reports no touched attributes.
            if (Key is not { } key)
            {
                return Enumerable.Empty<AttributeKey>();
            }

            return FaderFieldsExtensions.TouchedKinds(Fields, key.Kind)
                .Select(kind => new AttributeKey(key.FixtureId, kind));
        }
    }

    public IPerformanceShowMutation? Only(Func<AttributeKey, bool> keeps)
    {
        var kept = FaderFieldsFilter.Keep(Fields, Key, keeps);
        // When no field survives the filter, null drops the whole mutation.
        if (kept == 0)
        {
            return null;
        }

        // This instance is reused when the filter removed nothing.
        return kept == Fields ? this : this with { Fields = kept };
    }

    public IReadOnlyDictionary<Guid, FixtureRecord>? Fixtures { get; init; }

    public IShowMutation WithFixtures(IReadOnlyDictionary<Guid, FixtureRecord>? fixtures) =>
        this with { Fixtures = fixtures };

    /// <summary>
    /// Only flushes that include Value unlink the channel's palette hand writes first, using the
    /// stamped fixtures; then the flush is recorded.
    /// </summary>
    public ShowState Apply(ShowState state) =>
        (Fields.HasFlag(FaderFields.Value)
            ? PaletteLinks.WithHandWritesUnlinked(state, Fixtures, [ChannelId], null)
            : state)
        .WithFaderFlush(ChannelId, Fields, Data, State);
}
