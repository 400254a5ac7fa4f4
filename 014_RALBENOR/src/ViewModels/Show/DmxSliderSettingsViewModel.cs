using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq.Expressions;

using ReactiveUI;
using ReactiveUI.Fody.Helpers;

using RALBENOR.Core;

namespace RALBENOR.ViewModels.Show;

public sealed class DmxSliderSettingsViewModel : ReactiveObject
{
    public DmxSliderSettingsViewModel()
    {
        // Empty strings rather than null, so bindings never see a null name or type.
        Name = String.Empty;
        Type = String.Empty;
        // Starts empty; a new collection assigned later raises a change notification, so bind to
        // the property rather than caching the list.
        Mappings = new ObservableCollection<DmxValueMappingViewModel>();
    }

    [Reactive] public string Name { get; set; }
    [Reactive] public string Type { get; set; }
    [Reactive] public ObservableCollection<DmxValueMappingViewModel> Mappings { get; set; }
}
