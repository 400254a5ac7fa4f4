using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// Single entry in a colour-wheel mode dropdown.
public sealed partial class WheelModeOption : ReactiveObject
{
    /// <summary>
    /// Only the display text of the option; the selection state lives in IsSelected, which the
    /// owner sets.
    /// </summary>
    public required string Name { get; init; }
    public required RALBENOR.Data.Fixtures.ChannelFunctionCategory Category { get; init; }

    /// <summary>
    /// True when this option is the active wheel mode. Drives the "selected" highlight in
    /// the dropdown rows.
    /// </summary>
    [Reactive] private bool _isSelected;
}
