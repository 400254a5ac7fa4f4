/*
 * Replaces a canvas's whole list of content states in one step, unlike the per-name update.
 */
using RALBENOR.Data;
using RALBENOR.Data.Enums;

using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Updates parameters panel content states on a canvas.</summary>
public sealed record SetCanvasContentStates(
    Guid CanvasId,
    ImmutableListWithValueSemantics<CanvasContentState> ContentStates)
    : IPerformanceShowMutation
{
    /// <inheritdoc />
    public string Description => "Update canvas content states";

    /// <inheritdoc />
    public IEnumerable<AttributeKey> Touches
    {
        get
        {
            // The canvas is reported as touched, with the LedCanvas kind, whichever states
            // actually change.
            yield return new AttributeKey(CanvasId, AttributeKind.LedCanvas);
        }
    }

    /// <inheritdoc />
    public ShowState Apply(ShowState state) =>
        state.WithUpdatedCanvas(CanvasId, canvas => canvas with
        {
            ContentStates = ContentStates
        });
}
