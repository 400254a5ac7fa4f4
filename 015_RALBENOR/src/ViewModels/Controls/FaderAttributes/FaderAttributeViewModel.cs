/*
 * Builds the attribute panel for the current fixture selection, split into intensity, position,
 * colour, gobo, beam and misc sections, each with its own fader view models or sub-manager.
 * ChangeFaders is the main entry point. It stores the fixtures, classifies their faders once, and
 * pushes the result and the move mode to every section. It then rebuilds the beam and misc lists
 * from the fader names it finds and recomputes the Has* flags that decide which sections are
 * shown. A move-mode change replays ChangeFaders on the stored fixtures and saves the mode to app
 * settings. While MIDI mapping is active, every section is forced available and learned MIDI
 * shortcuts are redrawn after each pass.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels.Show;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using RALBENOR.Data;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.FaderClassificators;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.Utils;
using RALBENOR.Visualiser;
using RALBENOR.Views.MidiControlEditor;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed partial class FaderAttributeViewModel : RalbenorBaseViewModel, IFaderAttributeViewModel
{
    private readonly IAppSettings _appSettings;
    private readonly IFaderColorAttributeViewModel _rgbManager;
    private readonly IFaderPanTiltAttributeViewModel _panTiltAttributeManager;
    private readonly IFaderGoboAttributeViewModel _goboManager;
    private readonly IStrobeAttributeViewModel _strobeManager;
    private readonly IIrisAttributeViewModel _irisManager;
    /// <summary>
    /// Each section pairs a private mutable list with a read-only wrapper over that same list. The
    /// view sees every add and clear live, but only this class can change the contents.
    /// </summary>
    private readonly ObservableCollection<IFaderRangeAttributeViewModel> _rangeAttributes;
    private readonly ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> _rangeAttributesExposed;
    private readonly ObservableCollection<IFaderRangeAttributeViewModel> _goboAttributes;
    private readonly ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> _goboAttributesExposed;
    private readonly ObservableCollection<IFaderRangeAttributeViewModel> _beamAttributes;
    private readonly ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> _beamAttributesExposed;
    private readonly ObservableCollection<IFaderRangeAttributeViewModel> _miscAttributes;
    private readonly ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> _miscAttributesExposed;
    private readonly ObservableCollection<IPresetButtonGroupViewModel> _miscPresetAttributes;
    private readonly ReadOnlyObservableCollection<IPresetButtonGroupViewModel> _miscPresetAttributesExposed;
    /// <summary>
    /// Localized entries for every FaderMoveMode value, built once in the constructor. MoveMode
    /// always holds one of these instances.
    /// </summary>
    private readonly ReadOnlyObservableCollection<LocalizedValue<FaderMoveMode>> _modes;

    /// <summary>
    /// Changes after the initial value trigger a full fader pass and are saved to app settings (see
    /// InitFaderMoveReactions).
    /// </summary>
    [Reactive] private LocalizedValue<FaderMoveMode> _moveMode;

    [Reactive] private int _selectedAttributeTabIndex;
    /// <summary>
    /// The Has* flags are written only by UpdateCommandAvailability, so they keep their default
    /// false until that first runs.
    /// </summary>
    [Reactive] private bool _hasSelection;
    [Reactive] private bool _hasIntensity;
    [Reactive] private bool _hasPosition;
    [Reactive] private bool _hasColour;
    [Reactive] private bool _hasGobo;
    [Reactive] private bool _hasBeam;
    [Reactive] private bool _hasMisc;

    private readonly ICommand _changeFadersCommand;
    private readonly ICommand _showFaderAttributeWindowCommand;
    /// <summary>
    /// Last selection given to ChangeFaders, or null before the first call. It is replayed when the
    /// move mode changes or MIDI mapping is turned off, so the sections rebuild against the same
    /// fixtures.
    /// </summary>
    private IEnumerable<FixturePresenter>? _fixtures;
    /// <summary>
    /// Written only by SetMidiMappingActive. ChangeFaders and UpdateCommandAvailability read it to
    /// force every section visible.
    /// </summary>
    private bool _isMidiMappingActive;

    public FaderAttributeViewModel(ViewModelServices services) : base(services)
    {
        _appSettings = Services.AppSettings;

        // The range and gobo lists are filled here with fixed channel types and are only refreshed
        // later. The beam and misc lists start empty and are rebuilt for each selection.
        _rangeAttributes = [];
        _rangeAttributesExposed = new ReadOnlyObservableCollection<IFaderRangeAttributeViewModel>(_rangeAttributes);
        InitRangeAttributes();

        _goboAttributes = [];
        _goboAttributesExposed = new ReadOnlyObservableCollection<IFaderRangeAttributeViewModel>(_goboAttributes);
        InitGoboManager();

        _beamAttributes = [];
        _beamAttributesExposed = new ReadOnlyObservableCollection<IFaderRangeAttributeViewModel>(_beamAttributes);

        _miscAttributes = [];
        _miscAttributesExposed = new ReadOnlyObservableCollection<IFaderRangeAttributeViewModel>(_miscAttributes);

        _miscPresetAttributes = [];
        _miscPresetAttributesExposed = new ReadOnlyObservableCollection<IPresetButtonGroupViewModel>(_miscPresetAttributes);

        var midiLearnService = Services.MidiLearnService;
        var configurationStore = Services.ConfigurationStore;
        _panTiltAttributeManager = new FaderPanTiltAttributeViewModel(Services);
        _rgbManager = new FaderColorAttributeViewModel(
            Services,
            midiLearnService,
            configurationStore);
        _goboManager = new FaderGoboAttributeViewModel(
            midiLearnService,
            configurationStore,
            Services.Localization,
            Services.GdtfLibraryStore);
        _strobeManager = new StrobeAttributeViewModel(
            midiLearnService,
            configurationStore,
            Services.Localization);
        _irisManager = new IrisAttributeViewModel(
            midiLearnService,
            configurationStore,
            Services.Localization);

        // Single throws unless exactly one entry wraps Linear. Linear is only the starting value;
        // the restore command below swaps in the saved mode.
        _modes = LocalizeAllValues<FaderMoveMode>(true);
        MoveMode = Modes.Single(x => x.InitialValue.Equals(FaderMoveMode.Linear));

        // ChangeFadersCommand runs ApplyFaderChange and RestoreSettingsCommand runs
        // RestoreDefaultSettings.
        _changeFadersCommand = BuildReactiveCommand(ApplyFaderChange);
        _showFaderAttributeWindowCommand = BuildReactiveCommand(RestoreDefaultSettings);

        // The reaction is subscribed before the restore command runs. If the saved mode differs
        // from Linear, restoring it therefore triggers a fader pass on an empty selection.
        InitFaderMoveReactions();
        // The 3-D visualiser is out of the build.

        CommandExecutor.ExecuteCommand(RestoreSettingsCommand);
    }

    /// <summary>
    /// The intensity section holds one Dimmer fader. Each channel type in the list yields one range
    /// view model.
    /// </summary>
    private void InitRangeAttributes()
    {
        List<ChannelType> channelTypes = [ChannelType.Dimmer];
        foreach (var channelType in channelTypes)
        {
            var faderRange = new FaderRangeAttributeViewModel(Services, channelType);
            _rangeAttributes.Add(faderRange);
        }
    }

    /// <summary>
    /// Creates one range fader each for gobo, gobo rotation and gobo shake. ChangeFaders later
    /// hands each one the classified slices for its own channel type.
    /// </summary>
    private void InitGoboManager()
    {
        List<ChannelType> channelTypes = [ChannelType.Gobo, ChannelType.GoboRotation, ChannelType.GoboShake];
        foreach (var channelType in channelTypes)
        {
            var faderRange = new FaderRangeAttributeViewModel(Services, channelType);
            _goboAttributes.Add(faderRange);
        }
    }

    public IAppSettings AppSettings => _appSettings;

    public IFaderColorAttributeViewModel RgbManager => _rgbManager;

    public IFaderPanTiltAttributeViewModel PanTiltAttributeManager => _panTiltAttributeManager;

    public IFaderGoboAttributeViewModel GoboManager => _goboManager;

    public IStrobeAttributeViewModel StrobeManager => _strobeManager;

    public IIrisAttributeViewModel IrisManager => _irisManager;

    /// <summary>
    /// Read-only views over the private lists. Consumers can observe changes but cannot add or
    /// remove items.
    /// </summary>
    public ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> RangeAttributes => _rangeAttributesExposed;

    public ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> GoboAttributes => _goboAttributesExposed;

    public ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> BeamAttributes => _beamAttributesExposed;

    public ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> MiscAttributes => _miscAttributesExposed;

    public ReadOnlyObservableCollection<IPresetButtonGroupViewModel> MiscPresetAttributes =>
        _miscPresetAttributesExposed;

    private void InitFaderMoveReactions()
    {
        // WhenAnyValue emits the current value as soon as it is subscribed; Skip(1) drops that
        // emission so only real changes react. Each change replays the faders on the stored
        // fixtures. The setting is written only when it differs, so an unchanged mode is not
        // written back. The subscription ends when Disposables is disposed.
        this.WhenAnyValue(o => o.MoveMode)
            .Skip(1)
            .Subscribe(value =>
            {
                CommandExecutor.ExecuteCommand(ChangeFadersCommand);
                if (!AppSettings.FixtureAttributeManagerFaderMoveMode.Equals(value.InitialValue))
                {
                    AppSettings.FixtureAttributeManagerFaderMoveMode = value.InitialValue;
                }
            })
            .DisposeWith(Disposables);
    }

    public ReadOnlyObservableCollection<LocalizedValue<FaderMoveMode>> Modes => _modes;

    /// <summary>
    /// Recomputes which sections the view shows. HasSelection is true only when _fixtures is
    /// non-null and has at least one item. Every other flag is ORed with the MIDI mapping state, so
    /// while mapping all sections show even with nothing selected.
    /// </summary>
    private void UpdateCommandAvailability()
    {
        HasSelection = _fixtures?.Any() == true;

        var isMidiMappingActive = _isMidiMappingActive;
        // RgbManager is always built as FaderColorAttributeViewModel in the constructor, so this
        // cast holds.
        var rgbManager = (FaderColorAttributeViewModel)RgbManager;
        HasIntensity = isMidiMappingActive ||
                       RangeAttributes.Any(a => a.IsAvailable) ||
                       StrobeManager.IsAvailable;
        HasPosition = isMidiMappingActive ||
                      PanTiltAttributeManager.PanViewModel.IsAvailable ||
                      PanTiltAttributeManager.TiltViewModel.IsAvailable ||
                      PanTiltAttributeManager.SpeedViewModel.IsAvailable;
                      // The 3-D visualiser is out of the build.
        HasColour = isMidiMappingActive ||
                    rgbManager.IsAvailable ||
                    rgbManager.HasColorWheel ||
                    rgbManager.HasColorTemperature ||
                    rgbManager.HasVirtualColorWheel ||
                    rgbManager.ColorFaders.Any(a => a.Fader.IsAvailable);
        // Gobo shows if the gobo manager or any gobo range fader is available, or if any prism or
        // animation wheel exists.
        HasGobo = isMidiMappingActive ||
                  GoboManager.IsAvailable ||
                  GoboAttributes.Any(a => a.IsAvailable) ||
                  GoboManager.PrismWheels.Count > 0 ||
                  GoboManager.AnimationWheels.Count > 0;
        // The beam and misc lists contain only names found in the current fixtures. For those two
        // sections, a non-empty list is enough to show them.
        HasBeam = isMidiMappingActive ||
                  BeamAttributes.Count > 0 ||
                  IrisManager.IsAvailable;
        HasMisc = isMidiMappingActive ||
                  MiscAttributes.Count > 0 ||
                  MiscPresetAttributes.Count > 0;
    }

    public ICommand ChangeFadersCommand => _changeFadersCommand;

    /// <summary>
    /// A null selection, before any fixtures were given, becomes an empty sequence. ChangeFaders
    /// then stores it, so HasSelection ends up false.
    /// </summary>
    private void ApplyFaderChange()
    {
        var fixtures = _fixtures ?? Enumerable.Empty<FixturePresenter>();
        ChangeFaders(fixtures);
    }

    public ICommand RestoreSettingsCommand => _showFaderAttributeWindowCommand;

    /// <summary>
    /// Selects the Modes entry matching the saved mode. First throws if no entry matches. Assigning
    /// MoveMode triggers the move-mode reaction when the value changes.
    /// </summary>
    private void RestoreDefaultSettings()
    {
        var value = AppSettings.FixtureAttributeManagerFaderMoveMode;
        MoveMode = Modes.First(x => x.InitialValue.Equals(value));
    }

    /// <summary>
    /// The flag is stored before either branch so that ChangeFaders and UpdateCommandAvailability
    /// see the new state. Enabling forces every section visible without re-reading the fixtures.
    /// Disabling replays ChangeFaders on the stored selection, so availability comes from the real
    /// channels again.
    /// </summary>
    public void SetMidiMappingActive(bool isActive)
    {
        _isMidiMappingActive = isActive;
        if (isActive)
        {
            ShowAllFaderSectionsForMidiMapping();
            UpdateCommandAvailability();
        }
        else
        {
            ApplyFaderChange();
        }
    }

    /// <summary>
    /// Forces every fader, preset group and sub-manager available, including both RGB and CMY
    /// colour modes, so any control can be MIDI-learned. The casts rely on this class having
    /// created each item as the concrete type. The next ChangeFaders pass can overwrite these
    /// values, which is why ChangeFaders calls this again while mapping is active.
    /// </summary>
    private void ShowAllFaderSectionsForMidiMapping()
    {
        foreach (var fader in RangeAttributes)
        {
            ((FaderRangeAttributeViewModel)fader).IsAvailable = true;
        }

        foreach (var fader in GoboAttributes)
        {
            ((FaderRangeAttributeViewModel)fader).IsAvailable = true;
        }

        foreach (var fader in BeamAttributes)
        {
            ((FaderRangeAttributeViewModel)fader).IsAvailable = true;
        }

        foreach (var fader in MiscAttributes)
        {
            ((FaderRangeAttributeViewModel)fader).IsAvailable = true;
        }

        foreach (var preset in MiscPresetAttributes)
        {
            ((PresetButtonGroupViewModel)preset).IsAvailable = true;
        }

        ((FaderPanTiltAttributeViewModel)PanTiltAttributeManager).IsAvailable = true;
        ((FaderGoboAttributeViewModel)GoboManager).IsAvailable = true;

        var irisManager = (IrisAttributeViewModel)IrisManager;
        irisManager.IsAvailable = true;
        irisManager.HasEffectModes = true;

        var strobeManager = (StrobeAttributeViewModel)StrobeManager;
        strobeManager.IsAvailable = true;
        strobeManager.HasStrobeControl = true;
        strobeManager.HasShutterToggle = true;

        var rgbManager = (FaderColorAttributeViewModel)RgbManager;
        rgbManager.IsAvailable = true;
        rgbManager.IsRgbMode = true;
        rgbManager.IsCmyMode = true;
        rgbManager.HasColorWheel = true;
        rgbManager.HasColorTemperature = true;
        ((FaderRangeAttributeViewModel)rgbManager.Red).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.Green).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.Blue).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.White).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.Amber).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.Uv).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.Lime).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.Cyan).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.Magenta).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.Yellow).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.ColorWheel).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.Cto).IsAvailable = true;
        ((FaderRangeAttributeViewModel)rgbManager.Ctb).IsAvailable = true;

        // Redraws learned MIDI assignments once all controls are visible.
        SetMidiLearnedShortcuts();
    }

    /// <summary>
    /// For each control, passes its low, medium and high MIDI slots together with a key to
    /// RefreshPresetDisplay. The key is the fader's channel type name for range faders, and the
    /// fixed strings "Shutter" and "Iris" for the strobe and iris managers.
    /// </summary>
    private void SetMidiLearnedShortcuts()
    {
        var configurationStore = Services.ConfigurationStore;

        foreach (FaderRangeAttributeViewModel fader in RangeAttributes)
        {
            MidiControlWindowSubscriptions.RefreshPresetDisplay(
                fader.MidiLow,
                fader.MidiMedium,
                fader.MidiHi,
                configurationStore,
                fader.ChannelType.ToString());
        }

        foreach (FaderRangeAttributeViewModel fader in GoboAttributes)
        {
            MidiControlWindowSubscriptions.RefreshPresetDisplay(
                fader.MidiLow,
                fader.MidiMedium,
                fader.MidiHi,
                configurationStore,
                fader.ChannelType.ToString());
        }

        foreach (FaderRangeAttributeViewModel fader in BeamAttributes)
        {
            MidiControlWindowSubscriptions.RefreshPresetDisplay(
                fader.MidiLow,
                fader.MidiMedium,
                fader.MidiHi,
                configurationStore,
                fader.ChannelType.ToString());
        }

        foreach (FaderRangeAttributeViewModel fader in MiscAttributes)
        {
            MidiControlWindowSubscriptions.RefreshPresetDisplay(
                fader.MidiLow,
                fader.MidiMedium,
                fader.MidiHi,
                configurationStore,
                fader.ChannelType.ToString());
        }

        // Colour faders come wrapped; the inner Fader is the range view model that holds the MIDI
        // slots.
        foreach (var fader in ((FaderColorAttributeViewModel)RgbManager).ColorFaders)
        {
            var rangeFader = (FaderRangeAttributeViewModel)fader.Fader;
            MidiControlWindowSubscriptions.RefreshPresetDisplay(
                rangeFader.MidiLow,
                rangeFader.MidiMedium,
                rangeFader.MidiHi,
                configurationStore,
                rangeFader.ChannelType.ToString());
        }

        // Pan and tilt are refreshed here. The speed fader is not.
        var panRange = (FaderRangeAttributeViewModel)PanTiltAttributeManager.PanViewModel;
        var tiltRange = (FaderRangeAttributeViewModel)PanTiltAttributeManager.TiltViewModel;
        MidiControlWindowSubscriptions.RefreshPresetDisplay(
            panRange.MidiLow,
            panRange.MidiMedium,
            panRange.MidiHi,
            configurationStore,
            panRange.ChannelType.ToString());
        MidiControlWindowSubscriptions.RefreshPresetDisplay(
            tiltRange.MidiLow,
            tiltRange.MidiMedium,
            tiltRange.MidiHi,
            configurationStore,
            tiltRange.ChannelType.ToString());

        var strobeManager = (StrobeAttributeViewModel)StrobeManager;
        MidiControlWindowSubscriptions.RefreshPresetDisplay(
            strobeManager.MidiLow,
            strobeManager.MidiMedium,
            strobeManager.MidiHi,
            configurationStore,
            "Shutter");

        MidiControlWindowSubscriptions.RefreshPresetDisplay(
            IrisManager.MidiLow,
            IrisManager.MidiMedium,
            IrisManager.MidiHi,
            configurationStore,
            "Iris");
    }

    /// <summary>
    /// The selection is stored before anything else so that later replays use it. A null MoveMode
    /// falls back to Linear.
    /// </summary>
    public void ChangeFaders(IEnumerable<FixturePresenter> fixtures)
    {
        _fixtures = fixtures;
        var moveMode = MoveMode?.InitialValue ?? FaderMoveMode.Linear;
        // An existing IReadOnlyList, such as an array or List<T>, is reused as is. Any other
        // sequence is materialized once, because every section below enumerates it again. A null
        // sequence becomes an empty array.
        var presenters = fixtures as IReadOnlyList<FixturePresenter> ??
                         fixtures?.ToArray() ??
                         Array.Empty<FixturePresenter>();
        // The classification is built once and shared. Range and gobo faders get only the slices
        // for their channel type; pan/tilt and colour get the whole classification; the gobo,
        // strobe and iris managers read the presenters directly.
        var classification = FaderClassification.Build(presenters);

        foreach (var range in RangeAttributes)
        {
            ((FaderRangeAttributeViewModel)range).ChangeFadersClassified(
                classification.GetSlices(range.ChannelType),
                presenters,
                moveMode);
        }

        foreach (var range in GoboAttributes)
        {
            ((FaderRangeAttributeViewModel)range).ChangeFadersClassified(
                classification.GetSlices(range.ChannelType),
                presenters,
                moveMode);
        }

        // Beam and misc are derived from fader names, so their lists are rebuilt or rebound for
        // each selection.
        InitBeamManager(presenters, moveMode);

        ((FaderPanTiltAttributeViewModel)PanTiltAttributeManager).ChangeFadersClassified(classification, presenters, moveMode);
        ((FaderColorAttributeViewModel)RgbManager).ChangeFadersClassified(classification, presenters, moveMode);
        GoboManager.ChangeFaders(presenters, moveMode);
        StrobeManager.ChangeFaders(presenters, moveMode);
        IrisManager.ChangeFaders(presenters, moveMode);

        InitMiscManager(presenters, moveMode);

        // Runs after every section update, so the forced availability is the last value written
        // while mapping is active.
        if (_isMidiMappingActive)
        {
            ShowAllFaderSectionsForMidiMapping();
        }

        // Runs last so the flags reflect the final availability of every section.
        UpdateCommandAvailability();
    }

    /// <summary>
    /// Collects beam faders from all fixtures and builds one display name per distinct
    /// case-insensitive name. Each name is paired with a coarse channel type. The list is ordered
    /// by BeamPresetDisplayOrder, then by name.
    /// </summary>
    private void InitBeamManager(IReadOnlyList<FixturePresenter> fixtures, FaderMoveMode moveMode)
    {
        var groups = fixtures
            .SelectMany(p => p.Faders)
            .Where(IsBeamFader)
            .Select(f => new
            {
                Fader = f,
                ChannelType = FaderClassification.ResolveChannelType(f)
            })
            .Select(item =>
            {
                // A fine variant folds to its coarse type. When CoarseVariant returns Unknown, the
                // resolved type is kept as is.
                var coarse = item.ChannelType.CoarseVariant();
                var channelType = coarse != ChannelType.Unknown ? coarse : item.ChannelType;
                // Name precedence is Settings.Name, then MappingName, then the channel type name.
                // ?? only skips nulls, so an empty Settings.Name stays empty and is filtered out
                // on the next step.
                var displayName = item.Fader?.Settings?.Name ?? item.Fader?.MappingName ?? channelType.ToString();
                return new
                {
                    Name = displayName,
                    ChannelType = channelType
                };
            })
            .Where(x => !string.IsNullOrEmpty(x.Name))
            .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Name = g.Key,
                ChannelType = g.First().ChannelType
            })
            .OrderBy(g => Array.IndexOf(BeamPresetDisplayOrder, g.ChannelType) is var index and >= 0 ? index : 99)
            .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Existing view models are reused only when the count matches and every position has the
        // same channel type and the same case-insensitive name. Example: a new selection with Zoom
        // and Focus again rebinds the two existing faders. Adding Prism makes the counts 2 and 3,
        // so the list is rebuilt.
        var canUpdateInPlace = _beamAttributes.Count == groups.Count;
        if (canUpdateInPlace)
        {
            for (var index = 0; index < groups.Count; index++)
            {
                if (_beamAttributes[index].ChannelType != groups[index].ChannelType ||
                    !string.Equals(_beamAttributes[index].Name, groups[index].Name, StringComparison.OrdinalIgnoreCase))
                {
                    canUpdateInPlace = false;
                    break;
                }
            }
        }

        if (canUpdateInPlace)
        {
            // On reuse, the existing beam faders are only rebound to the new fixtures, so the
            // bound view models survive the change.
            foreach (var range in _beamAttributes)
            {
                ((FaderRangeAttributeViewModel)range).ChangeFaders(fixtures, moveMode);
            }

            return;
        }

        // Otherwise every old beam fader is disposed and removed before new ones are built, so
        // none outlives the list.
        foreach (var range in _beamAttributes)
        {
            range?.Dispose();
        }

        _beamAttributes.Clear();

        foreach (var group in groups)
        {
            var faderName = group.Name;
            var channelType = group.ChannelType;
            // Each group gets its own selector built from the group name, which is handed to the
            // new range view model.
            var beamFaderSelector = new FaderSelectorFabric(new FaderClassificatorFabric())
                .GetFaderByBeamChannelNameSelector(faderName);
            var faderRange = new FaderRangeAttributeViewModel(
                Services,
                beamFaderSelector,
                faderName,
                channelType);
            faderRange.ChangeFaders(fixtures, moveMode);
            _beamAttributes.Add(faderRange);
        }
    }

    /// <summary>
    /// Unlike beam, this always disposes and rebuilds both misc lists from scratch.
    /// </summary>
    private void InitMiscManager(IReadOnlyList<FixturePresenter> fixtures, FaderMoveMode moveMode)
    {
        foreach (var range in _miscAttributes)
        {
            range?.Dispose();
        }

        _miscAttributes.Clear();

        foreach (var preset in _miscPresetAttributes)
        {
            preset?.Dispose();
        }

        _miscPresetAttributes.Clear();

        var miscGroups = fixtures
            .SelectMany(p => p.Faders)
            .Where(f =>
            {
                // A null fader or null settings counts as Unknown, which then goes through the
                // legacy check.
                var channelType = f?.Settings?.ChannelType ?? ChannelType.Unknown;
                return channelType.GetCategory() == AttributeCategory.Control || IsLegacyMiscFader(f, channelType);
            })
            .GroupBy(f => f?.Settings?.Name, StringComparer.OrdinalIgnoreCase)
            .Where(g => !string.IsNullOrEmpty(g.Key))
            .OrderBy(g => g.Key);

        foreach (var group in miscGroups)
        {
            var name = group.Key!;
            // Only the first fader's metadata decides the group's form. If that metadata has
            // discrete presets and at least one preset, the group becomes a preset button group.
            // Otherwise it becomes a range fader with ChannelType.Unknown, selected by name.
            var metadata = group.FirstOrDefault()?.Settings?.Metadata;
            if (metadata?.HasDiscretePresets == true && metadata.Presets.Count > 0)
            {
                var presetGroup = new PresetButtonGroupViewModel(Services.ProgrammerState, Services.ModeService, name, metadata.Presets.ToList());
                presetGroup.ChangeFaders(fixtures, moveMode);
                _miscPresetAttributes.Add(presetGroup);
                continue;
            }

            var faderSelector = new FaderSelectorFabric(new FaderClassificatorFabric())
                .GetFaderByChannelNameSelector(name);
            var faderRange = new FaderRangeAttributeViewModel(
                Services,
                faderSelector: faderSelector,
                resourceNameForName: name,
                channelType: ChannelType.Unknown);
            faderRange.ChangeFaders(fixtures, moveMode);
            _miscAttributes.Add(faderRange);
        }
    }

    /// <summary>
    /// Disposes every range and preset view model this class created, then the pan/tilt, gobo,
    /// strobe and iris managers, and finally the base, which owns Disposables.
    /// </summary>
    public override void Dispose()
    {
        if (RangeAttributes is not null)
        {
            foreach (var range in RangeAttributes)
            {
                range?.Dispose();
            }
        }

        if (GoboAttributes is not null)
        {
            foreach (var range in GoboAttributes)
            {
                range?.Dispose();
            }
        }

        if (BeamAttributes is not null)
        {
            foreach (var range in BeamAttributes)
            {
                range?.Dispose();
            }
        }

        if (MiscAttributes is not null)
        {
            foreach (var range in MiscAttributes)
            {
                range?.Dispose();
            }
        }

        if (MiscPresetAttributes is not null)
        {
            foreach (var preset in MiscPresetAttributes)
            {
                preset?.Dispose();
            }
        }

        PanTiltAttributeManager?.Dispose();
        GoboManager?.Dispose();
        StrobeManager?.Dispose();
        IrisManager?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Position in this array sets the display order of beam groups. Types not listed rank 99 and
    /// sort after all listed ones.
    /// </summary>
    private static readonly ChannelType[] BeamPresetDisplayOrder =
    [
        ChannelType.Zoom,
        ChannelType.Focus,
        ChannelType.Frost,
        ChannelType.Prism,
        ChannelType.PrismRotation,
        ChannelType.GenericChannelReset,
        ChannelType.BeamColour,
    ];

    /// <summary>
    /// Beam faders are those whose coarse channel type falls in the Beam category, with Frost
    /// excluded. Faders marked as 16-bit fine are rejected first, so a 16-bit channel appears only
    /// through its coarse half.
    /// </summary>
    private static bool IsBeamFader(IFaderViewModel? fader)
    {
        if (fader?.Settings?.Metadata?.Is16BitFine == true)
        {
            return false;
        }

        var channelType = FaderClassification.ResolveChannelType(fader);
        var coarse = channelType.CoarseVariant();
        var effective = coarse != ChannelType.Unknown ? coarse : channelType;
        if (effective == ChannelType.Frost)
        {
            return false;
        }

        return effective.GetCategory() == AttributeCategory.Beam;
    }

    /// <summary>
    /// A fader counts as legacy misc only if its Settings channel type and its metadata channel
    /// type are both untyped, and its name is missing or does not parse to a known channel type.
    /// Example: a null fader gives Unknown, then Unknown, then a null name, so this returns true.
    /// Grouping later drops it because its name is null.
    /// </summary>
    private static bool IsLegacyMiscFader(IFaderViewModel? fader, ChannelType rawChannelType)
    {
        if (!IsUntypedChannel(rawChannelType))
        {
            return false;
        }

        var metadataChannelType = fader?.Settings?.Metadata?.ChannelType ?? ChannelType.Unknown;
        if (!IsUntypedChannel(metadataChannelType))
        {
            return false;
        }

        var name = fader?.Settings?.Name ?? fader?.MappingName;
        return string.IsNullOrEmpty(name) || ChannelTypeParser.Parse(null, name) == ChannelType.Unknown;
    }

    /// <summary>
    /// Unknown, Generic, Effect and BeamColour are treated as carrying no usable channel type for
    /// the legacy misc check.
    /// </summary>
    private static bool IsUntypedChannel(ChannelType channelType) =>
        channelType is ChannelType.Unknown
            or ChannelType.Generic
            or ChannelType.Effect
            or ChannelType.BeamColour;
}
