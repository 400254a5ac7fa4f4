using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Begin a program switch transition. Sets IsProgramTransitioning = true.
/// Optionally sets the bank during transition.
/// </summary>
public sealed record BeginProgramSwitch(
    Guid ProgramId,
    Guid? BankId = null
) : INavigationMutation
{
    public string Description => "Begin program switch";

    public ShowState Apply(ShowState state)
    {
        // Repeating a switch already in progress to the same program, and the same bank when one
        // is asked for, returns the state unchanged.
        if (state.ActiveProgramId == ProgramId &&
            state.IsProgramTransitioning &&
            (BankId is not { } requestedBankId ||
             state.ActiveBankId == requestedBankId))
        {
            return state;
        }

        // A null BankId keeps the current active bank, so only the program changes.
        return state with
        {
            ActiveBankId = BankId ?? state.ActiveBankId,
            ActiveProgramId = ProgramId,
            IsProgramTransitioning = true
        };
    }
}
