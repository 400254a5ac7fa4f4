using System;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Activates the supplied bank and cue list at the same time.
/// </summary>
/// <param name="BankId">The bank to activate.</param>
/// <param name="ProgramId">The cue list to activate within that bank.</param>
/// <remarks>
/// <para>
/// No-op contract: a switch whose target equals the current
/// <c>(ActiveBankId, ActiveProgramId)</c> returns the receiver
/// unchanged.
/// </para>
/// </remarks>
public sealed record SwitchActiveBank(
    Guid BankId,
    Guid ProgramId
) :
    INavigationMutation
{
    #region IMutation

    /// <summary>
    /// <c>"Switch active bank"</c>.
    /// </summary>
    /// <inheritdoc />
    public string Description =>
        "Switch active bank";

    #endregion

    #region IShowMutation

    /// <summary>
    /// Replaces <see cref="ShowState.ActiveBankId"/> and
    /// <see cref="ShowState.ActiveProgramId"/> with the
    /// mutation's payload, unless the values already match.
    /// </summary>
    /// <inheritdoc />
    public ShowState Apply(ShowState state)
    {
        // Both ids must match to skip; changing only the cue list while the bank is unchanged
        // still rebuilds the state.
        if (state.ActiveBankId == BankId && state.ActiveProgramId == ProgramId)
        {
            return state;
        }

        // Bank and cue list are set in one copy so no intermediate state pairs the new bank with
        // the old cue list.
        var result =
            state
                with
                {
                    ActiveBankId =
                        BankId,
                    ActiveProgramId =
                        ProgramId
                };

        // A fresh instance here marks a real change, unlike the early return of the receiver.
        return result;
    }

    #endregion
}
