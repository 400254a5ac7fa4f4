using System;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Activates a different cue list within the current active bank.
/// Does not modify which bank is active.
/// </summary>
/// <param name="ProgramId">The cue list the show should switch to.</param>
/// <remarks>
/// <para>
/// No-op contract: when <see cref="ShowState.ActiveProgramId"/> already
/// equals <paramref name="ProgramId"/>, the receiver is returned unchanged.
/// </para>
/// </remarks>
public sealed record SwitchActiveProgram(
    Guid ProgramId
) :
    INavigationMutation
{
    #region IMutation

    /// <summary>
    /// <c>"Switch active program"</c>.
    /// </summary>
    /// <inheritdoc />
    public string Description =>
        "Switch active program";

    #endregion

    #region IShowMutation

    /// <summary>
    /// Replaces <see cref="ShowState.ActiveProgramId"/> with the
    /// mutation's payload, unless the pointer already matches.
    /// </summary>
    /// <inheritdoc />
    public ShowState Apply(ShowState state)
    {
        // Only the cue list is compared, so the same ProgramId returns the receiver whatever bank
        // is active.
        if (state.ActiveProgramId == ProgramId)
        {
            return state;
        }

        var result =
            state
                with
                {
                    // ActiveBankId is carried over untouched; the new cue list is assumed to
                    // belong to the current bank, which this mutation does not check.
                    ActiveProgramId =
                        ProgramId
                };

        return result;
    }

    #endregion
}
