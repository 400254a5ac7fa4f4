using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Windows.Input;

using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Wheels;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

using static RALBENOR.Mutations.FaderDispatchExtensions;
using RALBENOR.Views.MidiControlEditor;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// ViewModel for a color wheel attribute: color segments, mode buttons
/// (index, spin, shake, random), a speed fader and three MIDI zones.
/// </summary>
public sealed partial class ColorWheelViewModel : ReactiveObject, IDisposable
{
    // Modes offered as buttons, each with the localization key of its label.
    private static readonly (ChannelFunctionCategory Category, string Key)[] AttributeModes =
    [
        (ChannelFunctionCategory.Index, "Index"),
        (ChannelFunctionCategory.RotationCw, "AttributeModeSpin"),
        (ChannelFunctionCategory.Shake, "AttributeModeShake"),
        (ChannelFunctionCategory.ColorMixRandom, "AttributeModeRandom"),
    ];

    private readonly List<FixturePresenter> fixtures;
    private readonly IMidiLearnService midiLearnService;
    private readonly IConfigurationStore configStore;
    private readonly ILocalizationViewModel localization;
    private readonly string attributeName;
    private readonly ObservableCollection<ColorWheelSegmentViewModel> segments = new();
    private readonly CompositeDisposable disposables = new();
    private readonly MidiZoneState midiLowState = new();
    private readonly MidiZoneState midiMediumState = new();
    private readonly MidiZoneState midiHiState = new();
    private readonly ReadOnlyObservableCollection<ColorWheelSegmentViewModel> segmentsReadOnly;

    /// <summary>Backing value of <see cref="SpeedPercent"/>; also set directly when synced from the fixtures.</summary>
    private double _speedPercent;

    /// <summary>Backing value of <see cref="SpeedPercentUpper"/>.</summary>
    private double _speedPercentUpper;

    // Physical range and unit shown by the speed fader for the selected mode.
    private double faderMinPhysical;
    private double faderMaxPhysical = 100;
    private string fadeUnit = "%";

    private readonly ObservableCollection<ColorWheelModeOption> modes = new();
    private readonly ReadOnlyObservableCollection<ColorWheelModeOption> availableModes;

    /// <summary>
    /// Guard flag that suppresses the write-back when the speed fader value is
    /// refreshed from the fixtures (prevents redundant dispatches).
    /// </summary>
    private bool suppressSpeedFaderWriteBack;

    /// <summary>Prevents double-dispose.</summary>
    private bool disposed;

    [Reactive]
    private ColorWheelSegmentViewModel? _selectedSegment;

    [Reactive]
    private bool _hasStopControl;

    [Reactive]
    private bool _hasSpeedControl;

    [Reactive]
    private bool _isAvailable;

    [Reactive]
    private ColorWheelModeOption? _selectedMode;

    [Reactive]
    private bool _isCwSelected = true;

    /// <summary>
    /// Label shown for the speed fader: "Position" for index mode, "Speed" otherwise.
    /// </summary>
    [Reactive]
    private string _faderLabel;

    public ColorWheelViewModel(
        string wheelName,
        ChannelType channelType,
        string channelName,
        IEnumerable<FixturePresenter> fixtures,
        IMidiLearnService midiLearnService,
        IConfigurationStore configStore,
        ILocalizationViewModel localization)
    {
        this.localization = localization;
        _faderLabel = Localize("Speed");
        WheelName = wheelName;
        ChannelType = channelType;
        attributeName = channelName;
        this.fixtures = fixtures.ToList();
        this.midiLearnService = midiLearnService;
        this.configStore = configStore;
        segmentsReadOnly = new ReadOnlyObservableCollection<ColorWheelSegmentViewModel>(segments);
        availableModes = new ReadOnlyObservableCollection<ColorWheelModeOption>(modes);

        StopCommand = ReactiveCommand.Create(StopRotation);
        SelectSegmentCommand = ReactiveCommand.Create<int>(SelectSegmentByIndex);
        SelectCwCommand = ReactiveCommand.Create(SelectCw);
        SelectCcwCommand = ReactiveCommand.Create(SelectCcw);
        SelectModeCommand = ReactiveCommand.Create<ColorWheelModeOption>(SelectMode);

        RefreshSegments();
        SetupMidiLearn();
        SetupMidiSync();
    }

