/*
 * A view model for a DMX slider's settings: a name, a type string and a collection of value
 * mappings, each raising ReactiveUI change notifications.
 */
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq.Expressions;

using ReactiveUI;
using ReactiveUI.SourceGenerators;


namespace RALBENOR.ViewModels.Show;

public sealed partial class DmxSliderSettingsViewModel : ReactiveObject
{
    public DmxSliderSettingsViewModel()
    {
        // Empty strings and an empty collection keep these properties non-null until they are
        // assigned.
        Name = String.Empty;
        Type = String.Empty;
        Mappings = new ObservableCollection<DmxValueMappingViewModel>();
    }

    [Reactive] public partial string Name { get; set; }
    [Reactive] public partial string Type { get; set; }
    [Reactive] public partial ObservableCollection<DmxValueMappingViewModel> Mappings { get; set; }
}
