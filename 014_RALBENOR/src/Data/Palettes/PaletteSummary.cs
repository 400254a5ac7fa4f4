/*
 * Builds an ordered list of summary parts for a palette, adding parts for each attribute family it
 * holds: intensity, position (a spot marker or pan and tilt), gobo, beam and colour. Mixed turns a
 * family into per-fixture entries, each passed through Shared.Reaffirm with the shared value.
 * AddCoerced and AddGobo then compare one channel across those entries and attach a value only
 * when all agree within Epsilon. Gobo parts prefer a preset name found through the fixtureOf
 * callback, while colour is read straight from the family values.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;
using System.Numerics;

namespace RALBENOR.Data.Palettes;

/// <summary>
/// Derives the summary of a palette: one part per attribute family it holds, computed from the palette's values.
/// </summary>
public static class PaletteSummary
{
    /// <summary>
    /// Tolerance for treating two channel values or colour components as equal.
    /// </summary>
    private const double Epsilon = 7.629510948348211e-06;

    /// <summary>The palette's summary parts, in family order: intensity, position, gobo, beam, colour.</summary>
    public static IReadOnlyList<PaletteSummaryPart> Describe(PaletteState palette, Func<Guid, FixtureRecord?> fixtureOf)
    {
        ArgumentNullException.ThrowIfNull(palette);
        ArgumentNullException.ThrowIfNull(fixtureOf);

        // The order of the steps below fixes the order of the returned parts.
        var parts = new List<PaletteSummaryPart>();
        if (Mixed(palette, AttributeCategory.Intensity) is { } dimmer) AddCoerced(parts, PaletteSummaryKind.Intensity, null, null, dimmer, Dimmer);

        // A spot on the position family replaces pan and tilt entirely, even when fixtures hold
        // their own position values.
        if (palette.Families.TryGetValue(AttributeCategory.Position, out var position) && position.Spot is not null)
            parts.Add(new PaletteSummaryPart(PaletteSummaryKind.Spot));
        else if (Mixed(palette, AttributeCategory.Position) is { } locus)
        {
            // Pan and tilt each get their own part, and either is skipped when no entry holds that
            // channel.
            AddCoerced(parts, PaletteSummaryKind.Pan, null, null, locus, PanFraction);
            AddCoerced(parts, PaletteSummaryKind.Tilt, null, null, locus, TiltFraction);
        }

        if (Mixed(palette, AttributeCategory.Gobo) is { } gobos)
            AddGobo(parts, gobos, fixtureOf);

        if (Mixed(palette, AttributeCategory.Beam) is { } beams)
        {
            //  Per channel: a number rides along only when some fixture holds a second channel of that type.
            foreach (var channel in Channels(beams).Where(c => ChannelKinds.PaletteFamily(c.Type) == AttributeCategory.Beam))
            {
                // Occurrences are numbered from 1. For example, if a fixture has Zoom at
                // occurrences 0 and 1, the parts read Zoom 1 and Zoom 2, but if every fixture has
                // only occurrence 0 the number is null.
                AddCoerced(parts, PaletteSummaryKind.Beam, channel.Type, Occurrence(channel, beams), beams, channel);
            }
        }

        if (palette.Families.TryGetValue(AttributeCategory.Colour, out var colour))
            AddColour(parts, colour);

        return parts;
    }

    /// <summary>
    /// A family's values per fixture, each flattened over the shared value; the shared value alone when no fixture
    /// has its own; or <see langword="null"/>.
    /// </summary>
    private static IReadOnlyList<(Guid? Fixture, PaletteValue Value)>? Mixed(PaletteState palette, AttributeCategory category)
    {
        if (!palette.Families.TryGetValue(category, out var values)) return null;
        // With no per-fixture values, the shared value stands alone with a null fixture, or the
        // family yields nothing.
        if (values.PerFixture.Count == 0)
            return values.Shared is { } shared ? [(null, shared)] : null;

        // Entries whose reaffirmed value is null are dropped, so the list can be empty and then
        // adds no parts.
        return values.PerFixture.Select(e => ((Guid?) e.Key, Shared.Reaffirm(values.Shared, e.Value))).Where(e => e.Item2 is not null)
            .Select(e => (e.Item1, e.Item2!)).ToList();
    }

    /// <summary>
    /// Channels are sorted by type, then occurrence, so the part order does not depend on
    /// dictionary order.
    /// </summary>
    private static IEnumerable<PaletteChannel> Channels(IReadOnlyList<(Guid? Fixture, PaletteValue Value)> entries) => entries.SelectMany(e => e.Value.Channels.Keys).Distinct().OrderBy(c => c.Type).ThenBy(c => c.Occurrence);

    private static int? Occurrence(PaletteChannel channel, IReadOnlyList<(Guid? Fixture, PaletteValue Value)> entries) => entries.Any(e => e.Value.Channels.Keys.Any(c => c.Type == channel.Type && c.Occurrence > 0)) ? channel.Occurrence + 1 : null;

    private static void AddCoerced(List<PaletteSummaryPart> parts, PaletteSummaryKind kind, ChannelType? type, int? occurrence, IReadOnlyList<(Guid? Fixture, PaletteValue Value)> entries, PaletteChannel channel)
    {
        // Only entries holding the channel are compared, so a fixture without it does not make the
        // value differ.
        var values = entries.Where(e => e.Value.Channels.ContainsKey(channel)).Select(e => e.Value.Channels[channel]).ToList();
        if (values.Count == 0) return;
        // Each value is compared with the first one, not pairwise.
        bool shared = values.All(v => Math.Abs(v - values[0]) <= Epsilon);
        parts.Add(new PaletteSummaryPart(kind, type, occurrence, shared ? values[0] : null));
    }

    /// <remarks>
    /// One <see cref="PaletteSummaryKind.Gobo"/> part per gobo channel: it carries the shared preset name, or else
    /// the shared value, or neither when the fixtures differ, however many distinct values there are.
    /// </remarks>
    private static void AddGobo(List<PaletteSummaryPart> parts, IReadOnlyList<(Guid? Fixture, PaletteValue Value)> entries, Func<Guid, FixtureRecord?> fixtureOf)
    {
        var channels = Channels(entries).Where(c => c.Type == ChannelType.Gobo).ToList();
        foreach (var channel in channels)
        {
            // Unlike beam, gobo parts are numbered whenever more than one gobo channel exists
            // across the entries.
            int? occurrence = channels.Count <= 1 ? null : channel.Occurrence + 1;
            var values = entries.Where(e => e.Value.Channels.ContainsKey(channel)).Select(e => (Value: e.Value.Channels[channel], Label: GoboLabel(e.Fixture, channel, e.Value.Channels[channel], fixtureOf))).ToList();
            if (values.Count == 0) continue;

            // The first entry's label is the reference, and the match ignores case in the current
            // culture.
            if (values[0].Label is { } label && values.All(v => string.Equals(v.Label, label, StringComparison.CurrentCultureIgnoreCase)))
                parts.Add(new PaletteSummaryPart(PaletteSummaryKind.Gobo, null, occurrence, null, label));
            else if (values.All(v => v.Label is null && Math.Abs(v.Value - values[0].Value) <= Epsilon))
                parts.Add(new PaletteSummaryPart(PaletteSummaryKind.Gobo, null, occurrence, values[0].Value));
            else
                parts.Add(new PaletteSummaryPart(PaletteSummaryKind.Gobo, null, occurrence));
        }
    }

    private static string? GoboLabel(Guid? fixtureId, PaletteChannel channel, double value, Func<Guid, FixtureRecord?> fixtureOf)
    {
        // A shared-only entry has no fixture, so it never gets a label.
        if (fixtureId is not { } id || fixtureOf(id) is not { } fixture) return null;
        var definition = LevelChannels.Enumerate(fixture, AttributeCategory.Gobo).FirstOrDefault(e => e.Key == channel);
        // If no gobo channel definition matches, or the match has no coarse channel, there is no
        // label.
        if (definition.Coarse is null) return null;

        // The value is matched as a DMX byte against inclusive preset ranges, and the first
        // match's name wins.
        byte dmx = LevelChannels.ToByte(value);
        return definition.Coarse.EnrichedMetadata?.Presets.FirstOrDefault(p => dmx >= p.MinValue && dmx <= p.MaxValue)?.Name;
    }

    /// <remarks>One <see cref="PaletteSummaryKind.Colour"/> part, without a colour whenever any two fixtures' values differ.</remarks>
    private static void AddColour(List<PaletteSummaryPart> parts, PaletteFamilyValues values)
    {
        // A shared colour replaces all per-fixture colours; otherwise the per-fixture colours are
        // used, skipping fixtures that have none.
        var distinct = values.Shared?.Colour is { } shared ? [shared] : values.PerFixture.Values.Select(v => v.Colour).OfType<RgbIntent>().ToList();
        // If there is no colour anywhere, no colour part is added.
        if (distinct.Count == 0) return;
        bool allSame = distinct.All(v => SameColour(v, distinct[0]));
        parts.Add(new PaletteSummaryPart(PaletteSummaryKind.Colour, null, null, null, null, allSame ? distinct[0] : null));
    }

    private static bool SameColour(RgbIntent a, RgbIntent b) =>
        Math.Abs(a.R - b.R) <= Epsilon
        && Math.Abs(a.G - b.G) <= Epsilon
        && Math.Abs(a.B - b.B) <= Epsilon;

    /// <summary>
    /// Occurrence 0 is the first channel of each type, used for intensity, pan and tilt.
    /// </summary>
    private static readonly PaletteChannel Dimmer = new(ChannelType.Dimmer, 0);
    private static readonly PaletteChannel PanFraction = new(ChannelType.Pan, 0);
    private static readonly PaletteChannel TiltFraction = new(ChannelType.Tilt, 0);
}
