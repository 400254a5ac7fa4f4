using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Adds an empty LED canvas.</summary>
/// <param name="State">The canvas with its authored size, empty cell store.</param>
public sealed record AddCanvas(CanvasState State) : IPerformanceShowMutation, ILockedInLiveMutation
{
    /// <inheritdoc/>
    public string Description => $"Add canvas \"{this.State.Name}\"";

    /// <inheritdoc/>
    public IEnumerable<AttributeKey> Touches =>
        [new AttributeKey(this.State.Id, AttributeKind.LedCanvas)];

    /// <inheritdoc/>
    public ShowState Apply(ShowState state)
    {
        // Touches names the same canvas id this adds, so perform-mode tracking can attribute the
        // change to that canvas.
        return state.WithAddedCanvas(this.State);
    }
}
