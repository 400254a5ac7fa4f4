/*
 * Selectable option that pairs a display name with a channel function category and carries a
 * reactive IsSelected flag.
 */
using RALBENOR.Data.Fixtures;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed partial class IrisModeOption : ReactiveObject
{
    public required string Name { get; init; }
    public required ChannelFunctionCategory Category { get; init; }

    [Reactive] private bool _isSelected;
}
