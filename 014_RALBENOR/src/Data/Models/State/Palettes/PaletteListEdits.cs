/*
 * Produces edited copies of a show's palette list rather than changing it in place. It can replace
 * one palette by Id, strip the per-fixture overrides held for a set of fixtures, or put those
 * overrides back from an earlier list passed as before. WithoutFixtures calls HoldAnyOf first, so
 * a list with nothing to strip comes back as the same instance. Both bulk edits detect change by
 * reference equality on each palette's family dictionary, and return the input list itself when no
 * palette changed.
 */
using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;
using RALBENOR.Merge;

namespace RALBENOR.Data.Models.State.Palettes;

public static class PaletteListEdits
{
    // Replaces the palette with a matching Id, or returns the state unchanged when there isn't one.
    public static ShowState WithPalette(this ShowState state, PaletteState palette)
    {
        ImmutableListWithValueSemantics<PaletteState> palettes = state.Palettes;

        for (int index = 0; index < palettes.Count; index++)
        {
            if (palettes[index].Id != palette.Id)
            {
                continue;
            }

            // SetItem builds a new list with only this index replaced. Because the method returns
            // here, only the first palette with a matching Id is ever replaced.
            ShowState next = state with { Palettes = new ImmutableListWithValueSemantics<PaletteState>(palettes.SetItem(index, palette)) };

            return next;
        }

        return state;
    }

    /// <summary>
    /// Only the keys of PerFixture are checked; Shared and Spot never count. An empty set skips the
    /// scan and answers false.
    /// </summary>
    public static bool HoldAnyOf(this ImmutableListWithValueSemantics<PaletteState> palettes, IReadOnlySet<Guid> fixtureIds)
    {
        if (fixtureIds.Count == 0)
        {
            return false;
        }

        foreach (PaletteState palette in palettes)
        {
            foreach ((AttributeCategory _, PaletteFamilyValues values) in palette.Families)
            {
                foreach (Guid fixtureId in values.PerFixture.Keys)
                {
                    if (fixtureIds.Contains(fixtureId))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public static ImmutableListWithValueSemantics<PaletteState> WithoutFixtures(this ImmutableListWithValueSemantics<PaletteState> palettes, IReadOnlySet<Guid> fixtureIds)
    {
        // Exiting early keeps the list instance unchanged, so callers comparing by reference see
        // no edit.
        if (!palettes.HoldAnyOf(fixtureIds))
        {
            return palettes;
        }

        bool any = false;

        List<PaletteState> revised = new(palettes.Count);

        foreach (PaletteState palette in palettes)
        {
            // Starts as the palette's own dictionary. SetItem and Remove return new instances, so
            // the ReferenceEquals checks below reveal whether any family was rewritten.
            ImmutableDictionary<AttributeCategory, PaletteFamilyValues> families = palette.Families;

            // Loops over the original dictionary while families is rebuilt, so later categories
            // are still read from the untouched values.
            foreach ((AttributeCategory category, PaletteFamilyValues values) in palette.Families)
            {
                if (!values.PerFixture.Keys.Any(fixtureIds.Contains))
                {
                    continue;
                }

                ImmutableDictionary<Guid, PaletteValue> perFixture = values.PerFixture.RemoveRange(values.PerFixture.Keys.Where(fixtureIds.Contains));

                ImmutableDictionary<AttributeCategory, PaletteFamilyValues> updated;

                // A family survives if anything is left in it. For example, a family holding only
                // overrides for fixtures A and B, with no Shared and no Spot, is dropped entirely
                // when both are stripped, rather than kept as an empty record.
                if (!perFixture.IsEmpty || values.Shared is not null || values.Spot.HasValue)
                {
                    updated = families.SetItem(category, values with { PerFixture = perFixture });
                }
                else
                {
                    updated = families.Remove(category);
                }

                families = updated;
            }

            if (!ReferenceEquals(families, palette.Families))
            {
                any = true;
            }

            // Palettes that were not touched keep their instance.
            revised.Add(!ReferenceEquals(families, palette.Families) ? palette with { Families = families } : palette);
        }

        if (!any)
        {
            return palettes;
        }

        return new ImmutableListWithValueSemantics<PaletteState>(revised);
    }

    // Reinstates the per-fixture overrides there were in the palettes before being apart, only where they've gone. It doesn't touch the shared values, and the spot is a whole-family record with no way to single it out.
    public static ImmutableListWithValueSemantics<PaletteState> WithRestoredFixtures(this ImmutableListWithValueSemantics<PaletteState> palettes, ImmutableListWithValueSemantics<PaletteState> before, IReadOnlySet<Guid> fixtureIds)
    {
        // An empty set has nothing to restore, so the same list is returned.
        if (fixtureIds.Count == 0)
        {
            return palettes;
        }

        bool any = false;

        List<PaletteState> revised = new(palettes.Count);

        foreach (PaletteState palette in palettes)
        {
            // Palettes are matched by Id. A palette found only in before is not brought back, and
            // one found only in the current list passes through unchanged.
            PaletteState? original = before.FirstOrDefault(entry => entry.Id == palette.Id);

            ImmutableDictionary<AttributeCategory, PaletteFamilyValues> families = palette.Families;

            if (original is not null)
            {
                foreach ((AttributeCategory category, PaletteFamilyValues originalValues) in original.Families)
                {
                    List<KeyValuePair<Guid, PaletteValue>> held = originalValues.PerFixture.Where(entry => fixtureIds.Contains(entry.Key)).ToList();

                    if (held.Count == 0)
                    {
                        continue;
                    }

                    // A family that is gone now, for example because stripping emptied it, is
                    // recreated with no Shared and no Spot.
                    PaletteFamilyValues values = families.GetValueOrDefault(category) ?? new PaletteFamilyValues();

                    // Only where they're not already there. A value set while they were apart is kept, not replaced by what it was before.
                    List<KeyValuePair<Guid, PaletteValue>> missing = held.Where(entry => !values.PerFixture.ContainsKey(entry.Key)).ToList();

                    if (missing.Count == 0)
                    {
                        continue;
                    }

                    // AddRange cannot meet a duplicate key here, because missing already excludes
                    // every fixture that is present.
                    families = families.SetItem(category, values with { PerFixture = values.PerFixture.AddRange(missing) });
                }
            }

            if (!ReferenceEquals(families, palette.Families))
            {
                any = true;
            }

            revised.Add(!ReferenceEquals(families, palette.Families) ? palette with { Families = families } : palette);
        }

        if (!any)
        {
            return palettes;
        }

        return new ImmutableListWithValueSemantics<PaletteState>(revised);
    }
}
