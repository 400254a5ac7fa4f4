using System;
using System.Linq;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// A show mutation that moves one palette to another position in the order, repacking every
/// position dense and ascending from 0 so no two palettes ever share one.
/// </summary>
/// <param name="PaletteId">The palette to move.</param>
/// <param name="ToIndex">
/// The zero-based position to move it to, clamped into the list.
/// </param>
public sealed record MovePalette(Guid PaletteId, int ToIndex) : ISetupShowMutation
{
    public string Description => $"Move palette {this.PaletteId} to {this.ToIndex}";

    public ShowState Apply(ShowState state)
    {
        // Sorting by position first makes the index the visible order even if the stored list is
        // in another order.
        var order = state.Palettes.OrderBy(p => p.Position).ToList();

        var from = order.FindIndex(p => p.Id == this.PaletteId);
        if (from < 0) return state;

        // An out-of-range target is clamped, so with four palettes a ToIndex of 9 becomes 3 and -2
        // becomes 0.
        var to = Math.Clamp(this.ToIndex, 0, order.Count - 1);

        var moved = order[from];
        order.RemoveAt(from);
        order.Insert(to, moved);

        var changed = false;
        for (var index = 0; index < order.Count; index++)
        {
            // Only records whose position differs are rebuilt.
            if (order[index].Position == index) continue;

            order[index] = order[index] with { Position = index };
            changed = true;
        }

        // The state is returned untouched only when no position changed and the stored order
        // already matched.
        if (!changed && order.Select(p => p.Id).SequenceEqual(state.Palettes.Select(p => p.Id)))
            return state;

        return state with { Palettes = new(order) };
    }
}
