/*
 * Works out the value a fixture takes from a stored palette state for one family. That is its own
 * entry, or one inferred from stored fixtures of the same database type and mode. The value is
 * combined with the family's shared value by Shared.Reaffirm, then turned into channel bytes by
 * the family's translator. HoldsValueFor follows the same lookup without building bytes.
 */
namespace RALBENOR.Data.Palettes;

/// <summary>
/// Resolves a target's palette: the shared value inherited by belonging fixtures, overridden per fixture.
/// </summary>
public static class PaletteResolver
{
    /// <summary>Resolves every channel a fixture holds, none held when the family or fixture has no value.</summary>
    public static IReadOnlyDictionary<Guid, byte>? Resolve(
        Models.State.Palettes.PaletteState palette,
        Fixtures.AttributeCategory family,
        Fixtures.FixtureRecord fixture,
        IReadOnlyDictionary<Guid, Fixtures.FixtureRecord> fixtures,
        out ApplyQuality quality
    )
    {
        // Quality is set before any early return, so a null result still reports Exact.
        quality = ApplyQuality.Exact;
        Models.State.Palettes.PaletteValue? paletteValue = ResolvedValue(palette, family, fixture, fixtures);
        if (paletteValue == null)
        {
            return null;
        }
        return PaletteTranslators.For(family).Apply(paletteValue, fixture, out quality);
    }

    /// <summary>Whether a fixture resolves any value for a family, overrides included.</summary>
    public static bool HoldsValueFor(
        Models.State.Palettes.PaletteState palette,
        Fixtures.AttributeCategory family,
        Fixtures.FixtureRecord fixture,
        IReadOnlyDictionary<Guid, Fixtures.FixtureRecord> fixtures
    )
    {
        return ResolvedValue(palette, family, fixture, fixtures) != null;
    }

    private static Models.State.Palettes.PaletteValue? ResolvedValue(
        Models.State.Palettes.PaletteState palette,
        Fixtures.AttributeCategory family,
        Fixtures.FixtureRecord fixture,
        IReadOnlyDictionary<Guid, Fixtures.FixtureRecord> fixtures
    )
    {
        Models.State.Palettes.PaletteFamilyValues? paletteFamilyValues;
        if (!palette.Families.TryGetValue(family, out paletteFamilyValues))
        {
            return null;
        }
        // A fixture's own entry wins; siblings are consulted only when it has none.
        Models.State.Palettes.PaletteValue? paletteValue = paletteFamilyValues.PerFixture.GetValueOrDefault(fixture.Id) ?? PaletteResolver.FromSiblings(paletteFamilyValues, fixture, fixtures);
        return Shared.Reaffirm(paletteFamilyValues.Shared, paletteValue);
    }

    /// <summary>Resolves a fixture not yet in the values from its saved siblings, none if they disagree.</summary>
    private static Models.State.Palettes.PaletteValue? FromSiblings(
        Models.State.Palettes.PaletteFamilyValues values,
        Fixtures.FixtureRecord fixture,
        IReadOnlyDictionary<Guid, Fixtures.FixtureRecord> fixtures
    )
    {
        // Without a database id there is no type to match siblings against.
        if (fixture.DatabaseId == Guid.Empty)
        {
            return null;
        }
        Models.State.Palettes.PaletteValue? inferred = null;
        foreach (var (key, paletteValue) in values.PerFixture)
        {
            // Stored ids absent from the fixture map, or belonging to another type or mode, are
            // skipped.
            if (!fixtures.TryGetValue(key, out var sibling) || !IsSameType(sibling, fixture))
            {
                continue;
            }
            // A single same-type sibling with no value of its own stops inference.
            Models.State.Palettes.PaletteValue? own = Shared.ControlOf(paletteValue);
            if (own == null)
            {
                return null;
            }
            // The first sibling's value is the one returned; later siblings are only checked
            // against it, and any disagreement yields null.
            if (inferred == null)
            {
                inferred = own;
            }
            else if (!inferred.IsSubsetAgreeing(own))
            {
                return null;
            }
        }
        return inferred;
    }

    private static bool IsSameType(Fixtures.FixtureRecord a, Fixtures.FixtureRecord b)
    {
        // Two records that both lack a database id never count as the same type.
        if (a.DatabaseId != Guid.Empty && a.DatabaseId == b.DatabaseId)
        {
            return string.Equals(a.Mode, b.Mode, StringComparison.Ordinal);
        }
        return false;
    }
}
