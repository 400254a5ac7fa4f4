/*
 * Defines palette edits: a bundle that groups palette mutations and builds their inverse, a
 * palette rename, and a restore of a program's palette links. The bundle exposes its members only
 * as show mutations and does no validation of its own. Inverse reads the show trees from before
 * the bundle ran and reduces the members to at most two restoring mutations: one for the active
 * program's links and one for the palettes touched. RestorePaletteLinks can be narrowed to the
 * keys whose attributes pass a filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// The composite of palette edits. Shows and banks share one palette book, so a single mutation covers them.
/// </summary>
/// <remarks>
/// Not undoable. <see cref="Inverse"/> mints a composite that restores the palettes and palette links the members touched
/// from the state before the bundle was applied.
/// </remarks>
public sealed record PaletteEditBundle(
    string Description,
    IReadOnlyList<IShowMutation> Members,
    IReadOnlyCollection<FixtureRecord> Fixtures
    ) : IMutationBundle
{
    public IEnumerable<IShowMutation> ShowMutations => Members;

    public IEnumerable<IDevicePatchMutation> PatchMutations => [];

    public IEnumerable<IFixtureMutation> FixtureMutations => [];

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
    }

    /// <inheritdoc />
    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        var before = stateBefore.ShowTreesBefore;
        var members = new List<IShowMutation>();

        // Links are restored only if the earlier working state had an active program, using the
        // deduplicated keys of every link, unlink and earlier link restore among the members.
        if (before.Working.ActiveProgram is { } program)
        {
            var keys = Members
                .OfType<LinkPalette>().SelectMany(link => link.Keys)
                .Concat(Members.OfType<UnlinkPalette>().SelectMany(unlink => unlink.Keys))
                .Concat(Members.OfType<RestorePaletteLinks>().SelectMany(restore => restore.Keys))
                .Distinct()
                .ToList();

            if (keys.Count > 0) members.Add(new RestorePaletteLinks(program, keys, Fixtures));
        }

        // Every palette that a member adds, refamilies, renames or deletes is to be restored,
        // along with the ids of earlier RestorePalettes members, which are merged in below.
        var creations = Members.Select(mutation => mutation switch
        {
            AddPalette add => (Guid?)add.Palette.Id,
            SetPaletteFamilies set => set.PaletteId,
            RenamePalette rename => rename.PaletteId,
            DeletePalette delete => delete.PaletteId,
            _ => null,
        }).OfType<Guid>().Distinct().ToList();

        // Only family changes, deletions and the linked ids of earlier palette restores go into
        // this second list.
        var snapshot = Members
            .Where(mutation => mutation is SetPaletteFamilies or DeletePalette)
            .Select(mutation => mutation switch
            {
                AddPalette add => (Guid?)add.Palette.Id,
                SetPaletteFamilies set => set.PaletteId,
                RenamePalette rename => rename.PaletteId,
                DeletePalette delete => delete.PaletteId,
                _ => null,
            }).OfType<Guid>()
            .Concat(Members.OfType<RestorePalettes>().SelectMany(restore => restore.LinkedPaletteIds))
            .Distinct()
            .ToList();

        creations = creations.Concat(Members.OfType<RestorePalettes>().SelectMany(restore => restore.PaletteIds)).Distinct().ToList();

        if (creations.Count > 0)
        {
            members.Add(new RestorePalettes(before, creations, snapshot, Fixtures));
        }

        // The inverse keeps the description and fixtures, and has no members if nothing qualified.
        return new PaletteEditBundle(Description, members, Fixtures);
    }
}

/// <summary>
/// Renames a palette. <see cref="Description"/> carries the new name.
/// </summary>
public sealed record RenamePalette(
    Guid PaletteId,
    string Name
    ) : ISetupShowMutation
{
    public string Description => $"Rename palette to \"{Name}\"";

    public ShowState Apply(ShowState state)
    {
        var palette = state.Palette(PaletteId);

        // A missing palette or an unchanged name returns the same state instance, so nothing
        // changes.
        if (palette == null || palette.Name == Name) return state;

        return state.WithPalette(palette with { Name = Name });
    }
}

/// <summary>
/// Restores the palette links of a program's controls to their state in <see cref="Before"/> — a performance mutation: it
/// addresses fixtures, not state owned by the show's setup.
/// </summary>
public sealed record RestorePaletteLinks(
    ProgramState Before,
    IReadOnlyList<PaletteLinkKey> Keys,
    IReadOnlyCollection<FixtureRecord> Fixtures
    ) : IDivisiblePerformanceShowMutation
{
    /// <summary>
    /// One key gives "Restore 1 family from palette links"; zero or two give "families".
    /// </summary>
    public string Description => $"Restore {Keys.Count} famil{(Keys.Count == 1 ? "y" : "ies")} from palette links";

    public IEnumerable<AttributeKey> Touches
    {
        get
        {
            var fixtures = PaletteLinks.Fold(Fixtures);

            return Keys
                .Distinct()
                .SelectMany(key => LinkPalette.Affected(key, fixtures))
                .Distinct();
        }
    }

    public IPerformanceShowMutation? Only(Func<AttributeKey, bool> keeps)
    {
        var fixtures = PaletteLinks.Fold(Fixtures);
        // A key is kept only if all its affected attributes pass, and a key affecting none passes
        // because All on an empty sequence is true. With three keys where one affects a rejected
        // attribute, a copy holding the other two is returned.
        var kept = Keys.Where(key => LinkPalette.Affected(key, fixtures).All(keeps)).ToList();
        if (kept.Count == Keys.Count) return this;

        return kept.Count == 0 ? null : this with { Keys = kept };
    }

    public ShowState Apply(ShowState state)
    {
        // The program is found by id across all banks; if it is gone, the state is returned
        // unchanged.
        var program = state.Banks.SelectMany(bank => bank.Programs).FirstOrDefault(p => p.Id == Before.Id);

        if (program is null) return state;

        var restored = PaletteLinks.WithApplied(program, Before, Keys, state.Palettes, PaletteLinks.Fold(Fixtures));

        // If WithApplied returns the same program instance, the state is not rebuilt.
        return ReferenceEquals(restored, program) ? state : state.WithProgram(restored);
    }
}
