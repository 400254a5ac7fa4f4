using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

/// <summary>
/// A live write that can stand instead of being undone.
/// </summary>
public interface ILiveOverrideMutation
{
    // True when the change being undone is this live write and the value away from which the fader moved
    // Dispatched in the interval, in which case the write stands and no undo is recorded
    bool IsHeldIn(ShowState live, ShowState saved);
}
