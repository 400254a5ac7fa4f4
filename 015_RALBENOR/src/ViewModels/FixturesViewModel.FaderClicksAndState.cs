/*
 * Turns pointer presses and releases on faders in the fixtures tab into selection changes in the
 * fixture presenter cache, then mirrors the result into the main window's selected fader and its
 * lock and invert toggles. Pointer shortcuts get the first chance at each press or release, and a
 * handled shortcut ends the click early. The code also opens the VST parameter mapping dialog for
 * a set of faders, adds fixtures to the favourites list and writes that list to the preferences
 * file, sends fader-group analytics events, and tears down the view model's subscriptions. The
 * [Reactive] fields at the end hold the view-facing state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Text.Json;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Media;
using RALBENOR.Models;
using RALBENOR.Models.Universe;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace RALBENOR.ViewModels;

public partial class FixturesViewModel : RalbenorBaseViewModel, IFixturesViewModel, IRalbenorLogger, IFixturePatcher
{
    private void OnAfterMapModalOpened(string id, Show.IFaderViewModel fader, IEnumerable<IFaderViewModel> newFaders)
    {
        // ToList snapshots the ids now, so Map and Unmap act on the faders passed in when the
        // dialog opened, even if the source sequence changes later.
        var faderIds = newFaders.Select(f => f.Id).ToList();
        // The dialog reports the chosen VST parameter and range mode as they change; Map and
        // Unmap then apply or clear the mapping of every fader captured before the dialog opened
        // through the VST learn service.
        ushort vstParam = fader.EffectiveVstId;
        var useRange = false;
        Services.DialogManager.ShowMapParamsDialog(id, string.Empty, faderIds.Count,
            _ => fader.EffectiveVstId,
            MainWindowViewModel,
            () => Utils.Utils.FireAndForget(Services.VstLearnService.ApplyMappingAsync(faderIds, vstParam, useRange)),
            () => Utils.Utils.FireAndForget(Services.VstLearnService.ClearMappingAsync(faderIds)),
            (param, range) =>
            {
                // These assignments update the captured locals, and the Map callback reads
                // vstParam and useRange only when it is invoked, so it applies the last values the
                // dialog reported. Before any report it uses the fader's EffectiveVstId with range
                // off.
                vstParam = param;
                useRange = range;
            });
    }

    private void RefreshFadersDisplay(IEnumerable<Show.IFaderViewModel> faders)
    {
        // When no configuration store is registered, null is passed as the configuration.
        FaderRefresh.FromShowState(faders, Services.ConfigurationStore?.Current, Services.FixtureStore.Current.Fixtures);
    }

    private TrackedKeyboardState BuildForwardedKeyboardState()
    {
        // Pointer handlers run on the UI thread, so process-global Avalonia key flags are safe to snapshot here.
        return new TrackedKeyboardState
        {
            CommandPressed = _keyboardProvider.CommandKeyPressed,
            ShiftPressed = _keyboardProvider.ShiftKeyPressed,
            AltPressed = _keyboardProvider.AltKeyPressed,
        };
    }

    private void HandleFaderClick(Show.IFaderViewModel fader, FaderClick click)
    {
        var modifiers = click.Modifiers;
        // HasFlag is true only when every bit of PlatformKeyModifiers is present in the click's
        // modifiers.
        var controlPressed = modifiers.HasFlag(PlatformKeyModifiers);
        var shiftPressed = modifiers.HasFlag(KeyModifiers.Shift);

        // IsPress splits the click into a press phase and a release phase, and exactly one of the
        // two blocks below runs. The toggle and oscillator updates after them apply to both phases
        // unless a return exits first.
        if (click.IsPress)
        {
            // A handled shortcut still makes this fader the main window's selected fader, but it
            // skips every selection and toggle update below.
            if (MainWindowViewModel.ShortcutService?.TryExecutePointerShortcut(modifiers, TabsType.Fixtures, BuildForwardedKeyboardState(), fader) == true)
            {
                MainWindowViewModel.SelectedFader = fader;
                return;
            }

            // Only clicking on an unselected fader makes it the selected fader
            if (fader.WasSelected)
                return;

            // A shift-press with a previously selected fader adds every fader whose DmxAddress
            // lies between the two, inclusive, ordered from the previous fader toward the clicked
            // one.
            if (shiftPressed)
            {
                var previousFader = MainWindowViewModel.SelectedFader;
                if (previousFader is not null)
                {
                    var minAddress = Math.Min(previousFader.DmxAddress, fader.DmxAddress);
                    var maxAddress = Math.Max(previousFader.DmxAddress, fader.DmxAddress);
                    // Example: the previous fader is at address 10 and the clicked one at 4. The
                    // range is 4..10, and ordering by the negated address yields 10, 9, ..., 4.
                    // With no loaded show the list is empty and nothing is added.
                    var idsInRange = MainWindowViewModel.ShowManager?.LoadedShow?.Faders
                        .Where(candidate => candidate.DmxAddress >= minAddress && candidate.DmxAddress <= maxAddress)
                        .OrderBy(candidate => previousFader.DmxAddress <= fader.DmxAddress ? candidate.DmxAddress : -candidate.DmxAddress)
                        .Select(candidate => candidate.Id)
                        .ToList() ?? new List<Guid>();

                    _fixturePresenterCache?.SelectFaders(idsInRange, true);
                }
            }

            MainWindowViewModel.SelectedFader = fader;
            // With Control or Shift held, the clicked fader joins the selection; otherwise it
            // replaces the selection.
            _fixturePresenterCache?.SelectFaders(new[] { fader.Id }, controlPressed || shiftPressed);
        }

        if (!click.IsPress)
        {
            // The release also gives pointer shortcuts the first chance, and a handled one returns
            // before any selection or toggle change in this method.
            if (MainWindowViewModel.ShortcutService?.TryExecutePointerShortcut(modifiers, TabsType.Fixtures, BuildForwardedKeyboardState(), fader) == true)
                return;

            // If dragged, append to selection or if shift is pressed, add to existing selection instead of replacing
            if (click.WasDragged || shiftPressed)
            {
                _fixturePresenterCache?.SelectFaders(new[] { fader.Id }, true);
            }
            // If control is pressed and the fader WAS selected, deselect it instead of replacing the selection
            else if (controlPressed)
            {
                // A Control-release toggles the fader: it is removed if it was selected before the
                // click and added otherwise.
                if (fader.WasSelected)
                {
                    _fixturePresenterCache?.DeselectFaders(new[] { fader.Id });
                }
                else
                {
                    _fixturePresenterCache?.SelectFaders(new[] { fader.Id }, true);
                }
            }
            // Regular click replaces selection as normal, but doesn't reset if it was the only one selected.
            else
            {
                // If the fader was not selected before the click, or the cache still lists it as
                // selected, the selection becomes just this fader. A fader that was selected but
                // is missing from the cache's ids clears the whole selection.
                var isAlreadySelected = _fixturePresenterCache?.SelectedFaderIds.Any(id => id == fader.Id) == true;
                if (!fader.WasSelected || isAlreadySelected)
                    _fixturePresenterCache?.SelectFaders(new[] { fader.Id }, false);
                else
                    _fixturePresenterCache?.ClearSelection();
            }

            // The per-fader shift refresh of the other version is gone: current faders keep no
            // shift state (IFaderViewModel has none).
        }

        // The fader's selection is read after the cache has been updated, so the lock and invert
        // toggles follow the clicked fader, or both switch off when the fader ended up unselected.
        if (fader.IsSelected)
        {
            MainWindowViewModel.SelectedFader = fader;
            MainWindowViewModel.Toggles[ToggleInstance.IsLocked].Enabled = fader.IsLocked;
            MainWindowViewModel.Toggles[ToggleInstance.Invert].Enabled = fader.Inverted;
        }
        else
        {
            MainWindowViewModel.SelectedFader = null;

            MainWindowViewModel.Toggles[ToggleInstance.IsLocked].Enabled = false;
            MainWindowViewModel.Toggles[ToggleInstance.Invert].Enabled = false;
        }

        // Every click that gets this far clears the group selection of the currently selected
        // program, if there is one, and resets OscillationType to 0.
        var selectedOscillator = MainWindowViewModel.ProgramViewModel?.SelectedBank?.SelectedProgram;
        if (selectedOscillator != null)
            selectedOscillator.GroupManager.Selected = null;

        MainWindowViewModel.OscillationType = 0;
    }

    private void OnAddToFavourite(Node node)
    {
        // A node with no cached fixture is ignored, with no logging and nothing persisted.
        var fixture = GetFixtureFromCache(node.Id);
        if (fixture is not null)
        {
            Serilog.Log.Debug($"OnAddToFavourite({fixture.InstanceId}, " +
                              $"0, {fixture.FixtureName}, {fixture.Mode}, {fixture.Manufacturer})");

            // Check if already in favorites
            if (Favourites.Any(f => f.InstanceId == fixture.InstanceId))
                return;

            node.IsFavourite = true;
            fixture.IsFavourite = true;
            // The node and the fixture are both flagged before the fixture joins Favourites. The
            // click handler is attached once per addition, since duplicates have already returned
            // above.
            Favourites.Add(fixture);

            // Subscribe to click
            fixture.OnClick += OnFavouriteClick;

            // Persist
            var preferences = MainWindowViewModel.Preferences;
            // The whole favourites list is rebuilt from Favourites each time rather than appended
            // to, and the file save and RebuildFavouriteGroups follow.
            if (preferences is not null)
                preferences.Favourites = Favourites
                    .Select(f => f.ToFavouriteEntry())
                    .ToList();
            SettingsFileService.Save(MainWindowViewModel.Preferences, AppConstraints.PreferencesPath);
            RebuildFavouriteGroups();
        }
    }

    private FixturePresenter? FindPresenterForFader(Show.IFaderViewModel fader)
    {
        // Only presenters whose faders are materialized are searched, so a fader that belongs to
        // an unmaterialized presenter yields null, as does a missing cache.
        return _fixturePresenterCache?.Presenters.Values.FirstOrDefault(presenter => presenter.AreFadersMaterialized && presenter.Faders.Any(f => f.Id == fader.Id));
    }

    public override void Dispose()
    {
        // The selection handler, the frame registration and the store, bank and output
        // subscriptions are released before base.Dispose, and the fader and per-fixture
        // subscriptions after it.
        if (_fixturePresenterCache is not null)
            _fixturePresenterCache.SelectionChanged -= OnCacheSelectionChanged;

        // Setting the field to null after disposing it means a repeated Dispose skips this
        // registration.
        selectionEffectRegistration?.Dispose();
        selectionEffectRegistration = null;
        _fixtureStoreSubscription?.Dispose();
        bankProgramChangingSubscription.Dispose();
        fpsSubscription?.Dispose();
        _networkOutputSender?.Dispose();
        GC.SuppressFinalize(this);
        // Dispose ViewModel and then any remaining disposables
        base.Dispose();
        UnsubscribeFromAllTheFaders();

        // Each per-fixture subscription is disposed before the dictionary is cleared, so none
        // remains live.
        foreach (var kvp in fixtureSubscriptions)
        {
            kvp.Value.Dispose();
        }
        fixtureSubscriptions.Clear();
    }

    /// <summary>
    /// Analytics events for fader group edits (add to / remove from).
    /// </summary>
    private static void TrackFaderGroupEvent(AnalyticsEventDef eventDef, string groupId, Dictionary<string, object?>? props = null)
    {
        try
        {
            // Caller props are copied after page and group, so a props entry with either key
            // overrides it. For example, props {"group": "b"} with groupId "a" sends group b.
            var payload = new Dictionary<string, object?> { ["page"] = "fixtures", ["group"] = groupId };
            if (props != null)
                foreach (var kv in props)
                    payload[kv.Key] = kv.Value;
            // Any exception from resolving the analytics service or from tracking is caught and
            // discarded, so a failed event never propagates to the caller.
            App.Services.GetRequiredService<IAnalyticsService>().Track(eventDef, payload);
        }
        catch { }
    }

    /// <summary>
    /// Each [Reactive] field gets a generated property that raises change notifications for the
    /// view to bind to.
    /// </summary>
    [Reactive]
    private IEnumerable<FixturesUniverseDescription> _universes;

    [Reactive]
    private FixturesUniverseDescription _selectedUniverse;

    [Reactive]
    private bool _devicesViewVisible;

    [Reactive]
    private bool _fixturesViewVisible;

    [Reactive]
    private string _fixtureDisplayName;

    [Reactive]
    private string _fixtureAddressDisplay;

    [Reactive]
    private bool _isCustomFixture;

    [Reactive]
    private bool _hasSelectedFixture;

    [Reactive]
    private IReadOnlyList<FixtureChannelItemViewModel> _channelItems;

    [Reactive]
    private int _duplicateAmount;

    [Reactive]
    private string _duplicateFixtureDisplayName;

    [Reactive]
    private bool _showManufacturesLicenseTip;

    [Reactive]
    private bool _allowCustomFixturesEdit;

    [Reactive]
    private bool _isFixturesInfoVisible;

    [Reactive]
    private bool _isSwitchDisplayModeLeftEnabled;

    [Reactive]
    private bool _isSwitchDisplayModeRightEnabled;

    /// <summary>
    /// The scale starts at the panel's default rather than at zero.
    /// </summary>
    [Reactive]
    private double _faderScale = RALBENOR.Avalonia.FixturePanelMetrics.DefaultFaderScale;

    [Reactive]
    private string _searchTitle;

    [Reactive]
    private string _searchToolTip;

    [Reactive]
    private string _nameFilter;

    [Reactive]
    private string _displayModeTitle;

    [Reactive]
    private FixturesControlDisplayMode _currentDisplayMode;

    [Reactive]
    private FixturePresenter _selectedFavouriteFixture;

    /// <summary>
    /// These collections start empty rather than null, so bindings and Add calls, such as the one
    /// in OnAddToFavourite, work before any load.
    /// </summary>
    [Reactive]
    private ObservableCollection<DmxAddressMappingViewModel> _mappings = [];

    [Reactive]
    private ObservableCollection<FixturePresenter> _favourites = [];

    [Reactive]
    private ObservableCollection<FavouriteManufacturerGroup> _favouritesByManufacturer = [];

    [Reactive]
    private bool _canMakeNewFixtureFromSelectedDmxMappings;

    [Reactive]
    private string _selectedNodePath;

    /// <summary>
    /// Because the field is static, one dictionary keyed by int is shared by every
    /// FixturesViewModel instance.
    /// </summary>
    private static readonly Dictionary<int, FixturePresenter> _selectionWorkArea =
        new Dictionary<int, FixturePresenter>();
}
