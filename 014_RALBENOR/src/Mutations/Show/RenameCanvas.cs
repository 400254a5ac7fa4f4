using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RenameCanvas(Guid CanvasId, string Name) : IReplayedSetupShowMutation
{
    /// <summary>
    /// The new name is embedded in the description shown for this step.
    /// </summary>
    public string Description => $"Rename canvas to \"{Name}\"";

    public ShowState Apply(ShowState state) =>
        state.WithUpdatedCanvas(CanvasId, c => c with { Name = Name });

    /// <summary>
    /// Replayed on commit after the canvas's add, which the committed show holds only from then on.
    /// </summary>
    public ShowState Reapply(ShowState state) => Apply(state);
}
