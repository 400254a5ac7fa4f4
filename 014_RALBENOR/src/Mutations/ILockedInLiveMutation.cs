using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

/// <summary>
/// Declares that the mutation's change is locked in live mode against the current show state.
/// Implementers report locked unless they override <see cref="IsLockedIn"/>; mutations without
/// this interface report unlocked (<see cref="LiveLock.IsLocked"/>).
/// </summary>
public interface ILockedInLiveMutation
{
    /// <summary>
    /// Implementing the interface alone is enough to lock; override only to unlock for some show
    /// states.
    /// </summary>
    bool IsLockedIn(ShowState show) => true;
}
