using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

/// <summary>
/// Whether a mutation is locked in the given live tree. The verdict belongs to the change -
/// <see cref="ILockedInLiveMutation.IsLockedIn"/> - and this is the one seam that reads it.
/// </summary>
public static class LiveLock
{
    /// <summary>
    /// Anything not implementing the interface, including null, reads as unlocked.
    /// </summary>
    public static bool IsLocked(object mutation, ShowState show) =>
        mutation is ILockedInLiveMutation locked && locked.IsLockedIn(show);
}
