/*
 * Describes one selectable color wheel mode: its name, its channel function category, and a
 * reactive selected flag.
 */
using RALBENOR.Data.Fixtures;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed partial class ColorWheelModeOption : ReactiveObject {
    public required string Name { get; init; }

    public required ChannelFunctionCategory Category { get; init; }

    [Reactive]
    bool _isSelected;
}
