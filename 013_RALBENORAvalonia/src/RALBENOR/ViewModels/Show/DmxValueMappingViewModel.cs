using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// One value range of a channel (Minimum..Maximum) and what it means: the localized mapping type
/// and its value text.
/// </summary>
public sealed partial class DmxValueMappingViewModel : ReactiveObject
{
    [Reactive] public partial LocalizedValue<DmxMappingType>? Type { get; set; }
    [Reactive] public partial double Minimum { get; set; }
    [Reactive] public partial double Maximum { get; set; } = 255;
    [Reactive] public partial string Value { get; set; } = string.Empty;

    /// <summary>True for the one range the fixture editor has selected.</summary>
    [Reactive] public partial bool IsSelected { get; set; }
}
