using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Switches the show between the shared rig layout and a per-tab one
/// per <see cref="Enabled"/>.
/// </summary>
/// <param name="Enabled">
/// <see langword="true"/> shows one shared layout to every tab;
/// <see langword="false"/> gives each tab its own layout.
/// </param>
/// <remarks>
/// <para>
/// Marked <see cref="ILockedInLiveMutation"/>.
/// </para>
/// </remarks>
public sealed record SetUseSharedRigLayout(
    bool Enabled
) :
    ISetupShowMutation,
    ILockedInLiveMutation
{
    #region ISetupShowMutation

    /// <summary>
    /// Delegates to <see cref="ShowState.WithSharedRigLayoutEnabled"/>
    /// or <see cref="ShowState.WithSharedRigLayoutDisabled"/> per
    /// <see cref="Enabled"/>.
    /// </summary>
    /// <inheritdoc />
    public ShowState Apply(
        ShowState state
    ) =>
        Enabled
            ? state.WithSharedRigLayoutEnabled()
            : state.WithSharedRigLayoutDisabled();

    #endregion

    #region IMutation

    /// <summary>
    /// "Enable shared rig layout" when <see cref="Enabled"/> is
    /// <see langword="true"/>; otherwise "Disable shared rig layout".
    /// </summary>
    /// <inheritdoc />
    public string Description =>
        Enabled
            ? "Enable shared rig layout"
            : "Disable shared rig layout";

    #endregion
}