    private string Localize(string key) => localization.FindLocalizedStringOrReturnTheKey(key);

    /// <summary>Gets the MIDI state of the low zone.</summary>
    public MidiZoneState MidiLow => midiLowState;

    /// <summary>Gets the MIDI state of the medium zone.</summary>
    public MidiZoneState MidiMedium => midiMediumState;

    /// <summary>Gets the MIDI state of the high zone.</summary>
    public MidiZoneState MidiHi => midiHiState;

    /// <summary>Gets the name of the color wheel attribute (e.g., "COLOR1", "WH1").</summary>
    public string WheelName { get; }

    /// <summary>Gets the channel type this ViewModel represents.</summary>
    public ChannelType ChannelType { get; }

    /// <summary>Gets the available color wheel segments (read-only for consumers).</summary>
    public ReadOnlyObservableCollection<ColorWheelSegmentViewModel> Segments => segmentsReadOnly;

    /// <summary>Gets the command to stop color wheel rotation.</summary>
    public ICommand StopCommand { get; }

    /// <summary>Gets the command to select a specific color segment.</summary>
    public ICommand SelectSegmentCommand { get; }

    /// <summary>Gets the command to select a mode button.</summary>
    public ICommand SelectModeCommand { get; }

    /// <summary>Gets the command to set clockwise rotation.</summary>
    public ICommand SelectCwCommand { get; }

    /// <summary>Gets the command to set counter-clockwise rotation.</summary>
    public ICommand SelectCcwCommand { get; }

    /// <summary>Gets the currently available modes for this wheel.</summary>
    public ReadOnlyObservableCollection<ColorWheelModeOption> AvailableModes => availableModes;

    /// <summary>Gets whether more than one mode is available (mode buttons should be shown).</summary>
    public bool HasModeButtons
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>Gets whether the speed fader should be visible.</summary>
    public bool IsSpeedFaderVisible
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>Gets whether CW/CCW toggle buttons should be shown (rotating modes only).</summary>
    public bool IsCwCcwVisible
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>Gets the index of the currently selected segment, or -1 if none.</summary>
    public int SelectedIndex => SelectedSegment?.Index ?? -1;

