/*
 * Turns logged setup mutations into lists of localisable text lines (a key plus string arguments)
 * for a change log. Describe first gives device-patch mutations a fixed line, then looks up a
 * per-type describer in the registry, which reads the mutation payload and, where it names
 * something, the show, fixture store or stage layout recorded before the change. DescribeAll
 * filters a batch so that only the final change per last-write-wins key is described, then
 * flattens and de-duplicates the lines. Everything is static and built at type load, so no call
 * order is needed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Services;

/// <summary>
/// Maps a logged setup mutation to the localisable lines that describe it.
///
/// Every registered type describes itself; a type with no entry yields one generic fallback line.
/// Output-device patch mutations are described by a single fixed line.
///
/// Several entries inspect <see cref="LoggedChange.FixturesBefore"/> or <see cref="LoggedChange.ShowBefore"/>
/// to name what the mutation touched as it was before the change.
/// </summary>
public static class SetupChangeDescriber
{
    /// <summary>
    /// Shared zero-line result for mutations that the registry records as producing no log line at
    /// all, as opposed to the generic fallback line.
    /// </summary>
    private static readonly IEnumerable<SetupChangeText> Empty = Array.Empty<SetupChangeText>();
    /// <summary>
    /// Generic fallback line, used when a type is unregistered or when the item a mutation refers
    /// to cannot be found in the before-state.
    /// </summary>
    private static readonly SetupChangeText OtherText = T("SetupChange_Other");
    /// <summary>
    /// One shared line for every LED-mapping mutation and for fixture edits that toggle
    /// IsLedMapped; since DescribeAll de-duplicates, several such changes collapse to a single
    /// line.
    /// </summary>
    private static readonly SetupChangeText LedMappingText = T("SetupChange_LedMapping");

    /// <summary>
    /// Keyed by exact runtime type. Names are read from the before-state, so a rename shows old and
    /// new name; a missing program or bank gives an empty-string argument, while a missing fixture,
    /// group or palette switches to OtherText. Added deck and floor numbers are the count before
    /// plus one, so 3 decks before gives "4". AddVisualiserTruss yields nothing when the truss id
    /// is already in the before layout.
    /// </summary>
    private static readonly Dictionary<Type, ShowChange> Registry = new()
    {
        [typeof(AddProgram)]       = Show<AddProgram>((a, _, _) => One(T("SetupChange_ProgramAdded", a.State.Name))),
        [typeof(CopyProgram)]      = Show<CopyProgram>((a, s, _) => One(T("SetupChange_ProgramCopied", ProgramName(s, a.SourceProgramId), a.Name))),
        [typeof(SetProgramName)]   = Show<SetProgramName>((a, s, _) => One(T("SetupChange_ProgramRenamed", ProgramName(s, a.ProgramId), a.Name))),
        [typeof(RemoveProgram)]    = Show<RemoveProgram>((a, s, _) => One(T("SetupChange_ProgramDeleted", ProgramName(s, a.ProgramId)))),
        [typeof(ReorderProgramsInActiveBank)] = Show<ReorderProgramsInActiveBank>((_, s, _) => One(T("SetupChange_ProgramsReordered", s?.ActiveBank?.Name ?? string.Empty))),

        [typeof(AddBank)]          = Show<AddBank>((a, _, _) => One(T("SetupChange_BankAdded", a.State.Name))),
        [typeof(SetBankName)]      = Show<SetBankName>((a, s, _) => One(T("SetupChange_BankRenamed", BankName(s, a.BankId), a.Value))),
        [typeof(RemoveBank)]       = Show<RemoveBank>((a, s, _) => One(T("SetupChange_BankDeleted", BankName(s, a.BankId)))),
        [typeof(ReorderBanks)]     = Show<ReorderBanks>((_, _, _) => One(T("SetupChange_BanksReordered"))),

        [typeof(AddFixturesMutation)]    = Show<AddFixturesMutation>((a, _, _) =>
            a.Fixtures.Select(f => T("SetupChange_FixturePatched", f.Name, Num(f.Universe), Num(f.StartChannel)))
                .Concat((a.Groups ?? Array.Empty<FixtureGroupRecord>()).Select(g => T("SetupChange_GroupAdded", g.Name)))),
        [typeof(UpdateFixtureMutation)]  = Show<UpdateFixtureMutation>((a, _, f) => Edited(a.Updated, f)),

        [typeof(RenameFixtureMutation)] = Show<RenameFixtureMutation>((a, _, f) =>
            One(f?.Fixtures.GetValueOrDefault(a.FixtureId) is { } fix
                ? T("SetupChange_FixtureRenamed", fix.Name, a.Name) : OtherText)),
        [typeof(UpdateFixturesBatchMutation)] = Show<UpdateFixturesBatchMutation>((a, _, f) => a.Updates.SelectMany(u => Edited(u, f))),
        [typeof(RemoveFixturesMutation)]   = Show<RemoveFixturesMutation>((a, _, f) => a.FixtureIds.Select(id =>
            f?.Fixtures.GetValueOrDefault(id) is { } fix
                ? T("SetupChange_FixtureDeleted", fix.Name) : OtherText)),

        [typeof(AddGroupMutation)]      = Show<AddGroupMutation>((a, _, _) => One(T("SetupChange_GroupAdded", a.Group.Name))),
        [typeof(RemoveGroupMutation)]   = Show<RemoveGroupMutation>((a, _, f) => One(f?.Groups.GetValueOrDefault(a.GroupId) is { } g
            ? T("SetupChange_GroupDeleted", g.Name) : OtherText)),
        [typeof(UpdateGroupMetadataMutation)] = Show<UpdateGroupMetadataMutation>((a, _, f) => One(a.NewName is { } n
            && f?.Groups.GetValueOrDefault(a.GroupId) is { } g ? T("SetupChange_GroupRenamed", g.Name, n) : OtherText)),
        [typeof(UpdateGroupFixturesMutation)] = Show<UpdateGroupFixturesMutation>((a, _, f) => One(f?.Groups.GetValueOrDefault(a.GroupId) is { } g
            ? T("SetupChange_GroupFixturesChanged", g.Name) : OtherText)),
        [typeof(MoveGroupMutation)]     = Show<MoveGroupMutation>((_, _, _) => One(T("SetupChange_GroupsReordered"))),

        [typeof(AddPalette)]            = Show<AddPalette>((a, _, _) => One(T("SetupChange_PaletteAdded", a.Palette.Name))),
        [typeof(SetPaletteFamilies)]    = Show<SetPaletteFamilies>((a, s, _) =>
            One(s?.Palette(a.PaletteId) is { } p ? T("SetupChange_PaletteUpdated", p.Name) : OtherText)),
        [typeof(RenamePalette)]         = Show<RenamePalette>((a, s, _) => One(s?.Palette(a.PaletteId) is { } p ? T("SetupChange_PaletteRenamed", p.Name, a.Name) : OtherText)),
        [typeof(MovePalette)]           = Show<MovePalette>((_, _, _) => One(T("SetupChange_PalettesReordered"))),
        [typeof(DeletePalette)]         = Show<DeletePalette>((a, s, _) => One(s?.Palette(a.PaletteId) is { } p ? T("SetupChange_PaletteDeleted", p.Name) : OtherText)),

        [typeof(RenameCanvas)]                     = Show<RenameCanvas>((_, _, _) => One(LedMappingText)),
        [typeof(MoveRigFixturePixels)]             = Show<MoveRigFixturePixels>((_, _, _) => One(LedMappingText)),
        [typeof(RestoreRigFixtureMappings)]        = Show<RestoreRigFixtureMappings>((_, _, _) => One(LedMappingText)),
        [typeof(SetRigFixtureMapping)]             = Show<SetRigFixtureMapping>((_, _, _) => One(LedMappingText)),
        [typeof(SetRigFixturePixelsLocked)]        = Show<SetRigFixturePixelsLocked>((_, _, _) => One(LedMappingText)),
        [typeof(SetCanvasFixturePixelsLocked)]     = Show<SetCanvasFixturePixelsLocked>((_, _, _) => One(LedMappingText)),
        [typeof(SetUseSharedRigLayout)]            = Show<SetUseSharedRigLayout>((_, _, _) => One(LedMappingText)),
        [typeof(PlaceVisualiserFixtures)]          = Show<PlaceVisualiserFixtures>((a, _, f) =>
            a.Place.Select(p => p.FixtureId).Concat(a.Unplace).Distinct().Select(id =>
                f?.Fixtures.GetValueOrDefault(id) is { } fix ? T("SetupChange_FixtureMovedInVisualiser", fix.Name) : OtherText)),

        [typeof(AddVisualiserTruss)]   = Visualiser<AddVisualiserTruss>((a, b, _) => b?.IndexOfTruss(a.Truss.Id) >= 0 ? Empty
            : One(T("SetupChange_TrussAdded", Num((b?.Truss.Length ?? 0) + 1)))),
        [typeof(AddVisualiserDeck)]    = Visualiser<AddVisualiserDeck>((_, b, _) => One(T("SetupChange_DeckAdded", Num((b?.Decks.Length ?? 0) + 1)))),
        [typeof(AddVisualiserFloor)]   = Visualiser<AddVisualiserFloor>((_, b, _) => One(T("SetupChange_FloorAdded", Num((b?.Floors.Length ?? 0) + 1)))),
        [typeof(ChangeVisualiserTruss)]= Visualiser<ChangeVisualiserTruss>((a, b, _) => One(PositionChange(b, a.Truss.Id, "SetupChange_TrussChanged"))),
        [typeof(ChangeVisualiserDeck)] = Visualiser<ChangeVisualiserDeck>((a, b, _) => One(PositionChange(b, a.Deck.Id, "SetupChange_DeckChanged"))),
        [typeof(ChangeVisualiserFloor)]= Visualiser<ChangeVisualiserFloor>((a, b, _) => One(PositionChange(b, a.Floor.Id, "SetupChange_FloorChanged"))),
        [typeof(RemoveVisualiserBlock)]= Visualiser<RemoveVisualiserBlock>((a, b, _) => One(PositionChange(b, a.BlockId))),
        [typeof(RestoreVisualiserBlocks)] = Visualiser<RestoreVisualiserBlocks>((a, b, c) => Blocks(a, b, c)),
        [typeof(PinVisualiserRigTruss)] = Show<PinVisualiserRigTruss>((_, _, _) => Empty),

        [typeof(AddFaders)]             = Show<AddFaders>((_, _, _) => Empty),
        [typeof(SetShowName)]           = Show<SetShowName>((_, _, _) => Empty),
        [typeof(RemoveFaders)]          = Show<RemoveFaders>((_, _, _) => Empty),
        [typeof(InitVirtualDimmers)]    = Show<InitVirtualDimmers>((_, _, _) => Empty),
        [typeof(CloneFixtureShowData)]  = Show<CloneFixtureShowData>((_, _, _) => Empty),
        [typeof(PlaceNewVisualiserFixtures)]    = Show<PlaceNewVisualiserFixtures>((_, _, _) => Empty),
        [typeof(DeleteFixturesCascade)]         = Show<DeleteFixturesCascade>((_, _, _) => Empty),
        [typeof(EnsureFaderStates)]             = Show<EnsureFaderStates>((_, _, _) => Empty),
        [typeof(RebuildActiveFaderStates)]      = Show<RebuildActiveFaderStates>((_, _, _) => Empty),
        [typeof(RestoreMidiSetupMaps)]          = Show<RestoreMidiSetupMaps>((_, _, _) => One(OtherText)),
    };

    /// <summary>
    /// Names of every mutation type that has a registered description.
    /// </summary>
    public static IReadOnlySet<string> DescribedTypeNames { get; } =
        Registry.Keys.Select(t => t.Name).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Because of params, T(key) alone creates a line with an empty argument array.
    /// </summary>
    private static SetupChangeText T(string key, params string[] a) => new(key, a);
    /// <summary>
    /// Wraps a single line as a one-element sequence so every describer can return the same
    /// IEnumerable type.
    /// </summary>
    private static IEnumerable<SetupChangeText> One(SetupChangeText t) => new[] { t };

    /// <summary>
    /// Describes one logged change.
    /// </summary>
    private delegate IEnumerable<SetupChangeText> ShowChange(LoggedChange c);

    /// <summary>
    /// A mutation described from its payload, the show before it and the fixture store before it.
    /// </summary>
    private static ShowChange Show<T>(Func<T, ShowState?, FixtureStoreState?, IEnumerable<SetupChangeText>> d) =>
        c => d((T)(object)c.SourceMutation, c.ShowBefore, c.FixturesBefore);

    /// <summary>A mutation that edits only the visualiser layout, so it receives the stage layout before the
    /// change (falling back to the show's layout) and the show's layout.</summary>
    private static ShowChange Visualiser<T>(Func<T, VisualiserLayout?, VisualiserLayout?, IEnumerable<SetupChangeText>> d) =>
        c => d((T)(object)c.SourceMutation, c.StageBefore ?? c.ShowBefore?.VisualiserLayout, c.ShowBefore?.VisualiserLayout);

    /// <summary>
    /// Describes one logged change; an unregistered mutation type yields the generic line.
    /// </summary>
    public static IReadOnlyList<SetupChangeText> Describe(LoggedChange change)
    {
        // Checked before the registry, so any mutation implementing IDevicePatchMutation gets this
        // fixed line even when its own type is also registered.
        if (change.SourceMutation is IDevicePatchMutation)
            return new[] { T("SetupChange_OutputDevices") };

        // GetType gives the exact runtime type, so a subclass of a registered mutation does not
        // match its base entry and falls back to OtherText.
        if (!Registry.TryGetValue(change.SourceMutation.GetType(), out var describe))
            return new[] { OtherText };

        // Materialising forces the lazy Select chains inside the describers to run now, so each
        // line is built once and the result can be indexed.
        return describe(change).ToList();
    }

    /// Lists added, deleted and changed truss pieces, decks and floors between the layout before the
    /// restore and the layout with the restored blocks.
    private static IEnumerable<SetupChangeText> Blocks(RestoreVisualiserBlocks a, VisualiserLayout? before, VisualiserLayout? after)
    {
        // Both layouts are required for the diff; with either missing the restore is reported only
        // generically.
        if (before is null || after is null)
            return One(OtherText);

        // Truss pieces present in the before layout whose ids are absent from the show layout;
        // they are passed to WithRigTruss while building the merged layout.
        var restoredTruss = before.Truss.Where(p => after.IndexOfTruss(p.Id) < 0).ToList();
        // Only the truss comparison uses this merged layout; decks and floors are compared
        // directly against the payload arrays below.
        var merged = after.WithBlocks(a.Truss, a.Decks, a.Floors).WithRigTrussAt(a.RigTrussAt).WithRigTruss(restoredTruss);

        // Collects lines from all three comparisons, captured by the local Differences function,
        // so truss lines come first, then decks, then floors.
        var s = new List<SetupChangeText>();
        Differences(before.Truss, merged.Truss, p => p.Id, "SetupChange_TrussAdded", "SetupChange_TrussDeleted", "SetupChange_TrussChanged");
        Differences(before.Decks, a.Decks, p => p.Id, "SetupChange_DeckAdded", "SetupChange_DeckDeleted", "SetupChange_DeckChanged");
        Differences(before.Floors, a.Floors, p => p.Id, "SetupChange_FloorAdded", "SetupChange_FloorDeleted", "SetupChange_FloorChanged");
        // A restore that differs in nothing still yields one generic line rather than none.
        return s.Count > 0 ? s : One(OtherText);

        // Compares two arrays by id: old items missing from now are deleted and old items whose
        // match differs by Equals are changed, both numbered by their 1-based position in old; new
        // items missing from old are added, numbered by position in now. Example: old [A,B], now
        // [B,C] gives A deleted "1", B changed "2" if unequal, C added "2".
        void Differences<TBlock>(ImmutableArray<TBlock> old, ImmutableArray<TBlock> now, Func<TBlock, Guid> id,
            string added, string deleted, string changed)
        {
            for (var i = 0; i < old.Length; i++)
            {
                // Linear search per item, so each comparison is quadratic in the block count.
                var match = IndexOf(now, id(old[i]), id);
                if (match < 0)
                    s.Add(T(deleted, Num(i + 1)));
                else if (!Equals(old[i], now[match]))
                    s.Add(T(changed, Num(i + 1)));
            }

            // A second pass is needed because the first only visits old items and cannot see ids
            // that exist only in now.
            for (var i = 0; i < now.Length; i++)
            {
                if (IndexOf(old, id(now[i]), id) < 0)
                    s.Add(T(added, Num(i + 1)));
            }
        }
    }

    /// Names a block by its 1-based position in the layout, using the given key or the matching
    /// "deleted" key when none is given.
    private static SetupChangeText PositionChange(VisualiserLayout? layout, Guid id, string? key = null)
    {
        // Without a layout there is no position to report, so the generic line is used.
        if (layout is null)
            return OtherText;

        // Truss is searched before decks and decks before floors, so if the same id appeared in
        // more than one list the truss position would win.
        var truss = layout.IndexOfTruss(id);
        // Positions are 1-based, so the first truss piece is reported as "1". A null key means the
        // caller is describing a removal, hence the deleted key.
        if (truss >= 0)
            return T(key ?? "SetupChange_TrussDeleted", Num(truss + 1));

        var deck = layout.IndexOfDeck(id);
        if (deck >= 0)
            return T(key ?? "SetupChange_DeckDeleted", Num(deck + 1));

        var floor = layout.IndexOfFloor(id);
        // An id found in none of the three lists gives the generic line rather than a position.
        if (floor < 0)
            return OtherText;

        return T(key ?? "SetupChange_FloorDeleted", Num(floor + 1));
    }

    /// <summary>
    /// Returns the index of the first item whose key equals id, or -1 when none matches or the
    /// array is empty.
    /// </summary>
    internal static int IndexOf<TItem>(ImmutableArray<TItem> items, Guid id, Func<TItem, Guid> key)
    {
        for (var i = 0; i < items.Length; i++)
        {
            if (key(items[i]) == id)
                return i;
        }

        return -1;
    }

    /// Compares a fixture with its state before the edit: rename, readdressing and LED mapping each
    /// produce a line; anything else yields the generic line.
    private static IEnumerable<SetupChangeText> Edited(FixtureRecord updated, FixtureStoreState? fixturesBefore)
    {
        // Without the fixture's prior record nothing can be compared, so the edit is reported
        // generically.
        if (fixturesBefore?.Fixtures.GetValueOrDefault(updated.Id) is not { } before)
            return One(OtherText);

        var lines = new List<SetupChangeText>();
        // The three checks are independent, so one edit can give up to three lines; renaming and
        // readdressing together gives two.
        if (before.Name != updated.Name)
            lines.Add(T("SetupChange_FixtureRenamed", before.Name, updated.Name));
        // Changing either the universe or the start channel counts as a move, and the line carries
        // the new name and new address.
        if (before.Universe != updated.Universe || before.StartChannel != updated.StartChannel)
            lines.Add(T("SetupChange_FixtureMoved", updated.Name, Num(updated.Universe), Num(updated.StartChannel)));
        if (before.IsLedMapped != updated.IsLedMapped)
            lines.Add(LedMappingText);

        // An edit touching only other properties still produces one generic line.
        return lines.Count > 0 ? lines : One(OtherText);
    }

    /// <summary>
    /// Searches programs across every bank and takes the first id match; a null show or unknown id
    /// gives an empty string.
    /// </summary>
    private static string ProgramName(ShowState? s, Guid id) =>
        s?.Banks.SelectMany(b => b.Programs).FirstOrDefault(p => p.Id == id)?.Name ?? string.Empty;
    private static string BankName(ShowState? s, Guid id) =>
        s?.Banks.FirstOrDefault(b => b.Id == id)?.Name ?? string.Empty;
    /// <summary>
    /// Invariant culture keeps numbers as plain ASCII digits whatever the current culture is.
    /// </summary>
    private static string Num(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Describes every change in order. Of changes sharing a last-write-wins key only the last one
    /// is described; identical lines are reported once.
    /// </summary>
    public static IReadOnlyList<SetupChangeText> DescribeAll(IEnumerable<LoggedChange> changes)
    {
        // Materialised because the sequence is enumerated twice and the filter below depends on
        // stable indices.
        var list = changes.ToList();

        // Last writer wins: of several changes to the same setting only the final one is described.
        var lastByKey = list
            .Select((c, i) => (c, i))
            .Where(x => (x.c.SourceMutation as ILastWriteWins)?.WriteKey is not null)
            .GroupBy(x => (object)((ILastWriteWins)x.c.SourceMutation).WriteKey)
            .ToDictionary(g => g.Key!, g => g.Max(x => x.i));

        // A change is kept when it is not last-write-wins, has a null key, or sits at the highest
        // index for its key; with one key at indices 0, 2 and 5, only index 5 is described.
        // Distinct then removes repeated lines using SetupChangeText equality.
        return list
            .Where((c, i) => c.SourceMutation is not ILastWriteWins w || w.WriteKey is null || lastByKey[w.WriteKey] == i)
            .SelectMany(Describe)
            .Distinct()
            .ToList();
    }
}
