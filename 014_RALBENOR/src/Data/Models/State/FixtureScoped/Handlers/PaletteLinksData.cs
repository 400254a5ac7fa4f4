/*
 * Maintains palette links keyed by fixture id and family. Remove drops every link that belongs to
 * a removed fixture. Clone gives each clone fixture the same palette its source has for each
 * family. Restore adds links back from a snapshot for the removal fixtures without overwriting
 * links that exist now. Unchanged dictionaries are detected by reference, and the original program
 * is then returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.Models.State.FixtureScoped.Handlers;

public sealed class PaletteLinksData : IFixtureScopedProgramData
{
    public bool Holds(ProgramState program, FixtureRemovalKeys keys)
    {
        // There is nothing to find when there are no links or no fixture ids.
        if (program.PaletteLinks.IsEmpty || keys.FixtureIds.Count == 0)
            return false;

        foreach (PaletteLinkKey key in program.PaletteLinks.Keys)
        {
            if (keys.FixtureIds.Contains(key.FixtureId))
                return true;
        }

        return false;
    }

    public ProgramState Remove(ProgramState program, FixtureRemovalKeys keys)
    {
        if (!Holds(program, keys))
            return program;

        // Collects every key for the removed fixtures and removes them in one RemoveRange call.
        List<PaletteLinkKey> keysToRemove = program.PaletteLinks.Keys
            .Where(key => keys.FixtureIds.Contains(key.FixtureId))
            .ToList();

        return program with { PaletteLinks = program.PaletteLinks.RemoveRange(keysToRemove) };
    }

    public ProgramState Clone(ProgramState program, FixtureCloneKeys keys)
    {
        if (program.PaletteLinks.IsEmpty || keys.SourceToCloneFixtureId.Count == 0)
            return program;

        System.Collections.Immutable.ImmutableDictionary<PaletteLinkKey, Guid> links = program.PaletteLinks;

        // The loop reads the original PaletteLinks, not links, so links just written for clones
        // are not visited again. For example, (F1, Color) -> P with F1 -> F2 adds (F2, Color) -> P
        // and overwrites any F2 link for that family.
        foreach ((PaletteLinkKey key, Guid paletteId) in program.PaletteLinks)
        {
            if (!keys.SourceToCloneFixtureId.TryGetValue(key.FixtureId, out Guid cloneFixtureId))
                continue;

            links = links.SetItem(new PaletteLinkKey(cloneFixtureId, key.Family), paletteId);
        }

        return ReferenceEquals(links, program.PaletteLinks)
            ? program
            : program with { PaletteLinks = links };
    }

    public ProgramState Restore(ProgramState program, ProgramState snapshot, FixtureRemovalKeys keys)
    {
        if (snapshot.PaletteLinks.IsEmpty || keys.FixtureIds.Count == 0)
            return program;

        System.Collections.Immutable.ImmutableDictionary<PaletteLinkKey, Guid> links = program.PaletteLinks;

        foreach ((PaletteLinkKey key, Guid paletteId) in snapshot.PaletteLinks)
        {
            if (!keys.FixtureIds.Contains(key.FixtureId))
                continue;
            // A link that already exists for the key is kept; the snapshot only fills gaps.
            if (links.ContainsKey(key))
                continue;

            links = links.Add(key, paletteId);
        }

        return ReferenceEquals(links, program.PaletteLinks)
            ? program
            : program with { PaletteLinks = links };
    }
}
