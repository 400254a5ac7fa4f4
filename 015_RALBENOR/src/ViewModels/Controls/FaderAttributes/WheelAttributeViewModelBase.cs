/*
 * Lets one view model drive a wheel-style fixture attribute, such as a colour wheel, gobo wheel or
 * prism, across a group of fixture presenters. RebuildTiles reads the channel presets of a
 * matching selection fader and builds one tile per named wheel preset. DetectModes then builds the
 * mode buttons from ModeOrder, and RestoreStateFromFaders sets the selection from the faders'
 * current values. User actions go to the fixtures: tile clicks through OnTileSelected, mode
 * toggles through SelectMode, and the speed slider through the SpeedPercent setter. Each action
 * writes DMX values to the selection and speed faders. The first fixture in the list is the
 * reference for presets and read-back. Subclasses supply the category mapping and how a tile or
 * mode is applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Data.Models;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Wheels;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.ViewModels.Show;
using RALBENOR.Utils;
using RALBENOR.Views.MidiControlEditor;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// Shared base for wheel-style attributes that have:
/// 1. A tile-based wheel (colors, gobos, prisms, etc.) with a stop/open position
/// 2. Optional mode selection (rotation, static, tone wheel, etc.)
/// 3. Mode-dependent speed range on its own dedicated speed channel
/// </summary>
public abstract partial class WheelAttributeViewModelBase : ReactiveObject, IDisposable
{
    /// <summary>
    /// Copied from the constructor's sequence and later refilled in place by UpdateFixtures.
    /// Several methods read only its first entry, treating that fixture's presets as representative
    /// of the whole group.
    /// </summary>
    protected readonly List<FixturePresenter> _fixtures;
    private readonly IMidiLearnService _midiLearnService;
    private readonly IConfigurationStore _configStore;
    private readonly ILocalizationViewModel _localization;

    /// <summary>
    /// Optional. When it is null, ResolveWheelSlotVisuals returns no image or facet data, so tiles
    /// are built without wheel-slot visuals.
    /// </summary>
    protected readonly GdtfLibraryStore? _gdtfStore;
    /// <summary>
    /// Mutable backing list for the read-only Tiles wrapper. RebuildTiles clears and refills it,
    /// and a tile's index here is the value passed to SelectTile.
    /// </summary>
    protected readonly ObservableCollection<WheelTileViewModel> _tiles = new();
    /// <summary>
    /// Backing list for the read-only AvailableModes wrapper. DetectModes refills it in ModeOrder
    /// order.
    /// </summary>
    protected readonly ObservableCollection<WheelModeOption> _availableModes = new();
    /// <summary>
    /// Holds the MIDI subscriptions created during construction. Dispose releases them all.
    /// </summary>
    protected readonly CompositeDisposable _disposables = new();

    /// <summary>
    /// While true, the SpeedPercent setter stores a new value without calling ApplySpeedToFixtures.
    /// This keeps read-back from fader values from being written back to the fixtures.
    /// </summary>
    private bool _updatingFromFixture;
    private bool _wasDisposed;
    /// <summary>
    /// Lower end of the physical scale used to format speed text. UpdateSpeedScale rewrites it
    /// together with the maximum and unit each time the mode or direction changes.
    /// </summary>
    private double _speedMinPhysical;

    /// <summary>
    /// The five fields below identify the channels this attribute drives. The selection channel
    /// must match both type and ChannelName. The speed channel is matched by name only when
    /// _speedChannelName is not null.
    /// </summary>
    private readonly string _wheelName;
    private readonly string _channelName;
    private readonly ChannelType _selectionChannelType;
    private readonly ChannelType _speedChannelType;
    private readonly string? _speedChannelName;

    // ── Observable properties ──

    [Reactive] private WheelTileViewModel? _selectedTile;
    /// <summary>
    /// When null, tiles are applied through ApplyTileToFixtures. When set, tile changes go through
    /// ApplyModeToFixtures and the speed slider is routed by this mode's category.
    /// </summary>
    [Reactive] private WheelModeOption? _selectedMode;
    [Reactive] private bool _hasStopControl;
    [Reactive] private bool _hasSpeedControl;
    [Reactive] private bool _isAvailable;
    [Reactive] private bool _isSpeedFaderVisible;
    [Reactive] private bool _isCwCcwVisible;
    /// <summary>
    /// Direction flag, initially clockwise. UpdateSpeedScale uses it to choose spin presets, and
    /// the directional range lookups use it to choose which half of a speed channel to drive.
    /// </summary>
    [Reactive] private bool _isCwSelected = true;
    [Reactive] private bool _hasModeButtons;
    /// <summary>
    /// Localized label of the speed slider. The constructor sets it to "Speed" before anything else
    /// can read it, and UpdateSpeedScale changes it per mode, for example to a frequency or
    /// position label.
    /// </summary>
    [Reactive] private string _faderLabel;

    /// <summary>
    /// Default physical range and unit give a plain 0–100 % display until a mode supplies real
    /// limits. FormatSpeedValue treats the unit "%" as a special case.
    /// </summary>
    private double _speedMaxPhysical = 100.0;
    private string _speedUnit = "%";

    // Availability state
    private readonly MidiZoneState _availabilityMidiLow = new();
    /// <summary>
    /// These three zone states are exposed as MidiLow, MidiMedium and MidiHi.
    /// MidiControlWindowSubscriptions wires them to MIDI learn and to persisted presets.
    /// </summary>
    private readonly MidiZoneState _availabilityMidiMedium = new();
    private readonly MidiZoneState _availabilityMidiHi = new();

    /// <summary>
    /// The construction order matters. Localization is stored first because the label needs
    /// Localize. The collection wrappers and commands exist before RebuildTiles fills tiles and
    /// sets selections. The MIDI hooks are attached last. RebuildTiles runs from here, so the
    /// subclass's abstract and virtual members are called before the subclass constructor body
    /// runs.
    /// </summary>
    protected WheelAttributeViewModelBase(
        string wheelName,
        string channelName,
        ChannelType selectionChannelType,
        ChannelType speedChannelType,
        IEnumerable<FixturePresenter> fixtures,
        IMidiLearnService midiLearnService,
        IConfigurationStore configStore,
        ILocalizationViewModel localization,
        GdtfLibraryStore? gdtfStore = null,
        string? speedChannelName = null)
    {
        _localization = localization;
        _faderLabel = Localize("Speed");
        _wheelName = wheelName;
        _channelName = channelName;
        _selectionChannelType = selectionChannelType;
        _speedChannelType = speedChannelType;
        _speedChannelName = speedChannelName;
        // ToList takes a snapshot, so later changes to the caller's sequence do not affect this
        // list. Only UpdateFixtures replaces its contents.
        _fixtures = fixtures.ToList();
        _midiLearnService = midiLearnService;
        _configStore = configStore;
        _gdtfStore = gdtfStore;

        Tiles = new ReadOnlyObservableCollection<WheelTileViewModel>(_tiles);
        AvailableModes = new ReadOnlyObservableCollection<WheelModeOption>(_availableModes);

        // StopCommand, SelectCwCommand and SelectCcwCommand take no parameter. SelectModeCommand
        // takes the WheelModeOption from the button that was pressed.
        StopCommand = ReactiveCommand.Create(StopSpeed);
        SelectModeCommand = ReactiveCommand.Create<WheelModeOption>(SelectMode);
        SelectCwCommand = ReactiveCommand.Create(SelectCw);
        SelectCcwCommand = ReactiveCommand.Create(SelectCcw);

        // Builds the tiles and modes and restores the selection from current fader values.
        // SpeedPercent and the selected tile and mode are already set when construction returns.
        RebuildTiles();
        InitializeMidiLearn();
        InitializeMidiPersistence();
    }

    /// <summary>
    /// Ordered list of (mode name, category) pairs. Subclasses define the detection order.
    /// </summary>
    protected abstract IReadOnlyList<(string ModeName, ChannelFunctionCategory Category)> ModeOrder { get; }

    /// <summary>
    /// The tile category for this wheel (e.g. ColorWheel, Prism).
    /// </summary>
    protected abstract ChannelFunctionCategory TileCategory { get; }

    /// <summary>
    /// The category representing the "stop" / "open" position.
    /// </summary>
    protected abstract ChannelFunctionCategory StopCategory { get; }

    /// <summary>
    /// All speed related categories for this wheel (e.g Rotation, Index).
    /// </summary>
    protected abstract IEnumerable<ChannelFunctionCategory> SpeedCategories { get; }

    /// <summary>
    /// The kind of wheel slot this attribute drives (physical wheel slot vs prism position),
    /// derived from whether its tile category is the prism position category.
    /// </summary>
    protected WheelSlotKind SlotKind => TileCategory == ChannelFunctionCategory.PrismPosition
        ? WheelSlotKind.Position
        : WheelSlotKind.Wheel;

    /// <summary>
    /// Applies the selected tile to the appropriate fixture channel(s).
    /// Called when the tile changes while NO mode is selected.
    /// </summary>
    protected abstract void ApplyTileToFixtures(WheelTileViewModel tile);

    /// <summary>
    /// Finds the tile's own preset by its name within the tile category.
    /// </summary>
    private ChannelPreset? FindTilePreset(IReadOnlyList<ChannelPreset> presets, WheelTileViewModel tile)
    {
        // Matches on TileCategory and a case-insensitive name, taking the first hit, so a preset
        // named "red" matches a tile named "Red". Returns null when no preset of the tile category
        // has the tile's name.
        return presets.FirstOrDefault(p => p.Category == TileCategory && string.Equals(p.Name, tile.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Finds the preset of the given category that sits on the tile's wheel slot.
    /// </summary>
    protected ChannelPreset? PresetForTile(IReadOnlyList<ChannelPreset> presets, WheelTileViewModel? tile, ChannelFunctionCategory category)
    {
        // Returns null when there is no tile or when the tile's own preset cannot be found in this
        // fader's presets.
        if (tile == null || FindTilePreset(presets, tile) is not { } preset)
        {
            return null;
        }
        // WheelSlots groups the presets into slots by SlotKind. When the tile's preset lies on a
        // slot, the lookup asks for the requested category on that same slot. When it does not,
        // only a request for TileCategory still succeeds, by returning the tile's own preset.
        var slots = WheelSlots.SlotPresets(presets, SlotKind);
        var slotIndex = WheelSlots.SlotOf(preset, slots);
        return slotIndex is { } index ? WheelSlots.PresetFor(presets, slots, index, category) : category == TileCategory ? preset : null;
    }

    /// <summary>
    /// Maps a preset back to the tile that sits on the same wheel slot,
    /// falling back to a tile with the same name.
    /// </summary>
    protected WheelTileViewModel? TileForPreset(IReadOnlyList<ChannelPreset> presets, ChannelPreset preset)
    {
        // First tries to match by wheel slot: the first tile whose own preset shares the slot of
        // the given preset wins. This lets a mode preset, such as a spin on slot 3, map back to
        // the tile on slot 3.
        var slots = WheelSlots.SlotPresets(presets, SlotKind);
        if (WheelSlots.SlotOf(preset, slots) is int slotIndex)
        {
            foreach (var tile in _tiles)
            {
                if (FindTilePreset(presets, tile) is { } tilePreset && WheelSlots.SlotOf(tilePreset, slots) == slotIndex)
                {
                    return tile;
                }
            }
        }
        // Fallback when the preset has no slot or no tile shares it. It compares names
        // case-insensitively and returns null when nothing matches.
        return _tiles.FirstOrDefault(t => string.Equals(t.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Applies a tile's preset to all fixtures.
    /// </summary>
    protected void ApplyTilePreset(WheelTileViewModel tile, ChannelFunctionCategory category)
    {
        // Each fixture is resolved on its own. Fixtures without a selection fader, without
        // presets, or without a preset for this tile and category are skipped silently, while the
        // others are still set.
        foreach (var fixture in _fixtures)
        {
            if (GetSelectionFader(fixture) is not { } selFader)
            {
                continue;
            }

            if (selFader.Settings?.Metadata?.Presets is not { } presets)
            {
                continue;
            }

            if (PresetForTile(presets, tile, category) is { } preset)
            {
                // Writes the midpoint of the preset's DMX range, which places the channel within
                // that preset's range.
                selFader.SetFaderValueByUserAction(preset.MidpointValue);
            }
        }
    }

    // ── MIDI Properties ──

    public MidiZoneState MidiLow => _availabilityMidiLow;
    /// <summary>
    /// Read-only access to the zone states that the MIDI subscriptions bind to.
    /// </summary>
    public MidiZoneState MidiMedium => _availabilityMidiMedium;
    public MidiZoneState MidiHi => _availabilityMidiHi;

    // ── Channel Properties ──
    public string WheelName => _wheelName;
    public string ChannelName => _channelName;
    public ChannelType SelectionChannelType => _selectionChannelType;
    public ChannelType SpeedChannelType => _speedChannelType;
    public string? SpeedChannelName => _speedChannelName;

    // ── Observable Collections (read-only) ──

    public ReadOnlyObservableCollection<WheelTileViewModel> Tiles { get; }
    /// <summary>
    /// Views bind to these wrappers and cannot change the lists. Changes come only from
    /// RebuildTiles and DetectModes.
    /// </summary>
    public ReadOnlyObservableCollection<WheelModeOption> AvailableModes { get; }

    // ── Commands ──

    public ICommand StopCommand { get; }
    /// <summary>
    /// Each command calls the matching private or public method (StopSpeed, SelectMode, SelectCw,
    /// SelectCcw) directly.
    /// </summary>
    public ICommand SelectModeCommand { get; }
    public ICommand SelectCwCommand { get; }
    public ICommand SelectCcwCommand { get; }

    // ── Speed Properties ──

    private double _speedPercent;
    /// <summary>
    /// Changes of 0.01 or less are ignored; for example, moving from 50 to 50.005 raises nothing
    /// and sends nothing. An accepted value also refreshes FaderDisplayTextLower, and it is sent to
    /// the fixtures unless read-back is in progress.
    /// </summary>
    public double SpeedPercent
    {
        get => _speedPercent;
        set
        {
            if (Math.Abs(_speedPercent - value) > 0.01)
            {
                this.RaiseAndSetIfChanged(ref _speedPercent, value);
                this.RaisePropertyChanged(nameof(FaderDisplayTextLower));
                if (!_updatingFromFixture)
                {
                    ApplySpeedToFixtures(value);
                }
            }
        }
    }

    /// <summary>
    /// Upper slider value. Its setter updates only the stored value and its display text, and
    /// nothing is sent to fixtures from it. Read-back methods set it equal to the lower value.
    /// </summary>
    private double _speedPercentUpper;
    public double SpeedPercentUpper
    {
        get => _speedPercentUpper;
        set
        {
            if (Math.Abs(_speedPercentUpper - value) > 0.01)
            {
                this.RaiseAndSetIfChanged(ref _speedPercentUpper, value);
                this.RaisePropertyChanged(nameof(FaderDisplayTextUpper));
            }
        }
    }

    /// <summary>
    /// Fixed slider bounds. Speed is always handled as a percentage here and is turned into
    /// physical units only for display.
    /// </summary>
    public double PercentMin => 0.0;
    public double PercentMax => 100.0;

    /// <summary>Formatted display of the current speed value.</summary>
    public string FaderDisplayTextLower => FormatSpeedValue(SpeedPercent);

    /// <summary>
    /// Uses the same formatting as the lower text, so both follow the current physical scale and
    /// unit.
    /// </summary>
    public string FaderDisplayTextUpper => FormatSpeedValue(SpeedPercentUpper);

    /// <summary>
    /// With the unit "%", the percentage is shown with no decimals, for example 37.6 becomes "38
    /// %". Otherwise the percentage is mapped onto the physical min–max through WheelMath.Lerp and
    /// shown with one decimal and the unit, such as "Hz" or "°/s".
    /// </summary>
    private string FormatSpeedValue(double percent)
    {
        var physicalValue = WheelMath.Lerp(_speedMinPhysical, _speedMaxPhysical, percent / 100.0);
        if (_speedUnit == "%")
        {
            return $"{percent:F0} %";
        }
        return $"{physicalValue:F1} {_speedUnit}";
    }

    /// <summary>
    /// Updates speed scale based on selected mode category.
    /// </summary>
    private void UpdateSpeedScale()
    {
        // Without a mode, the display falls back to a plain percentage labelled "Speed". Both
        // display texts are refreshed before returning.
        if (SelectedMode?.Category is not { } category)
        {
            // No mode selected, use generic 0-100%
            _speedMinPhysical = 0.0;
            _speedMaxPhysical = 100.0;
            _speedUnit = "%";
            FaderLabel = Localize("Speed");
            this.RaisePropertyChanged(nameof(FaderDisplayTextLower));
            this.RaisePropertyChanged(nameof(FaderDisplayTextUpper));
            return;
        }

        IReadOnlyList<ChannelPreset>? presets = null;
        var speedCategories = new List<ChannelFunctionCategory>();

        // Find the first fixture to get presets (they should be same type across all)
        var firstFixture = _fixtures.FirstOrDefault();
        // With no fixtures the scale, unit and label keep whatever values they already had.
        if (firstFixture == null)
        {
            return;
        }

        // Index and spin modes take their range from the selection channel preset on the selected
        // tile's slot. For example, PhysicalFrom 0.5 and PhysicalTo 10 give a 0.5–10 Hz frequency
        // scale. If that preset or its physical values are missing, the break leaves
        // speedCategories empty, so the percentage fallback below applies.
        switch (category)
        {
            case ChannelFunctionCategory.Index:
            case ChannelFunctionCategory.IndexRotation:
            case ChannelFunctionCategory.SelectableSpin:
            case ChannelFunctionCategory.VectorSpin:
                presets = GetSelectionFader(firstFixture)?.Settings?.Metadata?.Presets;

                var slotIndex = SelectedTile?.WheelSlotIndex;
                if (presets != null && slotIndex.HasValue)
                {
                    // The mode preset on the selected tile's slot gives the frequency range
                    if (presets.FirstOrDefault(p => p.Category == category && p.WheelSlotIndex == slotIndex) is { } angle)
                    {
                        if (angle.PhysicalFrom.HasValue && angle.PhysicalTo.HasValue)
                        {
                            _speedMinPhysical = angle.PhysicalFrom.Value;
                            _speedMaxPhysical = angle.PhysicalTo.Value;
                            _speedUnit = "Hz";
                            FaderLabel = Localize("SceneKnobFrequency");
                            this.RaisePropertyChanged(nameof(FaderDisplayTextLower));
                            this.RaisePropertyChanged(nameof(FaderDisplayTextUpper));
                            return;
                        }
                    }
                }
                break;

            // Level-type modes read ranges from presets of that same category on the selection
            // channel.
            case ChannelFunctionCategory.Level:
            case ChannelFunctionCategory.Dimmer:
            case ChannelFunctionCategory.Shutter:
            case ChannelFunctionCategory.IntensityControl:
                presets = GetSelectionFader(firstFixture)?.Settings?.Metadata?.Presets;
                speedCategories.Add(category);
                break;

            // SelectableSpeed reads its presets from the dedicated speed channel, not the
            // selection channel.
            case ChannelFunctionCategory.SelectableSpeed:
                presets = GetSpeedFader(firstFixture)?.Settings?.Metadata?.Presets;
                speedCategories.Add(ChannelFunctionCategory.SelectableSpeed);
                break;

            // Every other mode, including plain Speed, takes its presets from the speed channel
            // and the subclass's SpeedCategories.
            default:
                // For the other modes, use speed channel presets
                presets = GetSpeedFader(firstFixture)?.Settings?.Metadata?.Presets;
                speedCategories.AddRange(SpeedCategories);
                break;
        }

        // Reached when no presets were found or when the index branch found no usable range. The
        // slider then shows a plain 0–100 % labelled "Speed".
        if (presets == null || speedCategories.Count == 0)
        {
            _speedMinPhysical = 0.0;
            _speedMaxPhysical = 100.0;
            _speedUnit = "%";
            FaderLabel = Localize("Speed");
            this.RaisePropertyChanged(nameof(FaderDisplayTextLower));
            this.RaisePropertyChanged(nameof(FaderDisplayTextUpper));
            return;
        }

        // Use presets with a non-zero PhysicalFrom/PhysicalTo range
        var relevantPresets = presets
            .Where(p => speedCategories.Contains(p.Category))
            .Where(p => p.PhysicalFrom is not null && p.PhysicalTo is not null)
            .Where(p => !(Math.Abs(p.PhysicalFrom!.Value) < 0.001f && Math.Abs(p.PhysicalTo!.Value) < 0.001f))
            .ToList();

        // For spin modes, prefer the presets turning in the selected direction
        if (IsSpinCategory(category) && relevantPresets.Count > 1)
        {
            // Clockwise keeps presets with a negative end and counter-clockwise keeps presets with
            // a positive end. For example, with presets -120..-10 and 10..120 and CW selected,
            // only the first remains. If no preset matches the direction, the full list is kept.
            var preferred = relevantPresets
                .Where(p => IsCwSelected
                    ? p.PhysicalFrom!.Value < -0.001f || p.PhysicalTo!.Value < -0.001f
                    : p.PhysicalFrom!.Value > 0.001f || p.PhysicalTo!.Value > 0.001f)
                .ToList();

            if (preferred.Count > 0)
            {
                relevantPresets = preferred;
            }
        }

        if (relevantPresets.Count > 0)
        {
            // Both ends are taken as magnitudes, so direction does not affect the scale. For
            // example, presets -100..-5 and 8..90 give values 100, 5, 8 and 90, so the scale is
            // 5–100 °/s.
            var allSpeedValues = relevantPresets
                .SelectMany(p => new[] { Math.Abs(p.PhysicalFrom!.Value), Math.Abs(p.PhysicalTo!.Value) })
                .ToList();

            _speedMinPhysical = allSpeedValues.Min();
            _speedMaxPhysical = allSpeedValues.Max();

            // Position-style speed keeps signed limits, so a preset from -180 to 180 gives a
            // -180..180 ° scale labelled as a position.
            if (category == ChannelFunctionCategory.SelectableSpeed)
            {
                _speedMinPhysical = relevantPresets.Min(p => Math.Min(p.PhysicalFrom!.Value, p.PhysicalTo!.Value));
                _speedMaxPhysical = relevantPresets.Max(p => Math.Max(p.PhysicalFrom!.Value, p.PhysicalTo!.Value));
                _speedUnit = "°";
                FaderLabel = Localize("MainAttributesPosition");
            }
            else
            {
                _speedUnit = "°/s";
                FaderLabel = Localize("Speed");
            }
        }
        else
        {
            // No preset had a physical range other than zero, so the scale falls back to percent.
            _speedMinPhysical = 0.0;
            _speedMaxPhysical = 100.0;
            _speedUnit = "%";
            FaderLabel = Localize("Speed");
        }

        // The display texts depend on the scale fields just written, so both are refreshed even
        // though the percentages did not change.
        this.RaisePropertyChanged(nameof(FaderDisplayTextLower));
        this.RaisePropertyChanged(nameof(FaderDisplayTextUpper));
    }

    /// <summary>
    /// Applies the current speed percent to all fixture speed channels.
    /// </summary>
    protected void ApplySpeedToFixtures(double speedPercent)
    {
        // Converts the slider percentage to a 0–1 fraction; for example, 75 becomes 0.75. The mode
        // category is checked for each fixture and chooses which helper writes the channel.
        var normalized = speedPercent / 100.0;

        foreach (var fixture in _fixtures)
        {
            switch (SelectedMode?.Category)
            {
                case ChannelFunctionCategory.Index:
                case ChannelFunctionCategory.IndexRotation:
                case ChannelFunctionCategory.SelectableSpin:
                case ChannelFunctionCategory.VectorSpin:
                    ApplyPrismSpeedToFixture(fixture, normalized);
                    break;
                case ChannelFunctionCategory.Level:
                case ChannelFunctionCategory.Dimmer:
                case ChannelFunctionCategory.Shutter:
                case ChannelFunctionCategory.IntensityControl:
                    ApplyLevelSpeedToFixture(fixture, normalized);
                    break;
                case ChannelFunctionCategory.SelectableSpeed:
                // Plain Speed mode shares the selectable-speed writer here, while UpdateSpeedScale
                // handles Speed in its default branch.
                case ChannelFunctionCategory.Speed:
                    ApplySelectableSpeedToFixture(fixture, normalized);
                    break;
                default:
                    if (GetSpeedFader(fixture) is { } speedFader)
                    {
                        // Mirror the speed into the fader's shadow value
                        speedFader.DispatchFaderUpdate(f => f with { ShadowValue = normalized });
                        // The fraction becomes a DMX value inside the directional sub-range of the
                        // speed channel's SpeedCategories presets for the current direction.
                        // Without presets, the fixed 128–255 range from GetSpeedRange is used.
                        var range = GetSpeedRange(speedFader);
                        var dmxValue = range.ToDmx(normalized);
                        speedFader.SetFaderValueByUserAction(dmxValue);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Drives the selection channel within the selected tile's preset range for the mode.
    /// </summary>
    private void ApplyPrismSpeedToFixture(FixturePresenter fixture, double normalized)
    {
        // Does nothing when the fixture has no selection fader with presets, when no mode is
        // selected, or when no preset of the mode's category sits on the selected tile's slot.
        if (GetSelectionFader(fixture) is not { } fader || fader.Settings?.Metadata?.Presets is not { } presets)
        {
            return;
        }

        if (SelectedMode is not { } mode)
        {
            return;
        }

        if (PresetForTile(presets, SelectedTile, mode.Category) is not { } preset)
        {
            return;
        }

        var min = preset.MinValue;
        var max = preset.MaxValue;

        // Mirror the speed into the fader's shadow value
        fader.DispatchFaderUpdate(f => f with { ShadowValue = normalized });
        // Linear placement inside the preset's DMX range. For example, min 10, max 30 and fraction
        // 0.5 give 20.
        var dmxValue = min + normalized * (max - min);
        fader.SetFaderValueByUserAction(dmxValue);
    }

    /// <summary>
    /// Drives the selection channel within the directional level range,
    /// preferring the presets on the selected tile's wheel slot.
    /// </summary>
    private void ApplyLevelSpeedToFixture(FixturePresenter fixture, double normalized)
    {
        // Writes the level onto the selection channel. The range comes from the level-type presets
        // in the current direction.
        if (GetSelectionFader(fixture) is not { } fader || fader.Settings?.Metadata?.Presets is not { } presets)
        {
            return;
        }

        var categories = new List<ChannelFunctionCategory>
        {
            ChannelFunctionCategory.Level,
            ChannelFunctionCategory.Dimmer,
            ChannelFunctionCategory.Shutter,
            ChannelFunctionCategory.IntensityControl,
        };

        var presetsToUse = presets;
        // Keeps every non-level preset but only the level presets on the selected tile's slot.
        // This narrowed list is used only if at least one level preset remains; otherwise the full
        // list is used.
        if (SelectedTile?.WheelSlotIndex is { } slot)
        {
            var matching = presets.Where(p => !categories.Contains(p.Category) || p.WheelSlotIndex == slot).ToList();
            if (matching.Any(p => categories.Contains(p.Category)))
            {
                presetsToUse = matching;
            }
        }

        var range = DirectionalSpeedRange.GetDirectionalSpeedRange(presetsToUse, categories, IsCwSelected);

        // Mirror the level into the fader's shadow value
        fader.DispatchFaderUpdate(f => f with { ShadowValue = normalized });
        // Uses the directional range computed from the chosen preset list and the current
        // IsCwSelected value.
        var dmxValue = range.ToDmx(normalized);
        fader.SetFaderValueByUserAction(dmxValue);
    }

    /// <summary>
    /// Writes speed to the dedicated speed fader. It uses Speed presets when the mode is Speed and
    /// SelectableSpeed presets otherwise, and does nothing if the fader or matching presets are
    /// missing.
    /// </summary>
    private void ApplySelectableSpeedToFixture(FixturePresenter fixture, double normalized)
    {
        if (GetSpeedFader(fixture) is not { } fader)
        {
            return;
        }

        if (fader.Settings?.Metadata?.Presets is not { } presets)
        {
            return;
        }

        var category = SelectedMode?.Category;

        var physical = presets
            .Where(p => p.Category == (category == ChannelFunctionCategory.Speed ? ChannelFunctionCategory.Speed : ChannelFunctionCategory.SelectableSpeed))
            .ToList();

        if (physical.Count == 0)
        {
            return;
        }

        // The range spans every matching preset; for example, presets 0–63 and 64–127 give 0–127.
        // WheelMath.Lerp then places the fraction within it.
        var min = physical.Min(p => p.MinValue);
        var max = physical.Max(p => p.MaxValue);

        // Mirror the speed into the fader's shadow value
        fader.DispatchFaderUpdate(f => f with { ShadowValue = normalized });
        var dmxValue = WheelMath.Lerp(min, max, normalized);
        fader.SetFaderValueByUserAction(dmxValue);
    }

    /// <summary>
    /// After restoring from snapshot, re-read the live speed fader value on all fixtures
    /// into the SpeedPercent / SpeedPercentUpper properties.
    /// </summary>
    protected void RefreshSpeedFromFaders()
    {
        // The flag stops the property writes below from being sent back to fixtures. It is cleared
        // in finally, even when a lookup throws.
        _updatingFromFixture = true;
        try
        {
            var speedFaders = _fixtures
                .Select(f => GetSpeedFader(f))
                .Where(f => f != null)
                .ToList();

            if (speedFaders.Count == 0)
            {
                // No speed faders at all
                _speedPercent = 0.0;
                // The backing field is written directly and a change is raised manually, so the
                // setter's apply logic is bypassed.
                this.RaisePropertyChanged(nameof(SpeedPercent));
                return;
            }

            // Only the first fixture's speed fader is read. Its stored ShadowValue, not its DMX
            // value, gives the percentage.
            var first = speedFaders.First()!;
            var normalized = 0.0;
            // Without a configuration store, or when the fader's Id is missing from the active
            // faders, the fraction stays 0.
            if (first.ConfigStore is { } configStore)
            {
                normalized = configStore.Current.ActiveFaders
                    .FirstOrDefault(f => f.Id == first.Id)
                    ?.ShadowValue ?? 0.0;
            }

            // The stored fraction is scaled to a percentage; for example, 0.42 becomes 42. The
            // upper value is set to match.
            _speedPercent = normalized * 100.0;
            _speedPercentUpper = _speedPercent;
            this.RaisePropertyChanged(nameof(SpeedPercent));
            this.RaisePropertyChanged(nameof(SpeedPercentUpper));
        }
        finally
        {
            _updatingFromFixture = false;
        }
    }

    /// <summary>
    /// Finds the speed fader for a fixture matching the configured speed channel.
    /// </summary>
    protected IFaderViewModel? GetSpeedFader(FixturePresenter fixture)
    {
        // Tries three matches in order: the configured speed channel name and type, then any fader
        // of the speed channel type, then a selection-type fader that carries a speed-category
        // preset. The last match does not check ChannelName, and it can return the same fader that
        // GetSelectionFader returns.
        var speedCategories = SpeedCategories.ToList();

        if (_speedChannelName != null)
        {
            var byName = fixture.Faders.FirstOrDefault(f =>
                f.Settings?.ChannelType == _speedChannelType &&
                string.Equals(f.Settings?.Name ?? f.MappingName, _speedChannelName, StringComparison.OrdinalIgnoreCase));
            if (byName != null)
            {
                return byName;
            }
        }

        var byType = fixture.Faders.FirstOrDefault(f => f.Settings?.ChannelType == _speedChannelType);
        if (byType != null)
        {
            return byType;
        }

        return fixture.Faders.FirstOrDefault(f =>
            f.Settings?.ChannelType == _selectionChannelType &&
            f.Settings?.Metadata?.Presets is { } presets &&
            presets.Any(p => speedCategories.Contains(p.Category)));
    }

    /// <summary>
    /// Gets the appropriate speed range from a fader's presets.
    /// </summary>
    private SpeedRange GetSpeedRange(IFaderViewModel fader)
    {
        // A fader without presets falls back to a fixed range from 128 to 255.
        if (fader.Settings?.Metadata?.Presets is not { } presets)
        {
            return new SpeedRange(128, 255, false);
        }

        // Otherwise the range is taken from the presets of all SpeedCategories for the current
        // direction.
        return DirectionalSpeedRange.GetDirectionalSpeedRange(presets, SpeedCategories.ToList(), IsCwSelected);
    }

    /// <summary>
    /// Resolves the visual data for a tile's wheel slot from the GDTF database.
    /// Falls back to symbol-based rendering when GDTF data is unavailable.
    /// </summary>
    protected (byte[]? ImageData, int? FacetCount) ResolveWheelSlotVisuals(ChannelPreset preset)
    {
        // Visuals need a GDTF store, a wheel name and a slot index above zero. Any preset lacking
        // these gets (null, null).
        if (_gdtfStore is null || preset.WheelName is null || preset.WheelSlotIndex is null or <= 0)
        {
            return (null, null);
        }

        var fixture = _fixtures.FirstOrDefault();
        if (fixture is null)
        {
            return (null, null);
        }

        // The database entry of the first fixture is used for every tile, so the visuals follow
        // that fixture's type.
        var entry = _gdtfStore.GetById(fixture.Record.DatabaseId);
        var slot = entry?.WheelSlot(preset.WheelName, preset.WheelSlotIndex.Value);
        return (slot?.ImageData, slot?.FacetCount);
    }

    /// <summary>
    /// Builds the tile list from the fixture preset list filtered by the tile category.
    /// </summary>
    protected virtual void RebuildTiles()
    {
        // Tiles, modes and both selections are reset before rebuilding, so nothing stale survives
        // when the fixture list changes.
        _tiles.Clear();
        SelectedTile = null;
        _availableModes.Clear();
        SelectedMode = null;

        // Find the selection fader that carries presets of the tile category
        var selectionFader = _fixtures.SelectMany(f => f.Faders)
            .FirstOrDefault(f =>
                f.Settings?.ChannelType == _selectionChannelType &&
                IsMatchingChannel(f) &&
                f.Settings?.Metadata?.Presets?.Any(p => p.Category == TileCategory) == true);

        // The selection fader is the first one across all fixtures with the selection type, the
        // matching channel name and at least one tile-category preset. Without one, all
        // availability flags are turned off and the tile and mode lists stay empty.
        if (selectionFader?.Settings?.Metadata?.Presets is not { } selectionPresets)
        {
            IsAvailable = false;
            HasStopControl = false;
            HasSpeedControl = false;
            IsSpeedFaderVisible = false;
            IsCwCcwVisible = false;
            HasModeButtons = false;
            return;
        }

        // Collapse to one tile per unique preset name (first one wins)
        var tilePresets = selectionPresets
            .Where(p => p.Category == TileCategory && !string.IsNullOrWhiteSpace(p.Name))
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        // Show "Open" preset first when present
        var openIndex = tilePresets.FindIndex(p => IsOpenPresetName(p.Name));
        // Duplicate names are compared case-insensitively, so "Red" and "RED" produce one tile. An
        // open slot found after index 0 is moved to the front; for example, [Red, Open, Blue]
        // becomes [Open, Red, Blue].
        if (openIndex > 0)
        {
            var openPreset = tilePresets[openIndex];
            tilePresets.RemoveAt(openIndex);
            tilePresets.Insert(0, openPreset);
        }

        // Each tile receives its list position as its index, the preset midpoint as its value,
        // OnTileSelected as its click callback, and its slot index for later slot matching.
        for (var i = 0; i < tilePresets.Count; i++)
        {
            var preset = tilePresets[i];
            var (imageData, facetCount) = ResolveWheelSlotVisuals(preset);
            var isOpen = IsOpenPresetName(preset.Name);
            var tile = new WheelTileViewModel(preset.Name, i, preset.MidpointValue, OnTileSelected, imageData, facetCount, isOpen, preset.WheelSlotIndex);
            _tiles.Add(tile);
        }

        IsAvailable = _tiles.Count > 0;
        // Stop and speed controls are shown when any fader of the selection or speed type, on any
        // fixture, carries the relevant preset. Channel names are not checked here.
        HasStopControl = _fixtures.SelectMany(f => f.Faders)
            .Any(f =>
                (f.Settings?.ChannelType == _selectionChannelType || f.Settings?.ChannelType == _speedChannelType) &&
                f.Settings?.Metadata?.Presets is { } presets &&
                presets.Any(p => p.Category == StopCategory));

        var speedCategories = SpeedCategories.ToList();
        HasSpeedControl = _fixtures.SelectMany(f => f.Faders)
            .Any(f =>
                (f.Settings?.ChannelType == _selectionChannelType || f.Settings?.ChannelType == _speedChannelType) &&
                f.Settings?.Metadata?.Presets is { } presets &&
                presets.Any(p => speedCategories.Contains(p.Category)));

        // Modes must be detected before restoring state, because RestoreStateFromFaders looks up
        // modes in _availableModes.
        DetectModes();

        if (HasSpeedControl)
        {
            // Loads the stored speed fraction before the selection is restored.
            // RestoreStateFromFaders may then overwrite it from the DMX values when a mode is
            // found.
            RefreshSpeedFromFaders();
        }

        RestoreStateFromFaders();
    }

    /// <summary>
    /// Restores tile and mode selection from current fader DMX values,
    /// so the view matches the loaded show state.
    /// </summary>
    protected void RestoreStateFromFaders()
    {
        // Reads the first fixture's selection fader and picks the tile, and possibly the mode,
        // whose preset contains its current value. When anything is missing, the first tile is
        // selected.
        if (_tiles.Count == 0)
        {
            return;
        }

        var firstFixture = _fixtures.FirstOrDefault();
        if (firstFixture is null)
        {
            SelectTile(0);
            return;
        }

        var selectionFader = GetSelectionFader(firstFixture);
        if (selectionFader is null)
        {
            SelectTile(0);
            return;
        }

        // The value is clamped before the byte cast; for example, 300 becomes 255 and -5 becomes
        // 0, so the cast cannot wrap.
        var selectionValue = (byte)Math.Clamp(selectionFader.UserValue, 0, 255);

        if (selectionFader.Settings?.Metadata?.Presets is not { } presets)
        {
            SelectTile(0);
            return;
        }

        // Find which preset matches the current selection value
        var current = WheelMath.PresetAt(presets, selectionValue);
        // No preset covers the current value, so the view falls back to the first tile.
        if (current == null)
        {
            SelectTile(0);
            return;
        }

        if (current.Category == TileCategory || current.Category == ChannelFunctionCategory.Open)
        {
            // Tile or open preset: only select the matching tile
            var tile = TileForPreset(presets, current);
            // IndexOf returns -1 for a tile that is not in the list, so the check below falls back
            // to index 0.
            var tileIndex = tile is not null ? _tiles.IndexOf(tile) : 0;
            SelectTile(tileIndex >= 0 ? tileIndex : 0);
        }
        else
        {
            // Mode preset: select the tile on its slot and the matching mode
            var groupTile = TileForPreset(presets, current) ?? _tiles.FirstOrDefault();
            // A mode preset selects the tile on its slot as well as its mode. When no tile
            // matches, the first tile is used.
            var groupTileIndex = groupTile is not null ? _tiles.IndexOf(groupTile) : 0;
            SelectTile(groupTileIndex >= 0 ? groupTileIndex : 0);

            // A mode is selected only if this category was detected as available. Otherwise only
            // the tile is restored.
            var mode = _availableModes.FirstOrDefault(m => m.Category == current.Category);
            if (mode is not null)
            {
                mode.IsSelected = true;
                SelectedMode = mode;
                IsSpeedFaderVisible = true;
                IsCwCcwVisible = IsSpinCategory(mode.Category);
                UpdateSpeedScale();
            }
        }

        // When no mode was found from the selection, derive it from the speed channel
        if (SelectedMode == null)
        {
            // The speed channel's presets and value, together with the selection value, are passed
            // to WheelRotation.TurnShown. The result is ignored when it is StopCategory or when no
            // detected mode has that category.
            var speedFader = GetSpeedFader(firstFixture);
            if (speedFader?.Settings?.Metadata?.Presets is { } speedPresets)
            {
                var speedRaw = (byte)Math.Clamp(speedFader.UserValue, 0, 255);
                if (WheelRotation.TurnShown<ChannelPreset>(presets, selectionValue, speedPresets, speedRaw, speedFader.GetHomeValue())
                    is { } turnCategory && turnCategory != StopCategory
                    && _availableModes.FirstOrDefault(m => m.Category == turnCategory) is { } turnMode)
                {
                    turnMode.IsSelected = true;
                    SelectedMode = turnMode;
                    IsSpeedFaderVisible = true;
                    IsCwCcwVisible = IsSpinCategory(turnMode.Category);
                }
            }
        }

        // Restore fader labels and speed values for the selected tile and mode
        if (SelectedMode != null)
        {
            // RestoreSpeedLabel runs first because it can change IsCwSelected. UpdateSpeedScale
            // then reads that direction to choose the spin presets for the display range.
            RestoreSpeedLabel(firstFixture);
            UpdateSpeedScale();
        }
    }

    /// <summary>
    /// Restores the speed fader label and display values for the current tile and mode
    /// based on the actual DMX values in the selection and speed faders.
    /// </summary>
    private void RestoreSpeedLabel(FixturePresenter fixture)
    {
        // Turns the current DMX value of the relevant fader back into a slider percentage for the
        // selected mode. The flag is set so that the direction and value writes are not sent back
        // to fixtures.
        _updatingFromFixture = true;
        try
        {
            // Determine presets and categories from the current mode
            if (SelectedMode?.Category is not { } category)
            {
                return;
            }

            // Each branch reads its own fader and presets. Any branch that lacks a fader or
            // presets returns early, leaving the percentages unchanged.
            IReadOnlyList<ChannelPreset>? presets;
            int dmxValue;

            switch (category)
            {
                case ChannelFunctionCategory.Index:
                case ChannelFunctionCategory.IndexRotation:
                case ChannelFunctionCategory.SelectableSpin:
                case ChannelFunctionCategory.VectorSpin:
                    // Selection channel: the tile's preset range for the mode gives the speed
                    if (GetSelectionFader(fixture) is not { } prismFader)
                    {
                        return;
                    }

                    // The index and spin modes use the tile's preset for this mode on the
                    // selection channel. The value's position within that preset's min–max becomes
                    // the percentage.
                    dmxValue = (int)Math.Clamp(prismFader.UserValue, 0, 255);
                    presets = prismFader.Settings?.Metadata?.Presets;
                    if (presets != null)
                    {
                        if (PresetForTile(presets, SelectedTile, category) is { } preset)
                        {
                            _speedPercentUpper = _speedPercent = WheelMath.FractionIn(preset.MinValue, preset.MaxValue, dmxValue) * 100.0;
                        }
                    }
                    break;

                case ChannelFunctionCategory.Level:
                case ChannelFunctionCategory.Dimmer:
                case ChannelFunctionCategory.Shutter:
                case ChannelFunctionCategory.IntensityControl:
                    if (GetSelectionFader(fixture) is not { } levelFader)
                    {
                        return;
                    }

                    dmxValue = (int)Math.Clamp(levelFader.UserValue, 0, 255);
                    presets = levelFader.Settings?.Metadata?.Presets;
                    if (presets is null)
                    {
                        return;
                    }

                    // Prefer the presets on the selected tile's wheel slot
                    if (SelectedTile?.WheelSlotIndex is { } preferredWheelSlot)
                    {
                        // As in ApplyLevelSpeedToFixture, the level presets on the selected tile's
                        // slot are preferred, but only when at least one of them exists.
                        var categories = new List<ChannelFunctionCategory> { category };
                        var preferred = presets
                            .Where(p => !categories.Contains(p.Category) || p.WheelSlotIndex == preferredWheelSlot)
                            .ToList();
                        if (preferred.Any(p => categories.Contains(p.Category)))
                        {
                            presets = preferred;
                        }
                    }
                    // Works out the direction and the percentage from whichever directional range
                    // holds the value.
                    SetDirectionalSpeedFromDmx(presets, dmxValue, [category]);
                    break;

                case ChannelFunctionCategory.SelectableSpeed:
                case ChannelFunctionCategory.Speed:
                    if (GetSpeedFader(fixture) is not { } selSpeedFader)
                    {
                        return;
                    }

                    dmxValue = (int)Math.Clamp(selSpeedFader.UserValue, 0, 255);
                    presets = selSpeedFader.Settings?.Metadata?.Presets;
                    if (presets is null)
                    {
                        return;
                    }

                    // Compute Percentage for the speed
                    var speedMatching = presets
                        .Where(p => p.Category == category)
                        .ToList();
                    // If no preset of this category exists, the percentages keep their earlier
                    // values.
                    if (speedMatching.Count > 0)
                    {
                        var speedMin = speedMatching.Min(p => p.MinValue);
                        var speedMax = speedMatching.Max(p => p.MaxValue);
                        _speedPercentUpper = _speedPercent = WheelMath.FractionIn(speedMin, speedMax, dmxValue) * 100.0;
                    }

                    break;

                default:
                    if (GetSpeedFader(fixture) is not { } speedFader)
                    {
                        return;
                    }

                    // The default modes read the dedicated speed fader and its SpeedCategories
                    // presets.
                    dmxValue = (int)Math.Clamp(speedFader.UserValue, 0, 255);
                    presets = speedFader.Settings?.Metadata?.Presets;
                    if (presets is null)
                    {
                        return;
                    }

                    SetDirectionalSpeedFromDmx(presets, dmxValue, SpeedCategories.ToList());
                    break;
            }

            // Percentages are clamped to 0–100 before the change notifications, so the slider
            // never receives an out-of-range value.
            _speedPercent = Math.Clamp(_speedPercent, 0.0, 100.0);
            _speedPercentUpper = Math.Clamp(_speedPercentUpper, 0.0, 100.0);
            this.RaisePropertyChanged(nameof(SpeedPercent));
            this.RaisePropertyChanged(nameof(SpeedPercentUpper));
            this.RaisePropertyChanged(nameof(FaderDisplayTextLower));
            this.RaisePropertyChanged(nameof(FaderDisplayTextUpper));
        }
        finally
        {
            _updatingFromFixture = false;
        }
    }

    /// <summary>
    /// Determines direction (CW/CCW) from DMX value and sets up the speed range.
    /// </summary>
    private void SetDirectionalSpeedFromDmx(IReadOnlyList<ChannelPreset> presets, int dmxValue, IReadOnlyList<ChannelFunctionCategory> categories)
    {
        // Both directional ranges are computed and the clockwise range is tested first. A value
        // inside both ranges therefore reads as clockwise.
        var cwRange = DirectionalSpeedRange.GetDirectionalSpeedRange(presets, categories, true);
        var ccwRange = DirectionalSpeedRange.GetDirectionalSpeedRange(presets, categories, false);

        if (dmxValue >= cwRange.Min && dmxValue <= cwRange.Max)
        {
            IsCwSelected = true;
            _speedPercent = cwRange.ToPercent(dmxValue);
        }
        else if (dmxValue >= ccwRange.Min && dmxValue <= ccwRange.Max)
        {
            IsCwSelected = false;
            _speedPercent = ccwRange.ToPercent(dmxValue);
        }
        else
        {
            // Outside any range, default to CW
            IsCwSelected = true;
            // A value outside both ranges gives 0 % in the clockwise direction.
            _speedPercent = 0.0;
        }
        _speedPercentUpper = _speedPercent;
    }

    /// <summary>
    /// Indexes outside the list are replaced by 0. An empty list leaves the selection unchanged.
    /// </summary>
    private void SelectTile(int index)
    {
        if (index < 0 || index >= _tiles.Count)
        {
            index = 0;
        }

        if (_tiles.Count == 0)
        {
            return;
        }

        SelectedTile = _tiles[index];
        SelectedTile.IsSelected = true;
    }

    /// <summary>
    /// Called when a tile is selected.
    /// </summary>
    protected void OnTileSelected(WheelTileViewModel tile)
    {
        // Every tile receives this method as its callback in RebuildTiles. It moves the IsSelected
        // highlight from the previous tile to the new one before applying anything.
        if (SelectedTile != null)
        {
            SelectedTile.IsSelected = false;
        }
        SelectedTile = tile;
        tile.IsSelected = true;

        if (SelectedMode != null)
        {
            // Whole-wheel modes, and modes the tile asks to leave, are exited on tile selection
            if (IsWheelLevelMode(SelectedMode.Category) || ShouldExitModeForTile(tile))
            {
                // Leaving the mode first clears its highlight and hides the speed and direction
                // controls. The speed channel is then returned to its stop value before the tile
                // is applied, so the wheel does not keep turning at the old speed.
                SelectedMode.IsSelected = false;
                SelectedMode = null;
                IsSpeedFaderVisible = false;
                IsCwCcwVisible = false;

                // Also reset speed channel to its stop position
                RestoreSpeedMidpoint();
                ApplyTileToFixtures(tile);
                return;
            }
        }

        // A mode that stays active is re-applied with the new tile. Without a mode, only the tile
        // is written.
        if (SelectedMode != null)
        {
            ApplyModeToFixtures(SelectedMode, tile);
        }
        else
        {
            ApplyTileToFixtures(tile);
        }
    }

    /// <summary>
    /// Determines whether selecting a tile while in the given mode should leave
    /// the mode. Defaults to staying in the mode.
    /// </summary>
    protected virtual bool ShouldExitModeForTile(WheelTileViewModel tile) => false;

    /// <summary>
    /// Categories whose modes act on the whole wheel, so selecting a tile always leaves them.
    /// </summary>
    protected virtual bool IsWheelLevelMode(ChannelFunctionCategory category) => category is
        ChannelFunctionCategory.Level or
        ChannelFunctionCategory.Dimmer or
        ChannelFunctionCategory.SoundActive or
        ChannelFunctionCategory.Random or
        ChannelFunctionCategory.Shutter or
        ChannelFunctionCategory.Static or
        ChannelFunctionCategory.IntensityControl;

    /// <summary>
    /// Detects which modes are available based on channel presets.
    /// </summary>
    protected void DetectModes()
    {
        // Modes are added in ModeOrder order and only for categories that some fixture offers.
        // Position-style Speed and SelectableSpeed modes also need WheelRotation to report an
        // angle for at least one fixture.
        _availableModes.Clear();

        foreach (var (modeName, category) in ModeOrder)
        {
            if (!CategoryAvailable(category))
            {
                continue;
            }

            // Position modes are only shown when a fixture's channels give an angle
            if ((category == ChannelFunctionCategory.SelectableSpeed || category == ChannelFunctionCategory.Speed) &&
                !_fixtures.Any(HasAnyChannelAngle))
            {
                continue;
            }

            // The mode's display name comes from Localize, which returns the key itself when no
            // translation exists.
            _availableModes.Add(new WheelModeOption
            {
                Category = category,
                Name = Localize(modeName)
            });
        }

        // A fresh mode list has no selection, so the speed and direction controls are hidden. The
        // mode buttons appear when at least one mode was found.
        SelectedMode = null;
        IsSpeedFaderVisible = false;
        IsCwCcwVisible = false;
        HasModeButtons = _availableModes.Count >= 1;
    }

    /// <summary>
    /// Passes the selection presets, plus the speed presets only when the speed fader is a separate
    /// fader, to WheelRotation.GivesAngle. The separate check is needed because GetSpeedFader can
    /// fall back to the selection fader itself.
    /// </summary>
    private bool HasAnyChannelAngle(FixturePresenter fixture)
    {
        var selectionFader = GetSelectionFader(fixture);
        if (selectionFader?.Settings?.Metadata?.Presets is not { } presets)
        {
            return false;
        }

        var speedPresets = GetSpeedFader(fixture) is { } speedFader && speedFader != selectionFader
            ? speedFader.Settings?.Metadata?.Presets
            : null;
        return WheelRotation.GivesAngle(presets, speedPresets);
    }

    /// <summary>
    /// Any text the localization lookup cannot find is shown as its key.
    /// </summary>
    protected string Localize(string key) => _localization.FindLocalizedStringOrReturnTheKey(key);

    /// <summary>
    /// A category is available if any fixture has it on its selection fader or on its speed fader.
    /// The speed fader is found by name and type here, without the selection-type fallback of
    /// GetSpeedFader.
    /// </summary>
    private bool CategoryAvailable(ChannelFunctionCategory category)
    {
        return _fixtures.Any(f =>
        {
            if (GetSelectionFader(f)?.Settings?.Metadata?.Presets?.Any(p => p.Category == category) == true)
            {
                return true;
            }

            var speedFader = SpeedChannelName == null
                ? f.Faders.FirstOrDefault(x => x.Settings?.ChannelType == SpeedChannelType)
                : f.Faders.FirstOrDefault(x =>
                    x.Settings?.ChannelType == SpeedChannelType &&
                    string.Equals(x.Settings?.Name ?? x.MappingName, SpeedChannelName, StringComparison.OrdinalIgnoreCase));

            return speedFader?.Settings?.Metadata?.Presets?.Any(p => p.Category == category) == true;
        });
    }

    /// <summary>
    /// Selects or deselects a mode.
    /// </summary>
    public void SelectMode(WheelModeOption mode)
    {
        // Pressing the active mode again switches it off. The speed channel returns to its stop
        // value, and the current tile is written again so the wheel goes back to a plain
        // selection.
        if (SelectedMode == mode)
        {
            mode.IsSelected = false;
            SelectedMode = null;
            IsSpeedFaderVisible = false;
            IsCwCcwVisible = false;

            // Restore speed to its stop position
            RestoreSpeedMidpoint();

            if (SelectedTile is not null)
            {
                ApplyTileToFixtures(SelectedTile);
            }

            return;
        }

        // Switching to a different mode moves the highlight and shows the speed slider. The
        // direction toggle is shown only for spin categories.
        if (SelectedMode != null)
        {
            SelectedMode.IsSelected = false;
        }
        mode.IsSelected = true;
        SelectedMode = mode;
        IsSpeedFaderVisible = true;
        IsCwCcwVisible = IsSpinCategory(mode.Category);
        // The scale is updated before anything is written so the display matches the new mode. The
        // mode is applied before the speed so that the speed helpers write into the new mode's
        // channel ranges.
        UpdateSpeedScale();
        ApplyModeToFixtures(mode, SelectedTile);

        // Apply the current speed fader value to the channels of the new mode
        if (IsSpeedFaderVisible)
        {
            // IsSpeedFaderVisible was set just above, so the current slider value is always sent
            // to the channels of the newly selected mode.
            ApplySpeedToFixtures(SpeedPercent);
        }
    }

    /// <summary>
    /// Applies the selected mode and tile to the appropriate fixture channels.
    /// </summary>
    protected abstract void ApplyModeToFixtures(WheelModeOption mode, WheelTileViewModel? selectedTile);

    /// <summary>
    /// Determines whether the given category is a spin/speed category
    /// where direction (CW/CCW) selection is relevant.
    /// </summary>
    protected virtual bool IsSpinCategory(ChannelFunctionCategory category) => category is
        ChannelFunctionCategory.Level or
        ChannelFunctionCategory.Rotation or
        ChannelFunctionCategory.AttributeModeRotate or
        ChannelFunctionCategory.Dimmer or
        ChannelFunctionCategory.Effect or
        ChannelFunctionCategory.Shutter or
        ChannelFunctionCategory.IntensityControl or
        ChannelFunctionCategory.VectorRotation;

    /// <summary>
    /// For each fixture, tries the selection fader and then the speed fader. Only the first one
    /// that has a StopCategory preset is moved to that preset's midpoint, because the break stops
    /// after one write per fixture.
    /// </summary>
    private void StopSpeed()
    {
        foreach (var fixture in _fixtures)
        {
            foreach (var fader in new[] { GetSelectionFader(fixture), GetSpeedFader(fixture) })
            {
                if (fader?.Settings?.Metadata?.Presets is not { } presets)
                {
                    continue;
                }

                if (presets.FirstOrDefault(p => p.Category == StopCategory) is { } preset)
                {
                    fader.SetFaderValueByUserAction(preset.MidpointValue);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Restores the speed channel to its stop preset, or zero when it has none.
    /// </summary>
    private void RestoreSpeedMidpoint()
    {
        // Unlike StopSpeed, this touches only the speed fader. It writes the stop preset's
        // midpoint, or 0 when the fader has no stop preset.
        foreach (var fixture in _fixtures)
        {
            if (GetSpeedFader(fixture) is not { } fader)
            {
                continue;
            }

            if (fader.Settings?.Metadata?.Presets is not { } presets)
            {
                continue;
            }

            if (presets.FirstOrDefault(p => p.Category == StopCategory) is { } speedStop)
            {
                fader.SetFaderValueByUserAction(speedStop.MidpointValue);
            }
            else
            {
                fader.SetFaderValueByUserAction(0.0);
            }
        }
    }

    /// <summary>
    /// Rebuilds tiles and modes from updated fixture list.
    /// </summary>
    public void UpdateFixtures(IEnumerable<FixturePresenter> fixtures)
    {
        // The same list instance is refilled, then tiles, modes and selections are rebuilt. The
        // MIDI preset display is refreshed last for the new fixtures.
        _fixtures.Clear();
        _fixtures.AddRange(fixtures);
        RebuildTiles();
        RestoreMidiLearnState();
    }

    /// <summary>
    /// Compares the fader's settings name, or its mapping name when there is none, with
    /// ChannelName, ignoring case. A fader with neither name matches only an empty ChannelName.
    /// </summary>
    protected bool IsMatchingChannel(IFaderViewModel fader)
    {
        var name = fader.Settings?.Name ?? fader.MappingName ?? "";
        return string.Equals(name, ChannelName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Substring test after lower-casing, so "Open White" and "HOLE" both count as open positions.
    /// </summary>
    protected static bool IsOpenPresetName(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.Contains("open") || lower.Contains("hole");
    }

    /// <summary>
    /// Finds the fader on the fixture that controls this attribute's tile/position.
    /// </summary>
    protected IFaderViewModel? GetSelectionFader(FixturePresenter fixture)
    {
        // The first fader with both the selection channel type and the matching channel name is
        // used. Other fixtures may return null.
        return fixture.Faders.FirstOrDefault(f =>
            f.Settings?.ChannelType == _selectionChannelType &&
            IsMatchingChannel(f));
    }

    #region Midi learn

    /// <summary>
    /// The speed channel type's name is the key for the learn subscriptions, and the wheel name is
    /// passed alongside it.
    /// </summary>
    private void InitializeMidiLearn()
    {
        MidiControlWindowSubscriptions.Param(MidiLow, MidiMedium, MidiHi, _midiLearnService, SpeedChannelType.ToString(), WheelName, _disposables);
    }

    private void InitializeMidiPersistence()
    {
        // Uses the same channel-type key as InitializeMidiLearn together with the configuration
        // store. The subscriptions are added to _disposables.
        MidiControlWindowSubscriptions.Preset(MidiLow, MidiMedium, MidiHi, _midiLearnService, _configStore, SpeedChannelType.ToString(), _disposables);
    }

    private void RestoreMidiLearnState()
    {
        // Refreshes the displayed MIDI presets of the three zones from the configuration store
        // after the fixtures change.
        MidiControlWindowSubscriptions.RefreshPresetDisplay(MidiLow, MidiMedium, MidiHi, _configStore, SpeedChannelType.ToString());
    }

    #endregion

    #region Disposal

    /// <summary>
    /// Repeated calls return immediately. Subscriptions are disposed and the tile and fixture lists
    /// are cleared only when called from the public Dispose.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (_wasDisposed)
        {
            return;
        }

        if (disposing)
        {
            _disposables.Dispose();
            _tiles.Clear();
            _fixtures.Clear();
        }

        _wasDisposed = true;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion

    /// <summary>
    /// The scale is updated first because spin presets are chosen by direction. The current slider
    /// value is then written into the clockwise range.
    /// </summary>
    private void SelectCw()
    {
        IsCwSelected = true;
        UpdateSpeedScale();
        ApplySpeedToFixtures(SpeedPercent);
    }

    /// <summary>
    /// Same sequence as SelectCw, using the counter-clockwise presets and range.
    /// </summary>
    private void SelectCcw()
    {
        IsCwSelected = false;
        UpdateSpeedScale();
        ApplySpeedToFixtures(SpeedPercent);
    }
}
