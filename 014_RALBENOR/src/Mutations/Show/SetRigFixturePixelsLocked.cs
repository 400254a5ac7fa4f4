using System.Collections.Generic;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Locks or unlocks the selected <see cref="PixelRef"/> cells in the
/// shared rig.
/// </summary>
/// <param name="Pixels">
/// The cells whose lock flag becomes <paramref name="Locked"/>.
/// </param>
/// <param name="Locked">
/// <see langword="true"/> marks the cells locked; <see langword="false"/>
/// removes that flag.
/// </param>
public sealed record SetRigFixturePixelsLocked(
    IReadOnlyList<PixelRef> Pixels,
    bool Locked
) :
    ISetupShowMutation
{
    #region ISetupShowMutation

    /// <summary>
    /// Delegates to <see cref="ShowState.WithRigPixelsLocked"/>.
    /// </summary>
    /// <inheritdoc />
    public ShowState Apply(
        ShowState state
    ) =>
        state.WithRigPixelsLocked(Pixels, Locked);

    #endregion

    #region IMutation

    /// <summary>
    /// <c>"Lock fixtures in the shared rig"</c> or
    /// <c>"Unlock fixtures in the shared rig"</c>, per
    /// <paramref name="Locked"/>.
    /// </summary>
    /// <inheritdoc />
    public string Description =>
        Locked
            ? "Lock fixtures in the shared rig"
            : "Unlock fixtures in the shared rig";

    #endregion
}
