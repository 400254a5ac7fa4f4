using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Sets the <see cref="ShowState.IsVstEnabled"/> flag.
/// </summary>
/// <param name="Enabled">
/// The VST-enabled flag to apply.
/// </param>
public sealed record SetVstEnabled(
    bool Enabled
) :
    ISetupShowMutation,
    ILiveOverrideMutation
{
    #region ILiveOverrideMutation

    /// <summary>
    /// <see langword="true"/> when the working and saved states carry
    /// diverging <see cref="ShowState.IsVstEnabled"/> values.
    /// </summary>
    /// <inheritdoc />
    public bool IsHeldIn(
        ShowState live,
        ShowState saved
    ) =>
        live.IsVstEnabled != saved.IsVstEnabled;

    #endregion

    #region ISetupShowMutation

    /// <summary>
    /// Delegates to <see cref="ShowState.WithVstEnabled"/>.
    /// </summary>
    /// <inheritdoc />
    public ShowState Apply(
        ShowState state
    ) =>
        state.WithVstEnabled(Enabled);

    #endregion

    #region IMutation

    /// <summary>
    /// <c>"Set VST enabled"</c>.
    /// </summary>
    /// <inheritdoc />
    public string Description =>
        "Set VST enabled";

    #endregion
}
