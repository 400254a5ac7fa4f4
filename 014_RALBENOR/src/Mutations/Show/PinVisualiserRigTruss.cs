using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Sets where the rig's truss is kept in the visualiser.
/// </summary>
public sealed record PinVisualiserRigTruss (int? At)
    : ISetupNetEffect
{
    public string Description => "Keep the rig's truss where it is";

    /// <summary>
    /// Compares just the pinned position, so pinning back to the saved value counts as no change.
    /// </summary>
    public bool StillChanges (ShowState saved, ShowState now)
        => saved.VisualiserLayout.RigTrussAt != now.VisualiserLayout.RigTrussAt;

    /// <summary>
    /// A null position is passed through as is.
    /// </summary>
    public ShowState Apply (ShowState state)
        => state.WithVisualiserLayout(state.VisualiserLayout.WithRigTrussAt(this.At));
}
