/*
 * Edits shutter and strobe settings for the selected fixtures, with each fixture's first
 * Shutter-type fader as the channel it reads and writes. ChangeFaders swaps in a new selection,
 * rebuilds the offered modes from that fader's presets, reads the strobe percent and open/closed
 * state back from the first fixture that has such a fader, and refreshes the MIDI zone displays.
 * User edits to IsShutterOpen, the selected mode or StrobePercent go through
 * UpdateFaderFromAttributes, which turns the current state into one DMX value per fader. The
 * strobeModeChangeInProgress flag stops a percent change made during read-back from being written
 * to the faders. MIDI subscriptions set up in the constructor live in a CompositeDisposable that
 * Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;
using RALBENOR.Views.MidiControlEditor;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// Attribute view model for strobe/shutter control.
/// Handles shutter toggle (open/closed) and strobe mode selection (pulse, random, etc.).
/// Uses preset-based control for Shutter and Strobe channels.
/// </summary>
public sealed partial class StrobeAttributeViewModel : ReactiveObject, IStrobeAttributeViewModel, IDisposable
{
    // The categories the fixture library gives a shutter channel's strobe presets.
    private static readonly (ChannelFunctionCategory Category, string LocalizationKey)[] ModeDefinitions =
    [
        (ChannelFunctionCategory.ShutterStrobe, "Strobe"),
        (ChannelFunctionCategory.ShutterPulse, "AttributeModePulse"),
        (ChannelFunctionCategory.ShutterRandom, "AttributeModeRandom"),
        (ChannelFunctionCategory.ShutterRandomPulse, "AttributeModeRandomPulse")
    ];

    private readonly IMidiLearnService midiLearnService;
    private readonly IConfigurationStore configStore;
    private readonly ILocalizationViewModel localization;
    /// <summary>
    /// One state per MIDI zone, exposed as MidiLow, MidiMedium and MidiHi and handed to the MIDI
    /// learn and preset subscriptions.
    /// </summary>
    private readonly MidiZoneState midiLowState = new();
    private readonly MidiZoneState midiMediumState = new();
    private readonly MidiZoneState midiHiState = new();
    private readonly CompositeDisposable disposables;
    /// <summary>
    /// Replaced by a fresh list on each ChangeFaders call and cleared on Dispose; every read-back
    /// and write loops over it.
    /// </summary>
    private List<FixturePresenter> selectedFixtures;
    private bool disposed;
    /// <summary>
    /// True only while UpdateStrobePercentFromFaders runs; UpdateStrobeSpeed returns early while it
    /// is set, so a read-back never writes to faders.
    /// </summary>
    private bool strobeModeChangeInProgress;
    [Reactive] private bool isAvailable;
    [Reactive] private bool hasShutterToggle;
    [Reactive] private bool hasStrobeControl;
    /// <summary>
    /// Kept by hand rather than as [Reactive] because the public setter writes faders, while
    /// read-back must change it through SetIsShutterOpen without writing.
    /// </summary>
    private bool isShutterOpen;
    private readonly ObservableCollection<StrobeModeOption> availableModes = [];
    private readonly ReadOnlyObservableCollection<StrobeModeOption> readOnlyModes;
    private StrobeModeOption? selectedMode;
    private readonly ICommand selectModeCommand;
    /// <summary>
    /// Held as a fraction; StrobePercentDisplay shows it scaled by 100, so 0.25 shows as 25.
    /// </summary>
    private double strobePercent;

    public StrobeAttributeViewModel(
        IMidiLearnService midiLearnService,
        IConfigurationStore configStore,
        ILocalizationViewModel localization)
    {
        this.midiLearnService = midiLearnService;
        this.configStore = configStore;
        this.localization = localization;
        selectedFixtures = [];
        disposables = [];
        // The wrapper shows every Clear and Add on availableModes, so bound views follow each
        // rebuild.
        readOnlyModes = new ReadOnlyObservableCollection<StrobeModeOption>(availableModes);
        selectModeCommand = ReactiveCommand.Create<StrobeModeOption>(SelectMode);

        // Both helpers add their subscriptions to disposables, which must already exist here.
        SetupLowMidiLearnBindings();
        SetupDeleteBindings();
    }

    public bool IsShutterOpen
    {
        get => isShutterOpen;
        set
        {
            if (isShutterOpen == value)
            {
                return;
            }

            // User path: store the value, then push the matching open or closed preset (or strobe
            // speed) to every selected fixture.
            SetIsShutterOpen(value);
            UpdateFaderFromAttributes();
        }
    }

    private void SetIsShutterOpen(bool value)
    {
        if (isShutterOpen == value)
        {
            return;
        }

        // ShutterButtonText is computed from IsShutterOpen, so it needs its own change notice.
        _ = this.RaiseAndSetIfChanged(ref isShutterOpen, value, nameof(IsShutterOpen));
        RaisePropertyChanged(nameof(ShutterButtonText));
    }

    public ReadOnlyObservableCollection<StrobeModeOption> AvailableModes => readOnlyModes;

    public StrobeModeOption? SelectedMode
    {
        get => selectedMode;
        private set
        {
            // UpdateAvailability makes new option objects on each rebuild, so a re-found mode is a
            // different instance and still raises a change.
            if (ReferenceEquals(selectedMode, value))
            {
                return;
            }

            _ = this.RaiseAndSetIfChanged(ref selectedMode, value);
        }
    }

    public string ShutterButtonText => localization.FindLocalizedStringOrReturnTheKey(IsShutterOpen ? "AttributeOpen" : "AttributeClosed");

    public ICommand SelectModeCommand => selectModeCommand;

    public double StrobePercent
    {
        get => strobePercent;
        set
        {
            if (Math.Abs(strobePercent - value) > 0.001)
            {
                // Changes of 0.001 or less are ignored; larger ones also notify the display value
                // and are written to the faders.
                _ = this.RaiseAndSetIfChanged(ref strobePercent, value);
                RaisePropertyChanged(nameof(StrobePercentDisplay));
                UpdateStrobeSpeed(value);
            }
        }
    }

    public double StrobePercentDisplay
    {
        get => strobePercent * 100.0;
        set
        {
            // Percent to fraction: entering 50 sets StrobePercent to 0.5.
            var percent = value / 100.0;
            if (Math.Abs(strobePercent - percent) > 0.001)
            {
                StrobePercent = percent;
            }
        }
    }

    public void ChangeFaders(IEnumerable<FixturePresenter> fixtures, FaderMoveMode moveMode)
    {
        // Order matters: UpdateAvailability sets HasShutterToggle and SelectedMode, which
        // UpdateCurrentState and the strobe read-back then rely on.
        selectedFixtures = fixtures.ToList();
        UpdateAvailability();
        UpdateStrobePercentFromFaders();
        UpdateCurrentState();
        UpdateMidiZoneStateActionTypeName();
    }

    private void UpdateAvailability()
    {
        // An empty selection hides the whole attribute and drops the mode list and selection.
        if (selectedFixtures.Count == 0)
        {
            IsAvailable = false;
            HasShutterToggle = false;
            HasStrobeControl = false;
            availableModes.Clear();
            SelectedMode = null;
            return;
        }

        // Each category is checked across all fixtures on its own, so the open and closed presets
        // may come from different fixtures.
        var hasShutter = HasChannelFunction(ChannelFunctionCategory.ShutterOpen)
                         && HasChannelFunction(ChannelFunctionCategory.ShutterClosed);
        HasShutterToggle = hasShutter;

        // The category is kept because the options are rebuilt; the selection is restored by
        // category and dropped if the new fixtures lack it.
        var previousCategory = SelectedMode?.Category;
        availableModes.Clear();

        foreach (var (category, key) in ModeDefinitions)
        {
            if (!HasChannelFunction(category))
            {
                continue;
            }

            availableModes.Add(new StrobeModeOption
            {
                Name = localization.FindLocalizedStringOrReturnTheKey(key),
                Category = category
            });
        }

        HasStrobeControl = availableModes.Count > 0;

        // With no earlier selection, SelectedMode stays null and no mode is preselected.
        if (previousCategory.HasValue)
        {
            var mode = availableModes.FirstOrDefault(m => m.Category == previousCategory);
            if (mode != null)
            {
                mode.IsSelected = true;
                SelectedMode = mode;
            }
            else
            {
                SelectedMode = null;
            }
        }

        IsAvailable = HasShutterToggle || HasStrobeControl;
    }

    private void SelectMode(StrobeModeOption mode)
    {
        // Choosing the selected mode again deselects it; choosing another one clears the old
        // option's IsSelected flag first.
        if (ReferenceEquals(SelectedMode, mode))
        {
            mode.IsSelected = false;
            SelectedMode = null;
        }
        else
        {
            if (SelectedMode != null)
            {
                SelectedMode.IsSelected = false;
            }

            mode.IsSelected = true;

            SelectedMode = mode;
        }

        // Writes the new mode (or the open/closed fallback once deselected) to the faders straight
        // away.
        UpdateFaderFromAttributes();
    }

    private bool HasChannelFunction(ChannelFunctionCategory category)
    {
        // Only shutter faders with a preset of the category count. A match on any one selected
        // fixture is enough.
        return selectedFixtures.Any(f => f.Faders.Any(fader =>
        {
            if (fader.Settings?.ChannelType != ChannelType.Shutter)
            {
                return false;
            }

            var presets = fader.Settings?.Metadata?.Presets;
            return presets != null && presets.Any(p => p.Category == category);
        }));
    }

    /// <summary>
    /// The first shutter fader of a fixture is taken as its strobe/shutter channel.
    /// </summary>
    private IFaderViewModel? FindFaderForFixture(FixturePresenter fixture)
    {
        return fixture.Faders.FirstOrDefault(f => f.Settings?.ChannelType == ChannelType.Shutter);
    }

    private void UpdateCurrentState()
    {
        // Without both open and closed presets, the shutter is shown as open.
        if (!HasShutterToggle)
        {
            SetIsShutterOpen(true);
            return;
        }

        // Only the first fixture that has a shutter fader is read; other fixtures may hold
        // different values.
        var firstFader = selectedFixtures.Select(FindFaderForFixture).FirstOrDefault(f => f != null);
        var presets = firstFader?.Settings?.Metadata?.Presets;
        if (presets == null)
        {
            SetIsShutterOpen(true);
            return;
        }

        var currentDmxValue = firstFader!.DisplayValue;

        var shutterClosedStart = presets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.ShutterClosed);
        var shutterOpenStart = presets.FirstOrDefault(p => p.Category == ChannelFunctionCategory.ShutterOpen);

        if (shutterClosedStart != null && shutterOpenStart != null)
        {
            // The state whose preset midpoint is nearer wins, and ties count as open: closed
            // midpoint 10, open 30, value 18 gives distances 8 and 12, so closed.
            var distanceToClosedStart = Math.Abs(currentDmxValue - shutterClosedStart.MidpointValue);
            var distanceToOpenStart = Math.Abs(currentDmxValue - shutterOpenStart.MidpointValue);

            var isOpen = distanceToOpenStart <= distanceToClosedStart;
            SetIsShutterOpen(isOpen);
        }
        else
        {
            SetIsShutterOpen(true);
        }
    }

    private void UpdateStrobePercentFromFaders()
    {
        strobeModeChangeInProgress = true;
        try
        {
            var fadersWithPresets = selectedFixtures
                .Select(FindFaderForFixture)
                .Where(f => f != null)
                .ToList();

            if (fadersWithPresets.Count == 0)
            {
                RaisePropertyChanged(nameof(StrobePercent));
                RaisePropertyChanged(nameof(StrobePercentDisplay));
                return;
            }

            var firstFader = fadersWithPresets.First();

            // A stored ShadowValue is the exact percent last written by UpdateStrobeSpeed, so it
            // is used in preference to working back from the DMX value.
            var shadowValue = firstFader!.ConfigStore?.Current.ActiveFaders
                .FirstOrDefault(f => f.Id == firstFader.Id)?.ShadowValue;

            if (shadowValue != null)
            {
                strobePercent = shadowValue.Value;
                RaisePropertyChanged(nameof(StrobePercent));
                RaisePropertyChanged(nameof(StrobePercentDisplay));
                return;
            }

            var currentDmxValue = firstFader.DisplayValue;
            // With no mode selected, the plain strobe ranges are read.
            var activeCategory = SelectedMode?.Category ?? ChannelFunctionCategory.ShutterStrobe;

            var ranges = GetPresetRanges(firstFader, activeCategory);
            var consecutivePercent = 0.0;

            // Inverse of CalculateStrobeSpeedValue, joining the ranges end to end: ranges (10,20)
            // and (40,60) total 30, and DMX 45 gives (10 + 5) / 30 = 0.5. A value outside all
            // ranges leaves strobePercent as it was.
            var totalConsecutivePercent = ranges.Sum(r => r.End - r.Start);
            if (totalConsecutivePercent > 0)
            {
                foreach (var (start, end) in ranges)
                {
                    if (currentDmxValue >= start && currentDmxValue <= end)
                    {
                        var offset = currentDmxValue - start;
                        strobePercent = (consecutivePercent + offset) / totalConsecutivePercent;
                        break;
                    }

                    consecutivePercent += end - start;
                }
            }

            RaisePropertyChanged(nameof(StrobePercent));
            RaisePropertyChanged(nameof(StrobePercentDisplay));
        }
        finally
        {
            strobeModeChangeInProgress = false;
        }
    }

    private void UpdateStrobeSpeed(double percent)
    {
        // Read-back is in progress, so nothing is written.
        if (strobeModeChangeInProgress)
        {
            return;
        }

        foreach (var fixture in selectedFixtures)
        {
            var fader = FindFaderForFixture(fixture);
            if (fader != null)
            {
                // The percent is also stored as the fader's shadow value, which
                // UpdateStrobePercentFromFaders reads back on the next selection.
                FaderDispatchExtensions.DispatchFaderUpdate(fader, f => f with { ShadowValue = percent });
            }
        }

        UpdateFaderFromAttributes();
    }

    private void UpdateFaderFromAttributes()
    {
        foreach (var fixture in selectedFixtures)
        {
            var fader = FindFaderForFixture(fixture);
            if (fader == null)
            {
                continue;
            }

            var hasShutter = HasShutterPresets(fader);

            // Priority per fader: a selected mode with a percent above 0.001 and a matching preset
            // sets the speed; otherwise the closed or open preset midpoint is applied. A fader
            // without both shutter presets is left alone in the fallback cases.
            if (SelectedMode != null && StrobePercent > 0.001 && HasPresetForCategory(fader, SelectedMode.Category))
            {
                var speedValue = CalculateStrobeSpeedValue(StrobePercent, fader, SelectedMode.Category);
                fader.SetFaderValueByUserAction(speedValue);
            }
            else if (hasShutter && !IsShutterOpen)
            {
                ApplyShutterPresetValue(fader, ChannelFunctionCategory.ShutterClosed);
            }
            else if (hasShutter)
            {
                ApplyShutterPresetValue(fader, ChannelFunctionCategory.ShutterOpen);
            }
        }
    }

    /// <summary>
    /// Requires both an open and a closed preset on this one fader.
    /// </summary>
    private static bool HasShutterPresets(IFaderViewModel fader)
    {
        var presets = fader.Settings?.Metadata?.Presets;
        if (presets == null)
        {
            return false;
        }

        var hasOpen = presets.Any(p => p.Category == ChannelFunctionCategory.ShutterOpen);
        var hasClosed = presets.Any(p => p.Category == ChannelFunctionCategory.ShutterClosed);
        return hasOpen && hasClosed;
    }

    private static bool HasPresetForCategory(IFaderViewModel? fader, ChannelFunctionCategory category)
    {
        var presets = fader?.Settings?.Metadata?.Presets;
        if (presets == null)
        {
            return false;
        }

        return presets.Any(p => p.Category == category);
    }

    private static void ApplyShutterPresetValue(IFaderViewModel fader, ChannelFunctionCategory category)
    {
        // Only the first preset of the category is used, and its midpoint is sent.
        var preset = fader.Settings?.Metadata?.Presets?.FirstOrDefault(p => p.Category == category);
        if (preset != null)
        {
            fader.SetFaderValueByUserAction(preset.MidpointValue);
        }
    }

    private static double CalculateStrobeSpeedValue(
        double percent,
        IFaderViewModel fader,
        ChannelFunctionCategory category)
    {
        var ranges = GetPresetRanges(fader, category);

        if (ranges.Count == 0)
        {
            return 128.0;
        }

        // One range maps linearly: 0.5 on (128, 255) gives 191.5.
        if (ranges.Count == 1)
        {
            var range = ranges[0];
            return range.Start + (percent * (range.End - range.Start));
        }

        // Several ranges are joined end to end, skipping the gaps between them: ranges (10,20) and
        // (40,60) total 30, so 0.5 targets offset 15, which passes the first 10 and lands at 40 +
        // 5 = 45.
        var total = ranges.Sum(r => r.End - r.Start);

        if (total == 0)
        {
            return ranges[0].Start;
        }

        var targetOffset = percent * total;
        var accumulated = 0.0;

        foreach (var (start, end) in ranges)
        {
            var size = end - start;
            if (accumulated + size >= targetOffset)
            {
                var withinRange = targetOffset - accumulated;
                return start + withinRange;
            }

            accumulated += size;
        }

        // Reached only when percent is above 1, which clamps to the last range's end.
        return ranges[^1].End;
    }

    private static List<(int Start, int End)> GetPresetRanges(
        IFaderViewModel fader,
        ChannelFunctionCategory category)
    {
        // Without presets, or with none of the category, the range (128, 255) stands in, so
        // callers always get at least one range.
        var presets = fader.Settings?.Metadata?.Presets;
        if (presets == null)
        {
            return [(128, 255)];
        }

        // Ranges are sorted by start so offsets accumulate from the lowest DMX value upward.
        var ranges = presets
            .Where(p => p.Category == category)
            .OrderBy(p => p.MinValue)
            .Select(p => ((int)p.MinValue, (int)p.MaxValue))
            .ToList();

        return ranges.Count == 0
            ? [(128, 255)]
            : ranges;
    }

    /// <summary>
    /// Raises a change for computed or hand-set properties that do not go through
    /// RaiseAndSetIfChanged.
    /// </summary>
    private void RaisePropertyChanged(string propertyName)
    {
        ((IReactiveObject)this).RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
    }

    #region MIDI Learn / Delete / Clear

    public MidiZoneState MidiLow => midiLowState;

    public MidiZoneState MidiMedium => midiMediumState;

    public MidiZoneState MidiHi => midiHiState;

    private void SetupLowMidiLearnBindings() =>
        MidiControlWindowSubscriptions.Param(MidiLow, MidiMedium, MidiHi, midiLearnService, "Shutter", "Strobe", disposables);

    private void SetupDeleteBindings() =>
        MidiControlWindowSubscriptions.Preset(MidiLow, MidiMedium, MidiHi, midiLearnService, configStore, "Shutter", disposables);

    private void UpdateMidiZoneStateActionTypeName() =>
        MidiControlWindowSubscriptions.RefreshPresetDisplay(MidiLow, MidiMedium, MidiHi, configStore, "Shutter");

    private void Dispose(bool disposing)
    {
        // The disposed flag turns repeat calls into no-ops.
        if (!disposed)
        {
            if (disposing)
            {
                disposables.Dispose();
                selectedFixtures.Clear();
            }

            disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
