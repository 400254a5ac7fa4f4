/*
 * Turns one channel's presets into buttons and applies the chosen preset to the matching faders.
 * ChangeFaders keeps the relevant faders of the given fixtures. A button's command calls back into
 * OnPresetSelected, which writes that preset's midpoint to every kept fader. UpdateSelectionState
 * then marks each button whose range covers the current value. Selection is read from the first
 * kept fader only, so when faders hold different values the highlight follows that one.
 * IsAvailable is false whenever no fader matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed partial class PresetButtonGroupViewModel : ReactiveObject, IPresetButtonGroupViewModel, IDisposable
{
    private readonly List<PresetButtonViewModel> _presetButtons = [];

    private readonly CompositeDisposable _subscriptions = [];
    private readonly IProgrammerState _programmerState;
    private readonly IModeService _modeService;

    private IReadOnlyList<IFaderViewModel>? _currentFaders;
    private IEnumerable<FixturePresenter> _currentFixtures = [];
    private readonly string _channelName;
    private readonly string _name;
    private readonly IReadOnlyList<IPresetButtonViewModel> _presetButtonVmList;
    [Reactive] private bool _isAvailable;

    public PresetButtonGroupViewModel(
        IProgrammerState programmerState,
        IModeService modeService,
        string channelName,
        IReadOnlyList<ChannelPreset> presets)
    {
        _programmerState = programmerState;
        _modeService = modeService;
        _channelName = channelName;
        _name = channelName;

        // Sorted by MinValue, so the buttons are listed in ascending range order. OrderBy is
        // stable, so presets with equal MinValue keep their input order.
        foreach (ChannelPreset preset in presets.OrderBy(p => p.MinValue))
        {
            // Each button receives OnPresetSelected as its callback, and that is how a click
            // reaches this group.
            PresetButtonViewModel presetVM = new PresetButtonViewModel(preset.Name, preset.MinValue, preset.MaxValue, OnPresetSelected);
            _presetButtons.Add(presetVM);
        }
        _presetButtonVmList = _presetButtons.AsReadOnly();
    }

    public string Name => _name;
    public IReadOnlyList<IPresetButtonViewModel> Presets => _presetButtonVmList;

    /// <summary>
    /// Keeps only faders whose channel type is unknown, uncategorised or a control channel (as the
    /// misc section groups them) and whose setting name matches the channel name ignoring case;
    /// moveMode is not used here.
    /// </summary>
    public void ChangeFaders(IEnumerable<FixturePresenter> fixtures, FaderMoveMode moveMode)
    {
        _currentFixtures = fixtures;
        // Materialised into an array so the filter is not re-run on every later read. A preset
        // click and UpdateSelectionState both iterate this snapshot until the next ChangeFaders.
        _currentFaders = [.. fixtures.SelectMany(fp => fp.Faders).Where(IsFaderRelevantForPreset)];
        IsAvailable = _currentFaders.Count > 0;
        UpdateSelectionState();
    }

    private void OnPresetSelected(PresetButtonViewModel preset)
    {
        // Before ChangeFaders, or when nothing matched, a click does nothing, and the button
        // highlight is not touched either.
        if (_currentFaders is null || _currentFaders.Count == 0)
        {
            return;
        }

        foreach (IFaderViewModel? fader in _currentFaders)
        {
            if (fader is null)
            {
                continue;
            }
            ChannelTarget target = new ChannelTarget(fader.Id);
            // Entries made in Live mode are tagged Live, and every other mode is tagged Edit.
            ProgrammerEntryOrigin origin = _modeService.CurrentMode == Data.Enums.RalbenorMode.Live
                ? ProgrammerEntryOrigin.Live
                : ProgrammerEntryOrigin.Edit;

            // The value is set between MarkGrabbed and MarkReleased, so the programmer state has
            // the grab, with this value and origin, in place while the fader changes. The fader is
            // released again straight after.
            _programmerState.MarkGrabbed(target, preset.MidpointValue, origin);
            fader.SetFaderValueByUserAction(preset.MidpointValue);
            _programmerState.MarkReleased(target);
        }

        // Runs after every fader has been written, so the buttons reflect the value just applied.
        UpdateSelectionState();
    }

    private void UpdateSelectionState()
    {
        if (_currentFaders is null || _currentFaders.Count == 0)
        {
            // With no faders each button is checked against 0. A preset whose range starts at 0
            // therefore still ends up selected.
            foreach (PresetButtonViewModel presetVM in _presetButtons)
            {
                presetVM.UpdateSelection(0);
            }
            return;
        }

        IFaderViewModel? firstFader = _currentFaders.FirstOrDefault();
        if (firstFader is null)
        {
            return;
        }

        // DisplayValue is clamped to 0–255 and then rounded, e.g. 127.6 becomes 128 and 300
        // becomes 255. Math.Round rounds halves to even, so 126.5 becomes 126.
        byte currentValue = (byte)Math.Round(Math.Clamp(firstFader.DisplayValue, 0, 255));
        foreach (PresetButtonViewModel presetVM in _presetButtons)
        {
            presetVM.UpdateSelection(currentValue);
        }
    }

    public void Dispose()
    {
        _subscriptions.Dispose();
    }

    private bool IsFaderRelevantForPreset(IFaderViewModel? faderVM)
    {
        // A null fader, or one without settings, counts as Unknown. Its name is null, though, so
        // it fails the match against the non-null channel name.
        ChannelType channelType = faderVM?.Settings?.ChannelType ?? ChannelType.Unknown;
        // Faders with another attribute category are excluded, even if the name matches.
        return channelType == ChannelType.Unknown || channelType.GetCategory() is Data.Fixtures.AttributeCategory.Unknown or Data.Fixtures.AttributeCategory.Control
            ? string.Equals(faderVM?.Settings?.Name, _channelName, StringComparison.OrdinalIgnoreCase)
            : false;
    }
}
