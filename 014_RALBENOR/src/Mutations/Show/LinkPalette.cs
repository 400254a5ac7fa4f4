using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// A show mutation that links <b>families</b> of the showing fixtures to a palette: every channel of
/// each of those families now replays the palette's value while the palette is active, played by the
/// active program. Channels of other families on the same fixtures are untouched.
///
/// <para>Linking a family also captures its current values into the clip's overrides, unless the
/// channel already has one.</para>
/// </summary>
/// <param name="PaletteId">The palette to link.</param>
/// <param name="Keys">The (fixture, family) pairs to link.</param>
/// <param name="Fixtures">The show's fixture list, captured when the action is built.</param>
public sealed record LinkPalette(
    Guid PaletteId,
    IReadOnlyList<PaletteLinkKey> Keys,
    IReadOnlyCollection<FixtureRecord> Fixtures) : IDivisiblePerformanceShowMutation
{
    public string Description
        => $"Link {this.Keys.Count} famil{(this.Keys.Count == 1 ? "y" : "ies")} to palette {this.PaletteId}";

    public IEnumerable<AttributeKey> Touches
    {
        get
        {
            IReadOnlyDictionary<Guid, FixtureRecord> fixturesById = PaletteLinks.Fold(this.Fixtures);
            // A key listed twice, or two keys naming one channel, yields each attribute key once.
            return this.Keys.Distinct().SelectMany(key => Affected(key, fixturesById)).Distinct();
        }
    }

    public IPerformanceShowMutation? Only(Func<AttributeKey, bool> keeps)
    {
        IReadOnlyDictionary<Guid, FixtureRecord> fixturesById = PaletteLinks.Fold(this.Fixtures);
        // A link is kept only if every attribute it touches passes the filter, so a link is never
        // split across parts.
        List<PaletteLinkKey> kept = this.Keys
            .Where(key => Affected(key, fixturesById).All(keeps))
            .ToList();
        // Returning the same instance when nothing was dropped lets callers detect an undivided
        // mutation by reference.
        if (kept.Count == this.Keys.Count) return this;
        return kept.Count == 0 ? null : this with { Keys = kept };
    }

    /// <summary>The attributes a link touches — every channel of the fixture that maps into the link's family.</summary>
    internal static IEnumerable<AttributeKey> Affected(PaletteLinkKey key, IReadOnlyDictionary<Guid, FixtureRecord> fixturesById)
    {
        // A fixture missing from the captured list touches nothing.
        if (!fixturesById.TryGetValue(key.FixtureId, out FixtureRecord? fixture)) return [];

        IEnumerable<AttributeKind> kinds = fixture.Channels
            .Where(channel => ChannelKinds.PaletteFamily(channel.Metadata.Function) == key.Family)
            .Select(channel => ChannelKinds.ToAttributeKind(channel.Metadata.Function));

        // A virtual dimmer follows intensity too.
        if (key.Family == AttributeCategory.Intensity && fixture.HasVirtualDimmer)
            kinds = kinds.Append(AttributeKind.VirtualDimmer);

        return kinds.Distinct().Select(kind => new AttributeKey(key.FixtureId, kind));
    }

    public ShowState Apply(ShowState state)
    {
        // Without an active program there is nowhere to store links, so the state is returned
        // unchanged.
        if (state.ActiveProgram is not { } program || state.Palette(this.PaletteId) is null) return state;

        IReadOnlyDictionary<Guid, FixtureRecord> fixturesById = PaletteLinks.Fold(this.Fixtures);
        ImmutableDictionary<PaletteLinkKey, Guid> links = program.PaletteLinks;
        ImmutableDictionary<Guid, FaderProgramData> overrides = program.Overrides;

        // Reads the values each channel holds on the clip as it stands right now.
        var values = new ProgramChannelValues(program, state.Palettes, fixturesById);

        foreach (PaletteLinkKey key in this.Keys)
        {
            if (!fixturesById.TryGetValue(key.FixtureId, out FixtureRecord? fixture)) continue;
            // A family the palette cannot resolve for this fixture gets no link and no captured
            // values.
            if (PaletteLinks.Resolve(state.Palettes, this.PaletteId, key.Family, fixture, fixturesById) is null) continue;

            // An existing link for this key is replaced, so relinking to another palette moves it.
            links = links.SetItem(key, this.PaletteId);

            foreach (ChannelRecord channel in fixture.Channels)
            {
                // Only channels in the linked family are captured, which leaves other families on
                // the same fixture as they were.
                if (ChannelKinds.PaletteFamily(channel.Metadata.Function) != key.Family) continue;

                // Capture the channel's current value; an override already in the clip is kept.
                if (!overrides.ContainsKey(channel.Id))
                    overrides = overrides.Add(channel.Id, values.Stored(fixture, channel));
            }
        }

        // Immutable SetItem may hand back the same dictionary when every key already pointed at
        // this palette, so an unchanged reference means there is nothing to apply.
        if (ReferenceEquals(links, program.PaletteLinks)) return state;

        ProgramState next = program with { PaletteLinks = links, Overrides = overrides };
        // The linked values are played at once, so the output matches the palette straight after
        // linking.
        return PaletteLinks.WithLinkedValuesPlayed(state.WithProgram(next), this.Fixtures);
    }
}
