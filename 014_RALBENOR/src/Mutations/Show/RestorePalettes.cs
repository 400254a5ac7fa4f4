using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Put previously existing palettes back where they were, exactly as they were.
/// </summary>
/// <param name="Before">The lists before the change, down to stage ids and positions.</param>
/// <param name="PaletteIds">The palettes that went.</param>
/// <param name="LinkedPaletteIds">Palettes that still exist but had <b>links</b> that went with them.
/// Their <see cref="ProgramState.PaletteLinks"/> are restored from <b>Before</b>. When this list is
/// empty the programs are left as they are.</param>
/// <remarks>
/// <para>
/// This reads the palettes back out of <b>Before</b> rather than remembering the programs it took them off,
/// because a palette is a list on the show and not part of any one program.
/// </para>
/// </remarks>
public sealed record RestorePalettes(
    ShowStateTrees Before,
    IReadOnlyCollection<Guid> PaletteIds,
    IReadOnlyCollection<Guid> LinkedPaletteIds,
    IReadOnlyCollection<FixtureRecord> Fixtures) : ISetupShowMutation, ITreeScopedShowMutation
{
    public string Description => "Undo a palette change";

    public ShowState Apply(ShowState state) => ApplyTo(state, ShowTree.Working);

    public ShowState ApplyTo(ShowState state, ShowTree tree)
    {
        var before = Before.For(tree);
        // Restored ids are removed from the live list first and re-added from Before, so a palette
        // present in both appears once, in its earlier form.
        var paletteIds = PaletteIds.ToHashSet();

        // Position order rather than whatever the lists are left holding, so a palette comes back where it stood.
        var palettes = state.Palettes
            .Where(palette => !paletteIds.Contains(palette.Id))
            .Concat(before.Palettes.Where(palette => paletteIds.Contains(palette.Id)))
            .OrderBy(palette => palette.Position)
            .ToList();
        // Compared by reference so an undo that changes nothing keeps the same state instance
        // instead of allocating a new list.
        var restored = palettes.SequenceEqual(state.Palettes, ReferenceEqualityComparer.Instance)
            ? state
            : state with { Palettes = new ImmutableListWithValueSemantics<PaletteState>(palettes) };

        // <b>After</b> the palettes are back, so a program referencing one that has just returned is reading a state
        // in which the reference is valid.
        var relinked = LinkedPaletteIds.Count == 0
            ? restored
            : RestoreOwnships(restored, before, LinkedPaletteIds.ToHashSet(), PaletteLinks.Fold(Fixtures));

        // Given the palette list from before this edit, so settling can compare what was reachable
        // then against what is now.
        return PaletteLinks.SettleUnreachable(relinked, state.Palettes, Fixtures);
    }

    /// <summary>
    /// Each program keeps the links it had, and a link the live show acquired since is left alone.
    /// </summary>
    /// <remarks>
    /// <para>That second half is why this is not <i>put it back the way it was</i>: overwriting would silently
    /// un-make a later change; adding keeps it.</para>
    /// </remarks>
    private static ShowState RestoreOwnships(
        ShowState state,
        ShowState before,
        HashSet<Guid> palettes,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures)
    {
        // A program id appearing in more than one bank keeps its first occurrence; without
        // grouping, ToDictionary would throw on the duplicate key.
        var sources = before.Banks
            .SelectMany(bank => bank.Programs)
            .GroupBy(program => program.Id)
            .ToDictionary(group => group.Key, group => group.First());
        // Taken from the state with palettes already restored, so link dependencies resolve
        // against palettes that exist again.
        var paletteList = state.Palettes;

        return state.TransformPrograms(program =>
        {
            // A program created after Before has no earlier links to restore and is left
            // untouched.
            if (!sources.TryGetValue(program.Id, out var source))
            {
                return program;
            }

            // Earlier and current links are unioned, then kept only where they point at a linked
            // palette. Say source links A and B, current links B and C, with all three pointing at
            // listed palettes: the result is A, B, C, once each.
            var links = source.PaletteLinks
                .Concat(program.PaletteLinks)
                .Where(link => palettes.Contains(link.Value))
                .Select(link => link.Key)
                .Distinct()
                .ToList();

            // No links leaves the program exactly as it was.
            return links.Count == 0
                ? program
                : PaletteLinks.WithApplied(program, source, links, paletteList, fixtures);
        });
    }
}
