/*
 * Editable ReactiveUI models for a user-defined fixture channel and its named byte value ranges.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RALBENOR.Data.Fixtures;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Dialogs;

public sealed partial class CustomChannelMappingViewModel : ReactiveObject
{
    public CustomChannelMappingViewModel()
    {
    }

    public CustomChannelMappingViewModel(string name, byte minValue, byte maxValue)
    {
        // Writes the backing fields directly, so construction raises no change notifications.
        _name = name;
        _minValue = minValue;
        _maxValue = maxValue;
    }

    [Reactive] private string _name;
    /// <summary>
    /// As bytes, both bounds are limited to 0–255.
    /// </summary>
    [Reactive] private byte _minValue;
    [Reactive] private byte _maxValue;
}

public sealed partial class CustomFixtureChannelViewModel : ReactiveObject
{
    [Reactive] private string _name = "New Channel";
    [Reactive] private ChannelType _channelType;
    [Reactive] private byte _defaultValue = 0;
    [Reactive] private int _index = 0;

    /// <summary>
    /// Settable, so the owner can supply the delete action; it stays null until then.
    /// </summary>
    public ICommand? DeleteCommand { get; set; }
    /// <summary>
    /// Get-only: callers change the list's contents but never replace it, so bindings stay valid.
    /// </summary>
    public ObservableCollection<CustomChannelMappingViewModel> Mappings { get; } = new();
}
