using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;

using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Locks or unlocks fixture pixels so auto-mapping leaves them in place.</summary>
public sealed record SetCanvasFixturePixelsLocked(
    Guid CanvasId,
    IReadOnlyList<PixelRef> Pixels,
    bool Locked)
    : ISetupShowMutation
{
    /// <inheritdoc />
    public string Description => Locked ? "Lock fixtures" : "Unlock fixtures";

    /// <inheritdoc />
    public ShowState Apply(ShowState state) =>
        state.WithCanvasPixelsLocked(CanvasId, Pixels, Locked);
}
