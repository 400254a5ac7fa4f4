using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RenameCanvas(Guid CanvasId, string Name) : ISetupShowMutation
{
    /// <summary>
    /// The new name is embedded in the description shown for this step.
    /// </summary>
    public string Description => $"Rename canvas to \"{Name}\"";

    public ShowState Apply(ShowState state) =>
        state.WithUpdatedCanvas(CanvasId, c => c with { Name = Name });
}
