using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Serialisation model for a full show file.
///
///   Show            — geometry, attributes, user preferences, timing
///   Banks           — cue data + live fixture states
///   ShowAutomations — automation list
///   UseSharedRigLayout / RigLayout — optional shared rig geometry
///   Masters         — global playback masters
///   VisualiserLayout — fixture-visualiser arrangement
///   Palettes        — palette definitions declared in this show
/// </summary>
public sealed record ShowWithBanksState
{
    /// <summary>
    /// Every property defaults to a non-null value, so show files that omit a field still load with
    /// an empty or default value.
    /// </summary>
    public Show Show { get; init; } = new();
    /// <summary>
    /// These lists use value semantics, so record equality compares two shows by their contents
    /// rather than by list references.
    /// </summary>
    public ImmutableListWithValueSemantics<BankState> Banks { get; init; } = new();
    public ImmutableListWithValueSemantics<AutomationMapping> ShowAutomations { get; init; } = new();

    /// <summary>
    /// When true, <see cref="RigLayout"/> is authoritative for geometry.
    /// When false, <see cref="RigLayout"/> is an empty placeholder.
    /// </summary>
    public bool UseSharedRigLayout { get; init; }

    /// <summary>
    /// Editor-authored rig geometry (positions and groups). Only meaningful when
    /// <see cref="UseSharedRigLayout"/> is true.
    /// </summary>
    public RigLayoutState RigLayout { get; init; } = new();

    /// <summary>
    /// Global playback masters (main / fader gains, solo route). Defaulted for back-compat
    /// with show files that predate the field.
    /// </summary>
    public MastersState Masters { get; init; } = MastersState.Default;

    /// <summary>
    /// The show's fixture-visualiser arrangement — per-cell positions, orientations and grid
    /// drawing toggles. Empty for shows that predate the visualiser layout work.
    /// </summary>
    public VisualiserLayout VisualiserLayout { get; init; } = VisualiserLayout.Empty;

    /// <summary>
    /// Palette definitions declared in this show.
    /// </summary>
    public ImmutableListWithValueSemantics<PaletteState> Palettes { get; init; } = new();
}
