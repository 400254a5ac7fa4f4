using System.Collections.Immutable;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Replace a palette's families.
/// </summary>
/// <remarks>
/// <para>
/// The families travel as a whole, and a compare by value against the palette as it was is what says a
/// <i>Capture</i> or a reset actually changed anything, so a press that had nothing to say leaves the
/// stack alone.
/// </para>
/// <para>
/// It edits the list entry <b>in place</b>, under the same <see cref="PaletteState"/>,
/// through <see cref="PaletteListEdits.WithPalette"/>.
/// </para>
/// <para>
/// It will not <i>add</i> either: naming an entry the list does not hold is nothing.
/// </para>
/// </remarks>
public sealed record SetPaletteFamilies(
    Guid PaletteId,
    ImmutableDictionary<AttributeCategory, PaletteFamilyValues> Families,
    IReadOnlyCollection<FixtureRecord> Fixtures) : ISetupShowMutation
{
    public string Description => $"Update palette {PaletteId}";

    public ShowState Apply(ShowState state)
    {
        var palette = state.Palette(PaletteId);
        // An unknown id is not added, so the mutation is a no-op.
        if (palette is null)
        {
            return state;
        }

        // A capture or reset that reproduces the stored values exits here and returns the same
        // state instance.
        if (ValuesEqual(palette.Families, Families))
        {
            return state;
        }

        // Replaces the entry under the same PaletteState, so position and id are unchanged.
        var palettes = PaletteListEdits.WithPalette(state, palette with { Families = Families });

        // The palette list handed over is the one from before the edit.
        return PaletteLinks.WithLinkedValuesPlayed(
            PaletteLinks.SettleUnreachable(palettes, state.Palettes, Fixtures), Fixtures);
    }

    /// <summary>
    /// Whether two family maps are the same, by <b>value</b>, across every level.
    /// </summary>
    /// <remarks>
    /// By value rather than by reference, so records rebuilt with the same values compare equal and
    /// do not turn into a state change.
    /// </remarks>
    private static bool ValuesEqual(ImmutableDictionary<AttributeCategory, PaletteFamilyValues> a, ImmutableDictionary<AttributeCategory, PaletteFamilyValues> b)
    {
        // Equal counts plus every key of a matching in b is enough; no separate pass over b is
        // needed.
        return a.Count == b.Count
               && a.All(entry =>
                   b.TryGetValue(entry.Key, out var other)
                   && FamilyEqual(entry.Value, other));
    }

    private static bool FamilyEqual(PaletteFamilyValues a, PaletteFamilyValues b)
    {
        // Shared and per-fixture values must both match; a fixture key present on one side only
        // makes the families differ.
        return ValueEqual(a.Shared, b.Shared)
               && a.PerFixture.Count == b.PerFixture.Count
               && a.PerFixture.All(entry => b.PerFixture.TryGetValue(entry.Key, out var other) && ValueEqual(entry.Value, other));
    }

    private static bool ValueEqual(PaletteValue? a, PaletteValue? b)
    {
        // Null equals only null, so adding or clearing a value counts as a change.
        if (a is null || b is null)
        {
            return a is null && b is null;
        }

        // Channels compare by key and value with Equals, so a map rebuilt in another order still
        // compares equal.
        return a.Colour == b.Colour
               && a.Channels.Count == b.Channels.Count
               && a.Channels.All(entry => b.Channels.TryGetValue(entry.Key, out var other) && other.Equals(entry.Value));
    }
}
