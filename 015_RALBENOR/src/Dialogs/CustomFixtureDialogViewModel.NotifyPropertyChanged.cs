/*
 * Backs a dialog for defining a custom fixture: an editable list of channels with one selected
 * channel, and a list of modes with one active mode. Commands add, remove, select and reorder
 * these items, while CollectionChanged handlers keep HasChannels and CanRemoveMode in step with
 * the two collections. The constructor creates the commands before seeding one "Dimmer" intensity
 * channel and one mode, because each new channel receives RemoveChannelCommand and each new mode
 * receives RemoveModeCommand. GetFixtureDefinition then turns the modes into a CustomFixture,
 * keeping only those whose conversion succeeds.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels;
using ReactiveUI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace RALBENOR.Dialogs;

public sealed class CustomFixtureDialogViewModel : INotifyPropertyChanged
{
  /// <summary>
  /// The fixed channel types offered to the view through ChannelTypes, in this display order. The
  /// array is static, so all instances share it.
  /// </summary>
  private static readonly ChannelType[] _channelTypes =
  [
    ChannelType.Intensity, ChannelType.Red, ChannelType.Green, ChannelType.Blue,
    ChannelType.Amber, ChannelType.White, ChannelType.UV, ChannelType.Strobe,
    ChannelType.Pan, ChannelType.PanFine, ChannelType.Tilt, ChannelType.TiltFine,
    ChannelType.Zoom, ChannelType.ZoomFine, ChannelType.Focus, ChannelType.FocusFine,
    ChannelType.Gobo, ChannelType.GoboRotation, ChannelType.Prism, ChannelType.PrismRotation,
    ChannelType.Frost, ChannelType.ColorWheel, ChannelType.ColorTemperature,
    ChannelType.Iris, ChannelType.Speed, ChannelType.Macro, ChannelType.Blade
  ];

  private readonly ObservableCollection<CustomFixtureChannelViewModel> _channels = [];
  /// <summary>
  /// Incremented on every AddChannel call, including calls with an explicit name, and never reset.
  /// Default names therefore keep rising even after channels are removed.
  /// </summary>
  private int _channelCounter;
  private CustomFixtureChannelViewModel? _selectedChannel;
  private readonly ObservableCollection<CustomFixtureModeViewModel> _modes = [];
  private CustomFixtureModeViewModel _activeMode;
  private bool _hasNameMatch;
  private string _nameMatchHint;
  private bool _hasChannels;
  private bool _hasSelectedChannel;
  private bool _canRemoveMode;

  public CustomFixtureDialogViewModel(ILocalizationViewModel localization)
  {
    Localization = localization;

    // These handlers are subscribed before any item is added, so the seeded channel and mode below
    // already update HasChannels and CanRemoveMode. CanRemoveMode is true only when there are two
    // or more modes.
    _channels.CollectionChanged += (_, _) => HasChannels = _channels.Count > 0;
    _modes.CollectionChanged += (_, _) => CanRemoveMode = _modes.Count > 1;

    // The selection is reassigned only when the removed channel was the selected one. It falls
    // back to the first remaining channel, or to null when the list is now empty.
    RemoveChannelCommand = ReactiveCommand.Create<CustomFixtureChannelViewModel>(channel =>
    {
      if(channel is null) return;

      _channels.Remove(channel);
      if(ReferenceEquals(SelectedChannel, channel)) SelectedChannel = _channels.FirstOrDefault();
    });
    AddModeCommand = ReactiveCommand.Create(() =>
    {
      // RemoveModeCommand is read when this command runs, not when it is created, so it is already
      // assigned by the time any mode is added.
      var mode = new CustomFixtureModeViewModel(localization, RemoveModeCommand);
      _modes.Add(mode);
      ActiveMode = mode;
    });
    SelectModeCommand = ReactiveCommand.Create<CustomFixtureModeViewModel>(mode =>
    {
      if(mode is not null) ActiveMode = mode;
    });
    // Refuses to remove the last remaining mode. After a removal the first mode becomes active,
    // even if the removed mode was not the active one.
    RemoveModeCommand = ReactiveCommand.Create<CustomFixtureModeViewModel>(mode =>
    {
      if(mode is null || !CanRemoveMode) return;

      _modes.Remove(mode);
      ActiveMode = _modes.FirstOrDefault();
    });

    ReorderChannelCommand = ReactiveCommand.Create<object?>(parameter =>
    {
      // Expects an object[] holding two ints, the source and target index. Any other shape, an
      // out-of-range index or equal indices is ignored. For example, channels [A, B, C] with {0,
      // 2} become [B, C, A], because the target index applies to the list after the removal.
      if(parameter is not object[] args || args.Length != 2) return;

      if(args[0] is not int fromIndex || args[1] is not int toIndex) return;

      if(fromIndex < 0 || toIndex < 0 || fromIndex >= _channels.Count || toIndex >= _channels.Count || fromIndex == toIndex) return;

      var channel = _channels[fromIndex];
      _channels.RemoveAt(fromIndex);
      _channels.Insert(toIndex, channel);
      // Raises a Channels change on top of the collection's own remove and insert events.
      OnPropertyChanged(nameof(Channels));
    });

    AddChannelCommand = ReactiveCommand.Create(() => AddChannel());

    // The seed channel has an explicit name but still advances _channelCounter, so the first
    // channel added through AddChannelCommand is numbered 2.
    AddChannel("Dimmer", ChannelType.Intensity, 0.0d);

    var initialMode = new CustomFixtureModeViewModel(localization, RemoveModeCommand);
    _modes.Add(initialMode);
    ActiveMode = initialMode;
  }

  public ObservableCollection<CustomFixtureChannelViewModel> Channels => _channels;

  public bool HasChannels
  {
    get => _hasChannels;
    set
    {
      _hasChannels = value;
      OnPropertyChanged(nameof(HasChannels));
    }
  }

  public CustomFixtureChannelViewModel? SelectedChannel
  {
    get => _selectedChannel;
    set
    {
      // Assigning the same instance again raises nothing. A real change also updates
      // HasSelectedChannel.
      if(ReferenceEquals(_selectedChannel, value)) return;

      _selectedChannel = value;
      OnPropertyChanged(nameof(SelectedChannel));
      HasSelectedChannel = value is not null;
    }
  }

  public bool HasSelectedChannel
  {
    get => _hasSelectedChannel;
    set
    {
      _hasSelectedChannel = value;
      OnPropertyChanged(nameof(HasSelectedChannel));
    }
  }

  public ChannelType[] ChannelTypes => _channelTypes;

  private string _fixtureName;
  public string FixtureName
  {
    get => _fixtureName;
    set
    {
      _fixtureName = value;
      OnPropertyChanged(nameof(FixtureName));
    }
  }
  public string NewMappingName { get; set; } = string.Empty;
  public double NewMappingMin { get; set; }
  public double NewMappingMax { get; set; } = 100.0d;
  public IReadOnlyDictionary<string, string> Strings => Localization.Strings;

  /// <summary>
  /// The new channel always becomes the selected one. Without a name it is called the localized
  /// "Channel" string plus the counter, for example "Channel 3". The literal "Channel" is used when
  /// that lookup yields null.
  /// </summary>
  public void AddChannel(string? name = null, ChannelType channelType = ChannelType.Intensity, double defaultValue = 0.0d)
  {
    _channelCounter++;

    var normalizedDefault = (byte)System.Math.Clamp(defaultValue, 0.0d, 1.0d);
    var channel = new CustomFixtureChannelViewModel(RemoveChannelCommand, name ?? $"{Localization?.Strings?["Channel"] ?? "Channel"} {_channelCounter}", channelType, normalizedDefault);

    _channels.Add(channel);
    SelectedChannel = channel;
  }

  /// <summary>
  /// Walks the modes in list order and leaves out any mode whose ToCustomFixtureMode returns false.
  /// The result can therefore hold fewer modes than Modes, or none at all.
  /// </summary>
  public CustomFixture GetFixtureDefinition()
  {
    var definition = new CustomFixture();

    foreach(var mode in _modes)
    {
      if(!mode.ToCustomFixtureMode(out var customMode)) continue;
      definition.Modes.Add(customMode!);
    }
    return definition;
  }

  /// <summary>
  /// Returns null when there is no active mode.
  /// </summary>
  public string? GetModeLabels() => ActiveMode?.Label;

  public ILocalizationViewModel Localization { get; set; }

  public bool HasNameMatch
  {
    get => _hasNameMatch;
    set
    {
      _hasNameMatch = value;
      OnPropertyChanged(nameof(HasNameMatch));
    }
  }

  public string? NameMatchHint
  {
    get => _nameMatchHint;
    set
    {
      _nameMatchHint = value;
      OnPropertyChanged(nameof(NameMatchHint));
    }
  }

  public ICommand SelectModeCommand { get; }


  public ObservableCollection<CustomFixtureModeViewModel> Modes => _modes;

  public ICommand RemoveModeCommand { get; }

  public bool CanRemoveMode
  {
    get => _canRemoveMode;
    set
    {
      _canRemoveMode = value;
      OnPropertyChanged(nameof(CanRemoveMode));
    }
  }

  public ICommand AddModeCommand { get; }

  public ICommand OpenExistingCommand { get; }

  public ICommand ReorderChannelCommand { get; }

  public ICommand AddChannelCommand { get; }

  public CustomFixtureModeViewModel ActiveMode
  {
    get => _activeMode;
    internal set
    {
      // The setter is internal, so only this assembly can change the active mode. Setting the
      // current instance again raises nothing.
      if(ReferenceEquals(_activeMode, value)) return;

      _activeMode = value;
      OnPropertyChanged(nameof(ActiveMode));
    }
  }

  public ICommand? RemoveChannelCommand { get; set; }

  public event PropertyChangedEventHandler? PropertyChanged;

  private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new(name));

  public ICommand AddMappingCommand { get; }
}
