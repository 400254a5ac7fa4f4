/*
 * Adds a palette to the show as a new immutable state, replacing the palette's own Position with
 * one past the highest existing position so that it sorts last.
 */
using System.Linq;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Appends a palette to the console inventory.
/// </summary>
/// <param name="Palette">Palette to add.</param>
public sealed record AddPalette(PaletteState Palette) : ISetupShowMutation
{
    /// <inheritdoc />
    public string Description => "Add palette " + Palette.Name;

    /// <inheritdoc />
    public RALBENOR.Data.Models.State.ShowState Apply(RALBENOR.Data.Models.State.ShowState state)
    {
        // An id that is already present returns the state unchanged, so applying the mutation
        // twice has no further effect.
        if (state.Palette(Palette.Id) is not null)
        {
            return state;
        }

        // Existing positions 0, 3 and 1 give 4, and an empty list gives 0; gaps are kept, not
        // filled.
        int position = state.Palettes.Count == 0 ? 0 : state.Palettes.Max(item => item.Position) + 1;
        RALBENOR.Data.Models.State.ShowState next = state with
        {
            Palettes = new ImmutableListWithValueSemantics<PaletteState>(
                state.Palettes.Append(Palette with { Position = position }))
        };

        return next;
    }
}
