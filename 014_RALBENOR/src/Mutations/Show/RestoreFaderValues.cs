using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>Restores each listed fader to its home value. Hand-written palette links on the
/// affected faders are unlinked first; afterwards the saved palette links that are missing
/// from the active program and still resolve are re-added and their linked values played.</summary>
public sealed record RestoreFaderValues(
    IReadOnlyList<BulkHomeUpdate> Updates,
    IReadOnlyDictionary<PaletteLinkKey, Guid>? SavedLinks = null
) : IDivisiblePerformanceShowMutation, IFixtureStampedShowMutation
{
    /// <summary>The keyed writes, one per affected fader, each carrying the fader's home value.</summary>
    public IReadOnlyList<BulkHomeUpdate> Updates { get; init; } = Updates;

    /// <summary>Palette links to re-add after the per-fader writes, where they are missing from
    /// the active program and still resolve to a palette entry.</summary>
    public IReadOnlyDictionary<PaletteLinkKey, Guid>? SavedLinks { get; init; } = SavedLinks;

    /// <inheritdoc />
    public string Description => "Restore selected to baseline";

    // IPerformanceShowMutation: the keyed-write set, for head staging/filtering.
    /// <inheritdoc />
    public IEnumerable<AttributeKey> Touches => Updates.Select(static u => u.Key);

    /// <inheritdoc />
    public IPerformanceShowMutation Only(Func<AttributeKey, bool> keeps) =>
        DivisibleShowMutations.For(this, Updates, static u => u.Key, keeps, kept => this with { Updates = kept });

    /// <summary>The live fixture index, used to unlink hand-written palette links and to
    /// re-add the saved ones.</summary>
    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, FixtureRecord>? Fixtures { get; init; }

    /// <inheritdoc />
    public IShowMutation WithFixtures(IReadOnlyDictionary<Guid, FixtureRecord>? fixtures) =>
        this with
        {
            Fixtures = fixtures,
        };

    /// <inheritdoc />
    public ShowState Apply(ShowState state)
    {
        // Unlink hand-written palette links on the affected faders first.
        var working = PaletteLinks.WithHandWritesUnlinked(
            state,
            Fixtures,
            Updates.Select(static u => u.FaderId),
            null
        );

        // Each update only rewrites its own fader's value, so order matters only if two updates
        // share a fader; then the later one wins.
        foreach (var update in Updates)
        {
            working = working.WithFaderUpdate(update.FaderId, fader => fader with { Value = update.HomeValue });
        }

        // Saved links are re-added after the home values are written, so played linked values land
        // on top of the restored faders.
        return ApplySavedLinksIfChanged(working);
    }

    /// <summary>Re-adds every <see cref="SavedLinks"/> entry for a channel of an affected fader
    /// that is missing from the active program's palette links and still resolves to a
    /// palette entry, then plays the linked values. No-op when nothing was re-added.</summary>
    private ShowState ApplySavedLinksIfChanged(ShowState state)
    {
        // Without saved links, a fixture index or an active program there is nothing to resolve
        // against, so the state is returned as it is.
        if (
            SavedLinks is not { Count: > 0 }
            || Fixtures is null
            || state.ActiveProgram is not { } program
        )
        {
            return state;
        }

        var dict = program.PaletteLinks;
        var changedAny = false;
        // Channel ids are matched against these fader ids, so only fixtures owning an affected
        // fader are considered.
        var fixtureFaders = Updates
            .Select(static u => u.FaderId)
            .ToHashSet();
        foreach (var fx in Fixtures.Values)
        {
            foreach (var ch in fx.Channels)
            {
                if (!fixtureFaders.Contains(ch.Id))
                {
                    continue;
                }

                // The key is per fixture and palette family, so several channels of one fixture in
                // the same family map to one link.
                var key = new PaletteLinkKey(
                    fx.Id,
                    RALBENOR.Data.Fixtures.ChannelKinds.PaletteFamily(ch.Metadata.Function)
                );
                if (!SavedLinks.TryGetValue(key, out var paletteId))
                {
                    continue;
                }

                // A link already present in the active program is kept; the saved one never
                // overwrites it.
                if (dict.ContainsKey(key))
                {
                    continue;
                }

                // A saved link whose palette entry no longer resolves for this fixture is dropped
                // silently rather than re-added dangling.
                if (
                    PaletteLinks.Resolve(state.Palettes, paletteId, key.Family, fx, Fixtures)
                    is not { }
                )
                {
                    continue;
                }

                dict = dict.SetItem(key, paletteId);
                changedAny = true;
            }
        }

        // Returning the same state when nothing was added avoids replaying linked values over the
        // restored home values.
        if (!changedAny)
        {
            return state;
        }

        // The program is swapped in first so the playback step sees the newly re-added links;
        // playback is given every fixture, not only the affected ones.
        return PaletteLinks.WithLinkedValuesPlayed(
            state.WithProgram(program with { PaletteLinks = dict }),
            Fixtures.Values.ToList()
        );
    }
}
