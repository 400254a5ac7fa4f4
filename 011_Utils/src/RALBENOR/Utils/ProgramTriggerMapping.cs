using RALBENOR.Data.Models.State;

namespace RALBENOR.Utils;

/// <summary>
/// Pure (state, id) → state computations for program triggers, free of Avalonia
/// and hardware types.
/// </summary>
public static class ProgramTriggerMapping
{
    /// <summary>
    /// Stable id for a program trigger within its bank.
    /// </summary>
    public static Guid IdFor(string programName, string bankName) => GuidHelper.FromString($"Program_{programName}_{bankName}");

    /// <summary>
    /// Pure (state, id) → state: blanks the active bank's program whose id maps to
    /// <paramref name="targetId" />. No-op when the program is already unassigned
    /// or the id maps to none — returns <paramref name="state" /> unchanged.
    /// </summary>
    public static ShowState Clear(ShowState state, Guid targetId)
    {
        ArgumentNullException.ThrowIfNull(state);

        var activeBank = state.ActiveBank;
        // Without an active bank no program can match, so the same instance comes back.
        if (activeBank is null)
        {
            return state;
        }

        for (var i = 0; i < activeBank.Programs.Count; i++)
        {
            var program = activeBank.Programs[i];
            // Ids are built with the active bank's name, so only that bank's programs can match.
            // The first match ends the search.
            if (IdFor(program.Name, activeBank.Name) != targetId)
            {
                continue;
            }

            // Already blank — nothing to clear.
            if (program.MidiEventType == default)
            {
                return state;
            }

            // Blank the program entry in place so the bank layout and program
            // count stay put.
            return state.WithUpdatedProgramInActiveBank(i, p => p with
            {
                MidiEventType = default,
                MidiEventChannel = 0,
                MidiEventId = 0
            });
        }

        // No program in the active bank maps to targetId.
        return state;
    }
}