    /// <summary>
    /// Gets or sets the speed fader value (0–100 %).
    /// Setting it writes to the fixtures unless suppressSpeedFaderWriteBack is set.
    /// </summary>
    public double SpeedPercent
    {
        get => _speedPercent;
        set
        {
            // Changes of 0.01 or less are ignored, so tiny fader jitter neither raises
            // notifications nor dispatches DMX to every fixture.
            if (Math.Abs(_speedPercent - value) > 0.01)
            {
                this.RaiseAndSetIfChanged(ref _speedPercent, value);
                this.RaisePropertyChanged(nameof(FaderDisplayTextLower));

                // ComputeSpeedFader and UpdateSpeedFromDmx set the backing field directly under
                // this flag, so syncing from the fixtures never writes back to them.
                if (!suppressSpeedFaderWriteBack)
                    ApplySpeedFader(value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the upper speed fader value (0–100 %). Display only; it does not write to fixtures.
    /// </summary>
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

    /// <summary>Gets the minimum value of the speed percentage range (0).</summary>
    public double PercentMin => 0;

    /// <summary>Gets the maximum value of the speed percentage range (100).</summary>
    public double PercentMax => 100;

    /// <summary>Gets the text to display in the lower fader.</summary>
    public string FaderDisplayTextLower => GetFaderDisplayText(SpeedPercent);

    /// <summary>Gets the text to display in the upper fader.</summary>
    public string FaderDisplayTextUpper => GetFaderDisplayText(SpeedPercentUpper);

    /// <summary>Converts a 0–100 speed percentage to the display value for the currently selected mode.</summary>
    private string GetFaderDisplayText(double percent)
    {
        // The 0–100 fader value is mapped linearly onto the physical range. For example, a range
        // of 10 to 50 °/s at 25 % shows 10 + 0.25 × 40 = 20.0 °/s.
        var displayValue = faderMinPhysical + percent / 100 * (faderMaxPhysical - faderMinPhysical);
        // With the "%" unit the raw percentage is shown with no decimals, and the physical mapping
        // is not used.
        return fadeUnit == "%" ? $"{percent:F0} %" : $"{displayValue:F1} {fadeUnit}";
    }

    /// <summary>
    /// Applies the speed fader (0–100 %) to every fixture: stores it as the fader's shadow value
    /// and writes the matching DMX value for the selected mode.
    /// </summary>
    /// <param name="percent">Fader value on the 0–100 % scale.</param>
    private void ApplySpeedFader(double percent)
    {
        // Without a selected mode there is no preset range to map onto, so nothing is written.
        // ComputeDmxFromPercent relies on this check.
        if (SelectedMode is null) return;

        var fraction = percent / 100;
        foreach (var context in fixtures)
        {
            var fader = GetAttributeFader(context);
            if (fader is null)
                continue;

            // The shadow value is stored as a 0–1 fraction. ComputeSpeedFader reads it back and
            // multiplies it by 100.
            fader.DispatchFaderUpdate(state => state with { ShadowValue = fraction });
            var dmx = ComputeDmxFromPercent(fraction, fader);
            // Fixtures whose fader has no presets receive DMX 0 from ComputeDmxFromPercent.
            fader.SetFaderValueByUserAction(dmx);
        }
    }

    /// <summary>
    /// Restores the speed fader from the shadow value stored for the first fixture's fader,
    /// without writing back to the fixtures.
    /// </summary>
    private void ComputeSpeedFader()
    {
        // The try/finally makes sure the suppress flag is cleared even if reading the store
        // throws. If it stayed set, later fader moves would stop reaching the fixtures.
        suppressSpeedFaderWriteBack = true;
        try
        {
            var faders = fixtures.Select(GetAttributeFader).Where(f => f is not null).ToList();
            if (faders.Count == 0)
            {
                _speedPercent = 0;
                this.RaisePropertyChanged(nameof(SpeedPercent));
                return;
            }

            var firstFader = faders.First()!;
            double shadowValue = 0;
            var store = firstFader.ConfigStore;
            if (store is not null)
            {
                // The shadow value is looked up in the store's active faders by fader Id. If there
                // is no entry, or no store, the fader restores to 0.
                shadowValue = store.Current.ActiveFaders.FirstOrDefault(f => f.Id == firstFader.Id)?.ShadowValue ?? 0;
            }

            _speedPercent = shadowValue * 100;
            this.RaisePropertyChanged(nameof(SpeedPercent));
        }
        finally
        {
            suppressSpeedFaderWriteBack = false;
        }
    }

    /// <summary>Finds the fixture's fader for this wheel's channel type and attribute name.</summary>
    private IFaderViewModel? GetAttributeFader(FixturePresenter context) =>
        context.Faders.FirstOrDefault(IsAttributeFader);

    private bool IsAttributeFader(IFaderViewModel fader)
    {
        // The channel type must match before the name is compared. Faders of other types that
        // share the attribute name are never picked.
        if (fader.Settings?.ChannelType != ChannelType)
            return false;

        // The name comparison ignores case. Settings.Name takes precedence over MappingName.
        var name = fader.Settings?.Name ?? fader.MappingName ?? "";
        return string.Equals(name, attributeName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Computes a DMX value from a 0–1 fader position for the selected mode.
    /// Rotation uses the directional speed range; other modes span their presets linearly.
    /// </summary>
    private byte ComputeDmxFromPercent(double percent, IFaderViewModel fader)
    {
        // Callers guarantee a selected mode. ApplySpeedFader returns early when it is null.
        var category = SelectedMode!.Category;
        var allPresets = fader.Settings?.Metadata?.Presets;
        if (allPresets is null) return 0;

        if (category == ChannelFunctionCategory.RotationCw)
        {
            // Rotation maps through the range for the chosen direction, and the result is clamped
            // into a byte.
            var range = DirectionalSpeedRange.GetDirectionalSpeedRange(allPresets, [ChannelFunctionCategory.RotationCw], IsCwSelected);
            return (byte)Math.Clamp(range.ToDmx(percent), 0, 255);
        }

        // same category as the currently selected mode
        var categoryPresets = allPresets
            .Where(p => p.Category == category)
            .OrderBy(p => p.MinValue)
            .ToList();

        if (categoryPresets.Count == 0) return 0;

        // The span runs from the start of the lowest preset to the end of the preset with the
        // highest start, so gaps between presets are included.
        var minDmx = (double)categoryPresets.First().MinValue;
        var maxDmx = (double)categoryPresets.Last().MaxValue;

        // For example, presets spanning DMX 10 to 50 at a 0.5 fraction give 10 + 0.5 × 40 = 30.
        // Fractions are truncated by the cast.
        return (byte)(minDmx + percent * (maxDmx - minDmx));
    }

    /// <summary>
    /// Updates the available mode buttons based on the presets in the current fixtures.
    /// </summary>
    private void RefreshModeButtons()
    {
        // The mode buttons are rebuilt from scratch every time, so any previous selection is
        // dropped with them.
        modes.Clear();

        foreach (var (category, nameKey) in AttributeModes)
        {
            // A mode is offered if any fixture's fader carries at least one preset of its
            // category.
            if (HasModePreset(category))
                modes.Add(new ColorWheelModeOption { Category = category, Name = Localize(nameKey) });
        }

        // No mode is preselected.
        SelectedMode = null;
        // With no mode preselected, the speed fader and the direction buttons start hidden.
        IsSpeedFaderVisible = false;
        IsCwCcwVisible = false;
        // The mode buttons are shown only when there is a real choice between two or more modes.
        HasModeButtons = modes.Count > 1;
    }

    private bool HasModePreset(ChannelFunctionCategory category) =>
        fixtures.Any(context => GetAttributeFader(context)?.Settings?.Metadata?.Presets?.Any(p => p.Category == category) == true);

    /// <summary>Toggles a mode: clicking the selected mode deselects it and clears state.</summary>
    public void SelectMode(ColorWheelModeOption mode)
    {
        // Clicking the active mode a second time turns it off rather than reapplying it.
        if (SelectedMode == mode)
        {
            // Toggle off: deselect the mode and clear state
            mode.IsSelected = false;
            SelectedMode = null;
            IsSpeedFaderVisible = false;
            IsCwCcwVisible = false;

            // Re-apply raw preset mapping to restore the middle-of-preset DMX value
            if (SelectedSegment != null)
                SelectPresetForFixture(SelectedSegment);
            return;
        }

        if (SelectedMode != null)
            SelectedMode.IsSelected = false;

        // The previous mode is unselected before the new one is set, so at most one mode button
        // shows as selected.
        mode.IsSelected = true;
        SelectedMode = mode;

        // Determine if speed fader should be shown (every offered mode is dynamic)
        IsSpeedFaderVisible = mode.Category is ChannelFunctionCategory.RotationCw
            or ChannelFunctionCategory.Index
            or ChannelFunctionCategory.Shake
            or ChannelFunctionCategory.ColorMixRandom;

        // Show CW/CCW only for rotation modes
        IsCwCcwVisible = mode.Category == ChannelFunctionCategory.RotationCw;

        // Update unit label/range
        UpdateSpeedRange();

        // Re-apply the current speed to the fixtures
        if (IsSpeedFaderVisible)
        {
            // The current fader position is sent in the new mode's DMX range, so the fixtures
            // switch mode immediately.
            ApplySpeedFader(SpeedPercent);
        }
    }

    /// True for the modes that selecting a color segment cancels.
    private static bool IsMotionMode(ChannelFunctionCategory category) =>
        category is ChannelFunctionCategory.RotationCw
            or ChannelFunctionCategory.ColorMixRandom;

    /// <summary>
    /// Writes the segment's raw DMX value (middle of preset) to every fixture.
    /// </summary>
    private void SelectPresetForFixture(ColorWheelSegmentViewModel segment)
    {
        foreach (var context in fixtures)
        {
            var fader = GetAttributeFader(context);
            // Every fixture receives the same segment DMX value, even though the segments were
            // built from only one fixture's presets.
            fader?.SetFaderValueByUserAction(segment.DmxValue);
        }
    }

    private void RefreshSegments()
    {
        segments.Clear();
        // The selection is cleared together with the collection, so it never points at a segment
        // from the old list.
        SelectedSegment = null;

        // The first fixture fader that carries color presets supplies the segments.
        IFaderViewModel? colorFader = null;
        // Segments come from the first fixture whose fader carries colour presets. Colours that
        // exist only on other fixtures are not listed.
        foreach (var context in fixtures)
        {
            var fader = GetAttributeFader(context);
            if (fader is null)
                continue;

            if (fader.Settings?.Metadata?.Presets?.Any(
                    preset => preset.Category is ChannelFunctionCategory.ColorMixTable or ChannelFunctionCategory.ColorMix)
                == true)
            {
                colorFader = fader;
                break;
            }
        }

        if (colorFader?.Settings?.Metadata?.Presets is null)
        {
            IsAvailable = false;
            HasStopControl = false;
            HasSpeedControl = false;
            return;
        }

        // One segment per color name; duplicates are skipped.
        var addedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var preset in colorFader.Settings.Metadata.Presets
                                              .Where(p => p.Category is ChannelFunctionCategory.ColorMixTable
                                                                             or ChannelFunctionCategory.ColorMix)
                                              .Where(p => addedNames.Add(p.Name))
                                              .ToList())
        {
            var segment = new ColorWheelSegmentViewModel(
                preset.Name,
                segments.Count,
                preset.MidpointValue,
                SelectAndPropagateSegment,
                preset.ColorHex,
                preset.SecondaryColorHex);

            // Presets with no primary colour that are neither split nor numbered get no segment.
            if (segment.PrimaryColorHex is not null || segment.IsSplitColor || segment.IsNumberedColor)
                segments.Add(segment);
        }

        IsAvailable = segments.Count > 0;
        // The speed control is shown if any fixture has a rotation preset, not only the fixture
        // that supplied the segments.
        HasSpeedControl = fixtures.Any(context =>
            GetAttributeFader(context)?.Settings?.Metadata?.Presets?.Any(p => p.Category == ChannelFunctionCategory.RotationCw) == true);
        HasStopControl = false;

        // Mode buttons are rebuilt after the segments.
        RefreshModeButtons();

        if (HasSpeedControl)
        {
            // This restores the stored shadow position first. SyncSegmentFromDmxValue may then
            // overwrite it from the live DMX value when a mode preset is active.
            ComputeSpeedFader();
        }

        SyncSegmentFromDmxValue();
    }

    /// <summary>
    /// Selects a segment, writes it to the fixtures and cancels a spin or random mode.
    /// With any other mode active, the current speed is re-applied instead.
    /// </summary>
    private void SelectAndPropagateSegment(ColorWheelSegmentViewModel segment)
    {
        // Only one segment may carry IsSelected at a time.
        if (SelectedSegment is not null)
            SelectedSegment.IsSelected = false;

        SelectedSegment = segment;
        segment.IsSelected = true;
        this.RaisePropertyChanged(nameof(SelectedIndex));

        // Spin and random are cancelled by picking a colour, and the colour's static value is
        // written. Index and shake stay active and reapply the speed instead.
        if (SelectedMode is not null && IsMotionMode(SelectedMode.Category))
        {
            SelectedMode.IsSelected = false;
            SelectedMode = null;
            IsSpeedFaderVisible = false;
            IsCwCcwVisible = false;
            SelectPresetForFixture(segment);
            return;
        }

        if (SelectedMode is not null)
        {
            ApplySpeedFader(SpeedPercent);
            return;
        }

        SelectPresetForFixture(segment);
    }

    /// <summary>Selects the segment at the given index; out-of-range indexes are ignored.</summary>
    public void SelectSegmentByIndex(int index)
    {
        // Indexes coming from commands or controllers outside the list are ignored without an
        // error.
        if (index < 0 || index >= segments.Count)
            return;

        var segment = segments[index];
        SelectAndPropagateSegment(segment);
    }

    /// <summary>
    /// Synchronizes the color wheel selection to match the current DMX value of the
    /// first fixture. A color preset selects its segment; a mode preset selects the
    /// first segment, activates the mode and restores the speed fader.
    /// </summary>
    private void SyncSegmentFromDmxValue()
    {
        if (segments.Count == 0)
        {
            return;
        }

        var firstFixture = fixtures.FirstOrDefault();
        if (firstFixture is null)
        {
            SelectSegment(0);
            return;
        }

        var fader = GetAttributeFader(firstFixture);
        if (fader is null)
        {
            SelectSegment(0);
            return;
        }

        // The user value is clamped into 0–255 before the preset lookup.
        var currentDmx = (byte)Math.Clamp(fader.UserValue, 0, 255);
        var allPresets = fader.Settings?.Metadata?.Presets;
        if (allPresets is null)
        {
            SelectSegment(0);
            return;
        }

        // Identify the actual DMX preset
        var preset = WheelMath.PresetAt(allPresets, currentDmx);

        if (preset is null)
        {
            // Value doesn't fall in any defined preset range
            SelectSegment(0);
            return;
        }

        // A colour preset selects the segment with the same name, ignoring case. It falls back to
        // the first segment if that colour was dropped.
        if (preset.Category is ChannelFunctionCategory.ColorMixTable or ChannelFunctionCategory.ColorMix)
        {
            var colorSegment = segments.FirstOrDefault(s => string.Equals(s.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            SelectSegment(colorSegment?.Index ?? 0);
            return;
        }

        // A mode preset still selects the first segment, so the panel always has a selected
        // colour.
        SelectSegment(0);

        var matchedMode = modes.FirstOrDefault(m => m.Category == preset.Category);
        if (matchedMode is not null)
        {
            // Enter dynamic mode from DMX
            matchedMode.IsSelected = true;
            // This sets the mode directly rather than through SelectMode, so nothing is written
            // back to the fixtures while syncing.
            SelectedMode = matchedMode;
            IsSpeedFaderVisible = true;
            IsCwCcwVisible = matchedMode.Category == ChannelFunctionCategory.RotationCw;
            // Direction was detected from DMX preset — set speed fader without clearing direction
            UpdateSpeedFromDmx(fader, currentDmx, preset.Category);
            // This runs after UpdateSpeedFromDmx has set IsCwSelected, so the rotation range uses
            // the direction detected from DMX.
            UpdateSpeedRange();
        }
    }

    /// <summary>Selects a segment by index without writing to the fixtures.</summary>
    private void SelectSegment(int index)
    {
        // Out-of-range indexes fall back to 0. The count check below covers an empty list.
        if (index < 0 || index >= segments.Count)
            index = 0;

        if (segments.Count == 0)
            return;

        // The previous selection's IsSelected is not cleared here. Callers reach this only right
        // after RefreshSegments has rebuilt the list.
        SelectedSegment = segments[index];
        SelectedSegment.IsSelected = true;
        this.RaisePropertyChanged(nameof(SelectedIndex));
    }

    /// <summary>
    /// Updates the speed percent from the DMX value without introducing CW/CCW offset,
    /// so the preset's actual direction is preserved.
    /// </summary>
    private void UpdateSpeedFromDmx(IFaderViewModel fader, byte currentDmx, ChannelFunctionCategory category)
    {
        suppressSpeedFaderWriteBack = true;
        try
        {
            var allPresets = fader.Settings?.Metadata?.Presets;
            if (allPresets is null)
            {
                return;
            }

            if (category == ChannelFunctionCategory.RotationCw)
            {
                var presetsWithRange = new List<ChannelFunctionCategory> { ChannelFunctionCategory.RotationCw };
                var cwRange = DirectionalSpeedRange.GetDirectionalSpeedRange(allPresets, presetsWithRange, isCw: true);
                var ccwRange = DirectionalSpeedRange.GetDirectionalSpeedRange(allPresets, presetsWithRange, isCw: false);

                // The clockwise range is tested first, so a value inside both ranges counts as
                // clockwise.
                if (currentDmx >= cwRange.Min && currentDmx <= cwRange.Max)
                {
                    IsCwSelected = true;
                    _speedPercent = cwRange.ToPercent(currentDmx);
                }
                else if (currentDmx >= ccwRange.Min && currentDmx <= ccwRange.Max)
                {
                    IsCwSelected = false;
                    _speedPercent = ccwRange.ToPercent(currentDmx);
                }
                else
                {
                    // A value outside both ranges resets the direction to clockwise at 0 %.
                    IsCwSelected = true;
                    _speedPercent = 0;
                }
            }
            else
            {
                // Positional modes (Index, Shake, ColorMixRandom) — no direction, just position
                var catPresets = allPresets
                    .Where(p => p.Category == category)
                    .OrderBy(p => p.MinValue)
                    .ToList();

                if (catPresets.Count > 0)
                {
                    var minDmx = catPresets.First().MinValue;
                    var maxDmx = catPresets.Last().MaxValue;
                    // For example, presets spanning DMX 100 to 200 with a current value of 150
                    // give 50 %. A zero-width span gives 0.
                    _speedPercent = maxDmx > minDmx ? (double)(currentDmx - minDmx) / (maxDmx - minDmx) * 100 : 0;
                }
            }

            // The value is clamped because DMX inside a gap or beyond the span could map outside
            // 0–100. The upper fader mirrors the lower one.
            _speedPercent = Math.Clamp(_speedPercent, 0, 100);
            _speedPercentUpper = _speedPercent;
            this.RaisePropertyChanged(nameof(SpeedPercent));
            this.RaisePropertyChanged(nameof(SpeedPercentUpper));
            this.RaisePropertyChanged(nameof(FaderDisplayTextLower));
            this.RaisePropertyChanged(nameof(FaderDisplayTextUpper));
        }
        finally
        {
            suppressSpeedFaderWriteBack = false;
        }
    }

    /// <summary>
    /// Sets the speed fader's physical range, unit and label for the selected mode:
    /// °/s for rotation (in the selected direction), ° for index, Hz otherwise, % without data.
    /// </summary>
    private void UpdateSpeedRange()
    {
        void ResetToPercent()
        {
            faderMinPhysical = 0;
            faderMaxPhysical = 100;
            fadeUnit = "%";
            FaderLabel = Localize("Speed");
        }

        var category = SelectedMode?.Category;
        if (category is null)
        {
            ResetToPercent();
            return;
        }

        var firstFixture = fixtures.FirstOrDefault();
        var fader = firstFixture is not null ? GetAttributeFader(firstFixture) : null;
        var allPresets = fader?.Settings?.Metadata?.Presets;
        if (allPresets is null)
        {
            ResetToPercent();
            return;
        }

        // Presets of the mode that carry a non-zero physical range.
        var modePresets = allPresets
            .Where(p => p.Category == category.Value &&
                        p.PhysicalFrom.HasValue && p.PhysicalTo.HasValue &&
                        !(Math.Abs(p.PhysicalFrom.Value) < 0.001f && Math.Abs(p.PhysicalTo.Value) < 0.001f))
            .ToList();

        if (modePresets.Count > 0)
        {
            if (category.Value == ChannelFunctionCategory.RotationCw)
            {
                // Clockwise uses presets with negative physical values and counter-clockwise uses
                // positive ones. If none match, all presets of the mode are kept.
                var directionalPresets = IsCwSelected
                    ? modePresets.Where(p => p.PhysicalFrom!.Value < -0.001f || p.PhysicalTo!.Value < -0.001f).ToList()
                    : modePresets.Where(p => p.PhysicalFrom!.Value > 0.001f || p.PhysicalTo!.Value > 0.001f).ToList();
                if (directionalPresets.Count > 0)
                {
                    modePresets = directionalPresets;
                }

                var speeds = modePresets
                    .SelectMany(p => new[] { Math.Abs(p.PhysicalFrom!.Value), Math.Abs(p.PhysicalTo!.Value) })
                    .ToList();
                faderMinPhysical = speeds.Min();
                faderMaxPhysical = speeds.Max();
                fadeUnit = "°/s";
                FaderLabel = Localize("Speed");
            }
            else if (category.Value == ChannelFunctionCategory.Index)
            {
                // Index keeps its signs, so a position range can include negative degrees.
                faderMinPhysical = modePresets.Min(p => Math.Min(p.PhysicalFrom!.Value, p.PhysicalTo!.Value));
                faderMaxPhysical = modePresets.Max(p => Math.Max(p.PhysicalFrom!.Value, p.PhysicalTo!.Value));
                fadeUnit = "°";
                FaderLabel = Localize("MainAttributesPosition");
            }
            else
            {
                var rates = modePresets
                    .SelectMany(p => new[] { Math.Abs(p.PhysicalFrom!.Value), Math.Abs(p.PhysicalTo!.Value) })
                    .ToList();
                faderMinPhysical = rates.Min();
                faderMaxPhysical = rates.Max();
                fadeUnit = "Hz";
                FaderLabel = Localize("Speed");
            }
        }
        else
        {
            ResetToPercent();
        }

        // The text depends on fields rather than on reactive properties, so it has to be raised by
        // hand after they change.
        this.RaisePropertyChanged(nameof(FaderDisplayTextLower));
        this.RaisePropertyChanged(nameof(FaderDisplayTextUpper));
    }

    /// <summary>
    /// Stops rotation on every fixture: writes the rotation stop value, or else the
    /// midpoint of the fixture's stop preset.
    /// </summary>
    private void StopRotation()
    {
        foreach (var context in fixtures)
        {
            var fader = GetAttributeFader(context);
            var allPresets = fader?.Settings?.Metadata?.Presets;
            if (allPresets is not null)
            {
                // The stop value derived from the rotation presets is preferred. Otherwise the
                // midpoint of the first Stop preset is used. Fixtures with neither are left
                // unchanged.
                var stopValue = DirectionalSpeedRange.GetStopValue(allPresets, [ChannelFunctionCategory.RotationCw]);
                if (stopValue.HasValue)
                {
                    fader!.SetFaderValueByUserAction(stopValue.Value);
                }
                else
                {
                    var stopPreset = allPresets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.Stop);
                    if (stopPreset is not null)
                    {
                        fader!.SetFaderValueByUserAction(stopPreset.MidpointValue);
                    }
                }
            }
        }
    }

    /// <summary>Replaces the fixtures, rebuilds the segments and refreshes the MIDI zones.</summary>
    public void UpdateFixtures(IEnumerable<FixturePresenter> fixtures)
    {
        this.fixtures.Clear();
        this.fixtures.AddRange(fixtures);
        // The segments and modes are rebuilt before the MIDI zones are refreshed, so everything
        // reflects the new fixture list.
        RefreshSegments();
        RefreshMidiZones();
    }

    private void SetupMidiLearn() =>
        MidiControlWindowSubscriptions.Param(MidiLow, MidiMedium, MidiHi, midiLearnService, ChannelType.ToString(), WheelName, disposables);

    private void SetupMidiSync() =>
        MidiControlWindowSubscriptions.Preset(MidiLow, MidiMedium, MidiHi, midiLearnService, configStore, ChannelType.ToString(), disposables);

    private void RefreshMidiZones() =>
        MidiControlWindowSubscriptions.RefreshPresetDisplay(MidiLow, MidiMedium, MidiHi, configStore, ChannelType.ToString());

    private void SelectCw()
    {
        IsCwSelected = true;
        // The direction changes the physical range and the DMX range, so the range is recomputed
        // before the speed is reapplied.
        UpdateSpeedRange();
        ApplySpeedFader(SpeedPercent);
    }

    private void SelectCcw()
    {
        IsCwSelected = false;
        UpdateSpeedRange();
        ApplySpeedFader(SpeedPercent);
    }

    private void Dispose(bool disposing)
    {
        // Calling Dispose a second time does nothing.
        if (disposed)
            return;

        if (disposing)
        {
            // Disposing ends the MIDI learn and sync subscriptions registered in the constructor.
            disposables.Dispose();
            segments.Clear();
            fixtures.Clear();
        }

        disposed = true;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
