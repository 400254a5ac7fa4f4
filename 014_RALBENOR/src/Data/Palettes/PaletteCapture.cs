/*
 * Turns a selection's live DMX levels into palette family values. Each entry point gathers one
 * translator capture per distinct fixture and hands the list to FamilyValues. When the family's
 * translator can share and no spot is given, FamilyValues derives a shared value and keeps, for
 * each fixture, only what remains after removing it. Updated merges a fresh capture into stored
 * values: fixtures outside the selection keep their values with the old shared value folded back
 * in before sharing again, and the stored spot is carried through. A spot always suppresses the
 * shared value, so spot-aimed positions keep whole per-fixture values.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Data.Palettes;

/// <summary>
/// Helpers that capture a selection's palette values and rebuild the palette state around them.
/// </summary>
public static class PaletteCapture
{
    /// <summary>
    /// Captures, per requested family, the values a selection carries off its current look.
    /// </summary>
    public static ImmutableDictionary<Fixtures.AttributeCategory, Models.State.Palettes.PaletteFamilyValues> Capture(
        IReadOnlyList<Fixtures.FixtureRecord> selection,
        IReadOnlyCollection<Fixtures.AttributeCategory> families,
        Func<Guid, byte> dmxOf
    )
    {
        var builder = ImmutableDictionary.CreateBuilder<Fixtures.AttributeCategory, Models.State.Palettes.PaletteFamilyValues>();
        // Distinct keeps a family listed twice from being captured twice.
        foreach (Fixtures.AttributeCategory family in families.Distinct())
        {
            List<(Guid, Models.State.Palettes.PaletteValue)> captured = PaletteCapture.CapturedValues(selection, family, dmxOf);
            // A family for which no fixture yields a value is left out of the result rather than
            // stored empty.
            if (captured.Count > 0)
            {
                builder[family] = PaletteCapture.FamilyValues(family, captured);
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Recaptures a family's values from the current selection, keeping the other fixtures' values with the shared value folded in.
    /// </summary>
    public static Models.State.Palettes.PaletteFamilyValues Updated(
        Fixtures.AttributeCategory family,
        Models.State.Palettes.PaletteFamilyValues current,
        IReadOnlyList<Fixtures.FixtureRecord> selection,
        Func<Guid, byte> dmxOf
    )
    {
        List<(Guid, Models.State.Palettes.PaletteValue)> captured = PaletteCapture.CapturedValues(selection, family, dmxOf);
        // When nothing is captured, the stored values, shared value and spot are left untouched.
        if (captured.Count == 0)
        {
            return current;
        }
        // Recaptured fixtures take their fresh values; only the others are carried over below.
        HashSet<Guid> capturedIds = captured.Select(t => t.Item1).ToHashSet();
        List<(Guid, Models.State.Palettes.PaletteValue)> kept = [];
        foreach (KeyValuePair<Guid, Models.State.Palettes.PaletteValue> entry in current.PerFixture)
        {
            Guid fixtureId;
            Models.State.Palettes.PaletteValue storedValue;
            entry.Deconstruct(out fixtureId, out storedValue);
            if (!capturedIds.Contains(fixtureId))
            {
                // Reaffirm merges the old shared value with the stored per-fixture value, so the
                // kept entry stands on its own before a new shared value is derived. A null result
                // drops that fixture.
                Models.State.Palettes.PaletteValue? reaffirmed = Shared.Reaffirm(current.Shared, storedValue);
                if (reaffirmed != null)
                {
                    kept.Add((fixtureId, reaffirmed));
                }
            }
        }
        // Kept and captured ids never overlap, so no entry overwrites another in FamilyValues.
        kept.AddRange(captured);
        // Passing the stored spot keeps a spot-aimed family free of a shared value after an
        // update.
        return PaletteCapture.FamilyValues(family, kept, current.Spot);
    }

    /// <summary>Captures a selection's position values around a spot, taking no shared value.</summary>
    public static Models.State.Palettes.PaletteFamilyValues SpotAims(
        IReadOnlyList<Fixtures.FixtureRecord> selection,
        Func<Guid, byte> dmxOf,
        Vector3 spot
    )
    {
        return PaletteCapture.FamilyValues(Fixtures.AttributeCategory.Position, PaletteCapture.CapturedValues(selection, Fixtures.AttributeCategory.Position, dmxOf), spot);
    }

    /// <summary>Captures each distinct fixture's values off its current look.</summary>
    private static List<(Guid, Models.State.Palettes.PaletteValue)> CapturedValues(
        IReadOnlyList<Fixtures.FixtureRecord> selection,
        Fixtures.AttributeCategory family,
        Func<Guid, byte> dmxOf
    )
    {
        IPaletteFamilyTranslator translator = PaletteTranslators.For(family);
        List<(Guid, Models.State.Palettes.PaletteValue)> captured = [];
        // DistinctBy keeps the first record seen for each id, so a repeated fixture is captured
        // once.
        foreach (Fixtures.FixtureRecord fixture in selection.DistinctBy(f => f.Id))
        {
            Models.State.Palettes.PaletteValue? value = translator.Capture(fixture, dmxOf);
            if (value != null)
            {
                captured.Add((fixture.Id, value));
            }
        }
        return captured;
    }

    /// <summary>Builds a family's shared value off its captured values when the family shares, keeping each fixture's remaining deltas.</summary>
    private static Models.State.Palettes.PaletteFamilyValues FamilyValues(
        Fixtures.AttributeCategory family,
        IReadOnlyList<(Guid Id, Models.State.Palettes.PaletteValue Value)> captured,
        Vector3? spot = null
    )
    {
        IPaletteFamilyTranslator translator = PaletteTranslators.For(family);
        // Shared stays null when a spot is given or the translator cannot share; otherwise
        // SharedOf sees every captured value.
        Models.State.Palettes.PaletteValue? shared = (spot.HasValue || !translator.CanShare) ? null : translator.SharedOf((from t in captured select t.Value).ToList());
        ImmutableDictionary<Guid, Models.State.Palettes.PaletteValue>.Builder builder = ImmutableDictionary.CreateBuilder<Guid, Models.State.Palettes.PaletteValue>();
        foreach (var (fixtureId, value) in captured)
        {
            // A fixture whose remainder is null after the shared value is removed gets no
            // per-fixture entry.
            Models.State.Palettes.PaletteValue? remaining = ((shared != null) ? value.WithoutDeltasOf(shared) : value);
            if (remaining != null)
            {
                builder[fixtureId] = remaining;
            }
        }
        return new Models.State.Palettes.PaletteFamilyValues
        {
            Shared = shared,
            Spot = spot,
            PerFixture = builder.ToImmutable()
        };
    }
}
