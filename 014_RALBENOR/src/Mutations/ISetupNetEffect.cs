using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

// A setup mutation that arms transient performance-tree work during replay.
// Effects are recorded in the mutation log so save/discard decisions account
// for them, but replaying records against the pristine log-origin base arms them
// against trees the fold has not reached
public interface ISetupNetEffect : ISetupShowMutation
{
    // True when applying this mutation to `now` would still change it from `saved` - false when the
    // pair is held or is being undone together with its net effect
    bool StillChanges(ShowState saved, ShowState now);
}
