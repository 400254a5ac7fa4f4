/*
 * Drives the iris channels of a set of fixtures from one fader, optionally in an effect mode
 * offered by their presets. ChangeFaders takes a fixture set, rebuilds the mode list, loads the
 * starting position and refreshes the MIDI zones. With no mode selected, the position lives in
 * irisPercent and is sent as a DMX value plus a ShadowValue to each fixture's iris fader. With a
 * mode selected, it lives in effectModePercent and only moves the DMX value within that mode's
 * preset ranges. The stored ShadowValue lets the plain iris position be restored when the mode is
 * turned off.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Mutations;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// ViewModel für Iris/Beam-Effekte (Open/Close Pulse, Random).
/// Unterstützt alle effektfähigen Modi aus Preset-Definition.
/// </summary>
public sealed partial class IrisAttributeViewModel : ReactiveObject, IIrisAttributeViewModel, IDisposable
{
    private sealed record IrisEffectModeDefinition(
        ChannelFunctionCategory Category,
        string LocalizationKey);

    /// <summary>
    /// This order sets the order of AvailableModes. An entry is offered only when some iris fader
    /// has a preset of its category, and its key is resolved through localization.
    /// </summary>
    private static readonly IrisEffectModeDefinition[] EffectModeDefinitions =
    [
        new(ChannelFunctionCategory.IrisCloseToOpen, "AttributeModePulseOpen"),
        new(ChannelFunctionCategory.IrisOpenToClose, "AttributeModePulseClose"),
        new(ChannelFunctionCategory.IrisRandom, "AttributeModeRandom")
    ];

    private readonly ObservableCollection<IrisModeOption> _availableModes = [];
    private readonly ReadOnlyObservableCollection<IrisModeOption> _availableModesView;

    [Reactive]
    private bool isAvailable;

    [Reactive]
    private bool hasEffectModes;

    /// <summary>
    /// Null means plain iris control. The selection decides which of the two positions below
    /// FaderPercentDisplay shows and sends.
    /// </summary>
    private IrisModeOption? selectedMode;

    private readonly ICommand selectModeCommand;

    /// <summary>
    /// Both positions are fractions from 0 to 1. Each keeps its value while the other is in use.
    /// </summary>
    private double irisPercent;
    private double effectModePercent;

    public ReadOnlyObservableCollection<IrisModeOption> AvailableModes => _availableModesView;

    public IrisModeOption? SelectedMode
    {
        get => selectedMode;
        private set
        {
            if (selectedMode == value)
                return;

            this.RaiseAndSetIfChanged(ref selectedMode, value);
            // FaderLabel depends on the selection, so its change is raised by hand.
            RaisePropertyChanged(nameof(FaderLabel));
        }
    }

    public string FaderLabel => SelectedMode?.Name ?? localization.FindLocalizedStringOrReturnTheKey("AttributeIris");

    public ICommand SelectModeCommand => selectModeCommand;

    /// <summary>
    /// X: Iris
    /// </summary>
    public double IrisPercent
    {
        get => irisPercent;
        set
        {
            // Changes under 0.001 are ignored. With no mode selected, the value is also sent to
            // the fixtures.
            if (Math.Abs(irisPercent - value) < 0.001)
                return;

            this.RaiseAndSetIfChanged(ref irisPercent, value);
            // While a mode is selected, the new value is only stored and raised; nothing is sent
            // to the fixtures.
            if (SelectedMode is null)
            {
                RaisePropertyChanged(nameof(FaderPercentDisplay));
                UpdateAllFaderValues(value);
            }
        }
    }

    /// <summary>
    /// Y: Effect Position (bzw. Iris wenn kein Effekt = "INFO")
    /// </summary>
    public double FaderPercentDisplay
    {
        // Shows the active position on a 0–100 scale; for example, effectModePercent 0.42 shows 42
        // when a mode is selected.
        get => (SelectedMode is not null ? effectModePercent : irisPercent) * 100;
        set
        {
            // Input is scaled back to 0–1 and clamped, so 150 becomes 1.0 and -5 becomes 0.0.
            // Changes of 0.001 or less are dropped.
            var normalizedValue = Math.Clamp(value / 100, 0.0, 1.0);
            if (SelectedMode is not null)
            {
                // In a mode only the DMX value moves; the saved ShadowValue keeps the plain iris
                // position.
                if (Math.Abs(effectModePercent - normalizedValue) > 0.001)
                {
                    effectModePercent = normalizedValue;
                    RaisePropertyChanged(nameof(FaderPercentDisplay));
                    UpdateEffectPositionOnly(normalizedValue);
                }
            }
            else if (Math.Abs(irisPercent - normalizedValue) > 0.001)
            {
                // Both properties share irisPercent, so both are raised before the value and its
                // ShadowValue are sent.
                irisPercent = normalizedValue;
                RaisePropertyChanged(nameof(IrisPercent));
                RaisePropertyChanged(nameof(FaderPercentDisplay));
                UpdateAllFaderValues(normalizedValue);
            }
        }
    }

    public void ChangeFaders(IEnumerable<FixturePresenter> fixtures, FaderMoveMode moveMode)
    {
        // UpdateModes and LoadCurrentValues read this list, so it must be assigned before they
        // run.
        this.fixtures = fixtures.ToList();

        UpdateModes();
        LoadCurrentValues();
        UpdateMidiZones();
    }

    /// <summary>
    /// Prüft und aktiviert verfügbare Modi basierend auf Fixture-Presets.
    /// </summary>
    private void UpdateModes()
    {
        // With no fixtures, or with no iris fader at all, the control is switched off and any
        // selection is dropped.
        if (fixtures.Count == 0)
        {
            IsAvailable = false;
            HasEffectModes = false;
            _availableModes.Clear();
            SelectedMode = null;
            return;
        }

        var hasIrisFixture = fixtures.Any(f => f.Faders.Any(IsIrisFunction));
        if (!hasIrisFixture)
        {
            IsAvailable = false;
            HasEffectModes = false;
            _availableModes.Clear();
            SelectedMode = null;
            return;
        }

        // The old category is kept because the option objects are rebuilt below. A new option with
        // the same category is selected again, otherwise the selection is cleared. For example, if
        // Random was selected and the new fixtures offer only pulse modes, SelectedMode becomes
        // null.
        var previousCategory = SelectedMode?.Category;
        _availableModes.Clear();

        foreach (var (category, key) in EffectModeDefinitions)
        {
            // Calls the instance overload, which asks whether any iris fader across all fixtures
            // has a preset of this category.
            if (!HasModeAvailable(category))
                continue;

            _availableModes.Add(new IrisModeOption
            {
                Name = localization.FindLocalizedStringOrReturnTheKey(key),
                Category = category
            });
        }

        HasEffectModes = _availableModes.Count > 0;
        if (previousCategory.HasValue)
        {
            var restoredMode = _availableModes.FirstOrDefault(m => m.Category == previousCategory.Value);
            if (restoredMode is not null)
            {
                restoredMode.IsSelected = true;
                SelectedMode = restoredMode;
            }
            else
            {
                SelectedMode = null;
            }
        }

        IsAvailable = true;
    }

    private void SelectMode(IrisModeOption mode)
    {
        // Choosing the selected mode again turns it off and restores the saved plain iris value on
        // every fixture.
        if (SelectedMode == mode)
        {
            // Toggle: Already selected → deactivate
            mode.IsSelected = false;
            SelectedMode = null;

            RemoveEffectModeState();
        }
        else
        {
            // Activate new mode
            if (SelectedMode is null)
            {
                SetSelectedModePreset();
            }

            if (SelectedMode is not null)
                SelectedMode.IsSelected = false;

            mode.IsSelected = true;
            SelectedMode = mode;
        }

        // The display switches between the two positions, so it is raised before the values are
        // sent again.
        RaisePropertyChanged(nameof(FaderPercentDisplay));
        ReapplyCurrentSelection();
    }

    private void LoadCurrentValues()
    {
        // While isLoading is set, UpdateAllFaderValues and UpdateEffectPositionOnly return at
        // once, so loading only sets fields and raises changes. The finally block clears the flag
        // on every exit path.
        isLoading = true;
        try
        {
            var firstFixtureVm = fixtures
                .Select(GetFunctionFader)
                .Where(f => f != null)
                .ToList();

            if (firstFixtureVm.Count == 0)
            {
                RaisePropertyChanged(nameof(IrisPercent));
                RaisePropertyChanged(nameof(FaderPercentDisplay));
                return;
            }
            // Only the first fixture with an iris fader is read, and its values stand for the
            // whole set.
            var firstFixtureVmSingle = firstFixtureVm.First()!;

            // Lade gespeicherten ShadowValue aus dem ConfigStore
            var configStore = firstFixtureVmSingle.ConfigStore;
            // A stored ShadowValue takes precedence over the live DMX value because it already
            // holds the plain iris position as a fraction.
            if (configStore is not null)
            {
                var irisFaderState = configStore.Current.ActiveFaders
                    .FirstOrDefault(f => f.Id == firstFixtureVmSingle.Id);

                var storedValue = irisFaderState?.ShadowValue;
                if (storedValue is not null)
                {
                    irisPercent = storedValue.Value;
                    RaisePropertyChanged(nameof(IrisPercent));
                    RaisePropertyChanged(nameof(FaderPercentDisplay));
                    return;
                }
            }

            // Otherwise the DMX value is mapped back through the same ranges CalculateDmxPercent
            // uses. For example, with ranges (0, 50) and (100, 150), the value 125 lies in the
            // second range: 50 + 25 = 75 of a total 100, so irisPercent is 0.75. A value outside
            // every range, such as 75, leaves irisPercent unchanged.
            var irisValue = firstFixtureVmSingle.DisplayValue;

            // Reverse-calculate IrisPercent aus DMX-Bereichen
            var ranges = GetIrisRanges(firstFixtureVmSingle);
            var totalRange = ranges.Sum(r => r.Max - r.Min);

            if (totalRange > 0)
            {
                double accumulatedRange = 0;
                foreach (var range in ranges)
                {
                    if (irisValue >= range.Min && irisValue <= range.Max)
                    {
                        var rangePosition = irisValue - range.Min;
                        var totalPosition = accumulatedRange + rangePosition;
                        irisPercent = totalPosition / totalRange;
                        break;
                    }

                    accumulatedRange += range.Max - range.Min;
                }
            }

            RaisePropertyChanged(nameof(IrisPercent));
            RaisePropertyChanged(nameof(FaderPercentDisplay));
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Stellt den gespeicherten Iris-Wert wieder her und sendet ihn an alle Fixtures.
    /// </summary>
    private void RemoveEffectModeState()
    {
        // Each fixture's stored ShadowValue overwrites irisPercent in turn, so the last fixture
        // that has one decides the restored value. Faders without a config store are skipped.
        foreach (var fixture in fixtures)
        {
            var functionFader = GetFunctionFader(fixture);
            var faderConfigStore = functionFader?.ConfigStore;
            if (faderConfigStore is null)
                continue;

            var storedValue = faderConfigStore.Current.ActiveFaders
                .FirstOrDefault(f => f.Id == functionFader!.Id)?.ShadowValue;
            if (storedValue is not null)
                irisPercent = storedValue.Value;
        }

        // Sending the restored value moves the fixtures from the mode's range back into the plain
        // iris range and saves the ShadowValue again.
        UpdateAllFaderValues(irisPercent);
        RaisePropertyChanged(nameof(IrisPercent));
        RaisePropertyChanged(nameof(FaderPercentDisplay));
    }

    /// <summary>
    /// Speichert den aktuellen Iris-Wert als ShadowValue, bevor ein Modus aktiviert wird.
    /// </summary>
    private void SetSelectedModePreset()
    {
        foreach (var fixture in fixtures)
        {
            var functionFader = GetFunctionFader(fixture);
            if (functionFader is null)
                continue;

            // RemoveModeState writes irisPercent into the fader state's ShadowValue.
            functionFader.DispatchFaderUpdate(RemoveModeState);
        }
    }

    /// <summary>
    /// Setzt den Iris-Wert (ohne Effekt-Modus) auf allen Fixtures und speichert ihn als ShadowValue.
    /// </summary>
    private void UpdateAllFaderValues(double newPercent)
    {
        if (isLoading)
            return;

        foreach (var fixture in fixtures)
        {
            var functionFader = GetFunctionFader(fixture);
            if (functionFader is null)
                continue;

            // No category is passed, so the value maps onto the fader's Iris presets or onto the
            // full 0–255 span.
            var dmxPercent = CalculateDmxPercent(newPercent, functionFader);

            functionFader.SetFaderValueByUserAction(dmxPercent);
            // The fraction is saved next to the DMX value so that LoadCurrentValues and
            // RemoveEffectModeState can recover it later.
            functionFader.DispatchFaderUpdate(state => state with
            {
                ShadowValue = newPercent
            });
        }
    }

    /// <summary>
    /// Aktualisiert NUR die Effekt-Position bei aktivem Modus.
    /// Setzt effectModeState NICHT neu sondern nur die Position!
    /// </summary>
    private void UpdateEffectPositionOnly(double positionValue)
    {
        if (isLoading || SelectedMode is null)
            return;

        foreach (var fixture in fixtures)
        {
            var functionFader = GetFunctionFader(fixture);
            // A fixture whose iris fader has no preset of the selected category is left untouched,
            // with no fallback to the full range.
            if (functionFader is null || !HasModeAvailable(functionFader, SelectedMode.Category))
                continue;

            var dmxPercent = CalculateDmxPercent(
                positionValue,
                functionFader,
                SelectedMode.Category);

            // Setze nur den DMX-Wert
            functionFader.SetFaderValueByUserAction(dmxPercent);
        }
    }

    /// <summary>
    /// Aktualisiert Buffer von allen Fixtures mit aktueller Einstellung.
    /// Verwendet irisPercent wenn Info-Modus aktiv, sonst effectModePercent.
    /// </summary>
    private void ReapplyCurrentSelection()
    {
        // A selected mode whose position is at or below 0.001 is handled like plain control, and
        // the iris value is sent instead.
        if (SelectedMode is null || effectModePercent <= 0.001)
        {
            UpdateAllFaderValues(irisPercent);
            return;
        }

        UpdateEffectPositionOnly(effectModePercent);
    }

    private bool HasModeAvailable(ChannelFunctionCategory category) =>
        fixtures.Any(f => f.Faders.Any(fader => IsIrisFunction(fader) && HasModeAvailable(fader, category)));

    /// <summary>
    /// Raises PropertyChanged through ReactiveUI for members whose backing fields are set directly.
    /// </summary>
    private void RaisePropertyChanged(string propertyName) =>
        ((IReactiveObject)this).RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));

    #region IDisposable

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposing the collection ends the MIDI learn subscriptions the constructor registered.
    /// Repeated calls return early.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposed)
            return;

        if (disposing)
        {
            disposables.Dispose();
            fixtures.Clear();
        }

        disposed = true;
    }

    #endregion
}
