namespace RALBENOR.Mutations;

/// <summary>
/// A performance mutation that is addressed to one program.
/// </summary>
public interface IProgramTargetedMutation : IPerformanceShowMutation
{
    /// <summary>
    /// The program the mutation is addressed to.
    /// </summary>
    Guid ProgramId { get; }

    // Converse of ProgramId for the mutations that retarget a whole bank - reorder, fader open, the LTP
    // assignment backfill, the store's reset of the cue being edited. Empty when none.
    // Only what a sender computed against its own router needs it: the program selection is that
    // router's truth and static for a bank, while the cue being edited is global, so a write addressed
    // only to the bank restores the sender to the program it had when the write was made.
    Guid BankId { get; }
}
