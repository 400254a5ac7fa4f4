using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// A show mutation that removes the palette (and the links that pointed at it).
/// </summary>
/// <param name="PaletteId">The palette to delete.</param>
/// <param name="Fixtures">The show's fixture list.</param>
public sealed record DeletePalette(
    Guid PaletteId,
    IReadOnlyCollection<FixtureRecord> Fixtures) : ISetupShowMutation
{
    public string Description => $"Delete palette {this.PaletteId}";

    public ShowState Apply(ShowState state)
    {
        // An unknown palette id leaves the state unchanged, so deleting twice is harmless.
        if (state.Palette(this.PaletteId) is null) return state;

        var next = state with
        {
            Palettes = new(state.Palettes.Where(p => p.Id != this.PaletteId))
        };

        // The settle step is given the palette list from before the removal, so it can still see
        // what the deleted palette held.
        ShowState settled = PaletteLinks.SettleUnreachable(next, state.Palettes, this.Fixtures);
        return settled.ActiveProgram is { } program
                ? settled.WithProgram(this.ForgetInClip(program))
                : settled;
    }

    /// <summary>
    /// Removes every mapping that pointed at the deleted palette.
    /// </summary>
    private ProgramState ForgetInClip(ProgramState program)
    {
        // The keys are copied into a list before removal so the query does not read the dictionary
        // it replaces.
        IReadOnlyList<PaletteLinkKey> pointing = program.PaletteLinks
            .Where(e => e.Value == this.PaletteId)
            .Select(e => e.Key)
            .ToList();
        // With nothing pointing at the palette the same program instance is returned.
        return pointing.Count > 0
            ? program with { PaletteLinks = program.PaletteLinks.RemoveRange(pointing) }
            : program;
    }
}
