using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// The editable settings of one DMX channel: its name, type text, channel type, metadata and
/// value mappings.
/// </summary>
public sealed partial class DmxChannelConfigViewModel : ReactiveObject
{
    [Reactive] public partial string Name { get; set; } = string.Empty;
    [Reactive] public partial string Type { get; set; } = string.Empty;
    [Reactive] public partial ChannelType ChannelType { get; set; } = ChannelType.Unknown;
    [Reactive] public partial ChannelMetadata? Metadata { get; set; }
    [Reactive] public partial ObservableCollection<DmxValueMappingViewModel> Mappings { get; set; } = new();

    public AttributeCategory Category => ChannelType.GetCategory();
}
