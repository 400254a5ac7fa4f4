/*
 * Drives the LED mapping page's scene list, fixture-group list, playback toggle, preview settings,
 * point-selection readout and point arrangers, and it talks to the render engine whenever one
 * exists. Fixture changes drop the per-fixture subscriptions, snapshot the scene knob values by
 * name, then re-sync presenters and rebuild the group list from the fixture store. A change in the
 * set of selected pixels recomputes the mapping readout and resets the arrangement to None.
 * Picking an arrangement builds the matching arranger view model and runs the arrange command at
 * once. Preview options go to the render engine when it is present, and they are always saved to
 * the app settings and reported to analytics.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DynamicData;
using RALBENOR.Data.Enums;
using RALBENOR.Data.ViewModels;
using RALBENOR.Data.Extensions;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Models;
using RALBENOR.Models.Enums;
using RALBENOR.Models.LedMapping;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Outputs;
using RALBENOR.Services;
using RALBENOR.Services.LedMapping;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Dialogs;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using Splat;

namespace RALBENOR.ViewModels;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel,
    ILedMappingPageViewModel,
    IAddStripAssistant,
    IGroupMultiSelectActions,
    IShowSessionParticipant
{
    /// <summary>
    /// Nothing is cleared first, so each call appends to _scenes and _sceneTiles; both get one
    /// entry per video scene in the same loop, which keeps their positions paired.
    /// </summary>
    private void LoadScenesFromShow(IShowViewModel show)
    {
        foreach (ISceneDescription scene in GetVideoScenes(show))
        {
            _scenes.Add(scene);
            _sceneTiles.Add(NewSceneTileViewModel(CreateSceneTileViewModel(scene, null)));
        }
    }

    /// <summary>
    /// The change set is never read: the list is rebuilt in full from the fixture store's group
    /// records, in the store's order, so passing null (as OnFixturesChanged does) works.
    /// </summary>
    public void OnFixturesLogicalGroupsChanged(IChangeSet<IFixturesLogicalGroupViewModel> changes)
    {
        IReadOnlyCollection<FixtureGroupRecord> groupRecords = Services.FixtureStore.GetAllGroups();
        // ToDictionary throws if the fixture manager holds two groups with the same id.
        Dictionary<Guid, IFixturesLogicalGroupViewModel> existingById =
            MainWindowViewModel.FixtureManagerGroups.ToDictionary(group => group.Id);
        // Group view models are the fixture manager's, reused by id, so selection state on
        // existing groups survives a rebuild; a stored group the manager has no view model for yet
        // is left out until it has one.
        IList<IFixturesLogicalGroupViewModel> groups = groupRecords
            .Where(record => existingById.ContainsKey(record.Id))
            .Select(record => existingById[record.Id])
            .Where(group => string.IsNullOrEmpty(_fixtureGroupFilter)
                            || group.Name.Contains(_fixtureGroupFilter, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        // Old subscriptions go before new ones are made, so a group dropped by the name filter
        // stops reporting and a kept group is not subscribed twice.
        _logicalGroupSelectionSubscriptions.Dispose();
        _logicalGroupSelectionSubscriptions = new CompositeDisposable();

        foreach (IFixturesLogicalGroupViewModel group in groups)
        {
            // WhenAnyValue emits the current value on subscribe, so every rebuild pulses the
            // selection-changed subject once per listed group straight away.
            group.WhenAnyValue(g => g.IsSelected)
                .Subscribe(OnFixturesLogicalGroupSelectionChanged)
                .DisposeWith(_logicalGroupSelectionSubscriptions);
        }

        // Each listed group is paired with the shared LED pixel store to give the rows exposed as
        // FixtureLogicalGroupsWithPoints.
        List<FixtureLogicalGroupWithPoints> groupsWithPoints = groups
            .AsEnumerable()
            .Select(group => new FixtureLogicalGroupWithPoints(group, Services.LedPixelStore))
            .ToArray()
            .Where(groupWithPoints => groupWithPoints != null)
            .ToList();

        // ReplaceRange swaps the whole list in one step, and the property is raised by name so
        // bindings to the derived view re-read it.
        _fixtureLogicalGroups.ReplaceRange(groupsWithPoints);
        this.RaisePropertyChanged(nameof(FixtureLogicalGroupsWithPoints));
    }

    /// <summary>
    /// The flag is ignored; the subject only signals that some selection changed, and listeners
    /// must re-query which groups are selected.
    /// </summary>
    public void OnFixturesLogicalGroupSelectionChanged(bool isSelected = false)
    {
        _logicalGroupSelectionChanged.OnNext(Unit.Default);
    }

    /// <summary>
    /// Lazy: the filter runs when the result is enumerated, so it reflects ledMappedFixtures and
    /// the group's Fixtures at that moment; order follows ledMappedFixtures.
    /// </summary>
    public IEnumerable<object> GetGroupFixtures(IFixturesLogicalGroupViewModel logicalGroup)
    {
        return ledMappedFixtures
            .Where(pair => logicalGroup.Fixtures.Contains(pair.Key))
            .Select(pair => pair.Value);
    }

    /// <summary>
    /// Returns null unless exactly one group is selected; with two selected groups, selected.Length
    /// is 2 and the result stays null.
    /// </summary>
    public IFixturesLogicalGroupViewModel GetOnlyOneFixtureLogicalGroupSelected()
    {
        IFixturesLogicalGroupViewModel result = null;
        IFixturesLogicalGroupViewModel[] selected = GetSelectedFixtureLogicalGroups().ToArray();
        if (selected.Length == 1)
        {
            result = selected.SafeElementAt(0);
        }

        return result;
    }

    /// <summary>
    /// Reads the loaded show's Groups, not the filtered page list, so a selected group hidden by
    /// the name filter still counts; with no show it yields nothing.
    /// </summary>
    public IEnumerable<IFixturesLogicalGroupViewModel> GetSelectedFixtureLogicalGroups()
    {
        IShowViewModel loadedShow = MainWindowViewModel.ShowManager?.LoadedShow;
        IEnumerable<IFixturesLogicalGroupViewModel> selected = Array.Empty<IFixturesLogicalGroupViewModel>();
        if (loadedShow != null)
        {
            selected = loadedShow.Groups.Where(group => group.IsSelected);
        }

        return selected;
    }

    public ICommand PlayPauseCommand => _togglePlaybackCommand;

    /// <summary>
    /// Needs a render engine and an active CanvasViewModel with a render id, otherwise it does
    /// nothing.
    /// </summary>
    private void TogglePlayPause()
    {
        if (_renderEngine == null || ActiveCanvas is not CanvasViewModel canvas)
        {
            return;
        }

        string canvasId = canvas.RenderCanvasId;
        if (canvasId == null)
        {
            return;
        }

        // Only ManualPause counts as paused; any other mode switches to ManualPause. From
        // ManualPause: wasPaused is true, the mode becomes ManualPlay, IsPaused becomes false and
        // UpdatePlayPause(true) shows Stop.
        bool wasPaused = _renderEngine.GetCanvasPlaybackMode(canvasId) == PlaybackMode.ManualPause;
        PlaybackMode newMode = wasPaused ? PlaybackMode.ManualPlay : PlaybackMode.ManualPause;
        _renderEngine.SetCanvasPlaybackMode(canvasId, newMode);
        canvas.IsPaused = !wasPaused;
        UpdatePlayPause(wasPaused);
    }

    /// <summary>
    /// True shows the localized "Stop" text and StopIcon, false shows "Play" and PlayIcon; a
    /// missing translation falls back to the key itself.
    /// </summary>
    public void UpdatePlayPause(bool isPlaying)
    {
        IsPlaying = isPlaying;
        PlayPauseText = isPlaying
            ? Localization.FindLocalizedStringOrReturnTheKey("Stop")
            : Localization.FindLocalizedStringOrReturnTheKey("Play");
        PlayPauseIcon = isPlaying ? StopIcon : PlayIcon;
    }

    public static IReadOnlyList<PreviewResolutionOption> PreviewResolutionOptions => _previewResolutionOptions;

    // "High", 1920 × 1080: the preferences' default preview size.
    public static PreviewResolutionOption DefaultPreviewResolution => _previewResolutionOptions[2];

    public bool MergeCanvases
    {
        get => _mergeCanvases;
        set
        {
            // The early return keeps an unchanged value from being saved again or reported twice
            // to analytics.
            if (value == _mergeCanvases)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _mergeCanvases, value, nameof(MergeCanvases));
            try
            {
                // With no engine this is skipped; an engine failure is only logged, and the
                // setting is still saved and reported below.
                _renderEngine?.SetPreviewMergeCanvases(value);
            }
            catch (Exception ex)
            {
                UiLogger?.LogException(ex);
            }

            MainWindowViewModel.AppSettings.PreviewMergeCanvases = value;
            ReportLedMappingEvent(AnalyticsEvents.MergeCanvasesToggled, "canvas_settings", new Dictionary<string, object>
            {
                ["enabled"] = value
            });
        }
    }

    public PreviewResolutionOption SelectedPreviewResolution
    {
        get => _selectedPreviewResolution;
        set
        {
            // An equal option returns early, so re-selecting the current resolution neither
            // re-applies it nor logs an analytics event.
            if (value == _selectedPreviewResolution)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _selectedPreviewResolution, value, nameof(SelectedPreviewResolution));
            // May do nothing without an engine or active canvas, but the choice is still saved,
            // and CreateRenderConfiguration picks it up for a later engine.
            ApplyPreviewResolution(value);
            MainWindowViewModel.AppSettings.PreviewResolutionWidth = value.Width;
            MainWindowViewModel.AppSettings.PreviewResolutionHeight = value.Height;
            ReportLedMappingEvent(AnalyticsEvents.PreviewResolutionChanged, "canvas_settings", new Dictionary<string, object>
            {
                ["width"] = value.Width,
                ["height"] = value.Height
            });
        }
    }

    /// <summary>
    /// Skips silently when there is no engine, the active canvas is not a CanvasViewModel, or it
    /// has no render id; engine errors are logged and swallowed.
    /// </summary>
    private void ApplyPreviewResolution(PreviewResolutionOption option)
    {
        if (_renderEngine == null)
        {
            return;
        }

        if (ActiveCanvas is not CanvasViewModel canvas)
        {
            return;
        }

        if (string.IsNullOrEmpty(canvas.RenderCanvasId))
        {
            return;
        }

        try
        {
            _renderEngine.SetPreviewResolution(option.Width, option.Height);
            UiLogger?.LogInfo($"Preview resolution set to {option.Label} ({option.Width}x{option.Height})");
        }
        catch (Exception ex)
        {
            UiLogger?.LogException(ex);
        }
    }

    /// <summary>
    /// Built from the current preview selection, so 1920 × 1080 in the preferences gives a 1920 ×
    /// 1080 configuration; the frame rate is fixed at 60.
    /// </summary>
    private RenderConfiguration CreateRenderConfiguration()
    {
        return new RenderConfiguration
        {
            Width = _selectedPreviewResolution.Width,
            Height = _selectedPreviewResolution.Height,
            TargetFps = 60
        };
    }

    public AvaloniaPreviewOutput PreviewOutput => _renderEngine?.PreviewOutput;

    /// <summary>
    /// A plain callback slot with no change notification; whoever sets it last replaces the earlier
    /// handler.
    /// </summary>
    public Action<WriteableBitmap> OnPreviewFrameReady
    {
        get => _onPreviewFrameReady;
        set => _onPreviewFrameReady = value;
    }

    public long PreviewFrameVersion
    {
        get => _previewFrameVersion;
        // Raises PropertyChanged only when the number actually changes, so bindings can watch it
        // to know a new frame exists.
        private set => this.RaiseAndSetIfChanged(ref _previewFrameVersion, value, nameof(PreviewFrameVersion));
    }

    public bool ExternalDisplayEnabled
    {
        get => false;
        set { }
    }

    public MonitorInfo SelectedExternalMonitor
    {
        get => _selectedExternalMonitor;
        set => this.RaiseAndSetIfChanged(ref _selectedExternalMonitor, value, nameof(SelectedExternalMonitor));
    }

    public ObservableCollection<ExternalDisplayItemViewModel> ExternalDisplayItems => _externalDisplays;

    /// <summary>
    /// The readout is empty when there is no render projection or the presenter cache is not an
    /// ISelectionView, which also disables lock and map below.
    /// </summary>
    public void OnLedPointsSelectedChanged(Unit unit = default)
    {
        LedPixelStore store = Services.LedPixelStore;
        _readout = _renderProjection == null || _fixturePresenterCache is not ISelectionView selection
            ? MappingReadout.Empty
            : MappingReadout.Compute(store, selection, GetPixelIndex, fixtureId => GetFixtureAddressRange(fixtureId));

        bool hasSelection = _readout.SelectedCount > 0;
        IsSelectedPointsLockedEnabled = hasSelection;
        IsMapUnmapEnabled = hasSelection;
        // These depend on the new readout, so they are raised by name after it is stored.
        this.RaisePropertyChanged(nameof(IsSelectedPointsLocked));
        this.RaisePropertyChanged(nameof(LockButtonText));
        this.RaisePropertyChanged(nameof(LockButtonIcon));
        this.RaisePropertyChanged(nameof(IsSelectedPointsMapped));
        this.RaisePropertyChanged(nameof(MapButtonText));
        this.RaisePropertyChanged(nameof(MapButtonIcon));

        HashSet<int> selectedIndices = new HashSet<int>();
        // Scans every pixel in the shared store; the set of selected indices is what decides
        // whether the selection really changed.
        for (int i = 0; i < store.Count; i++)
        {
            if (store.Pixels[i].IsSelected)
            {
                selectedIndices.Add(i);
            }
        }

        // Same indices in any order count as unchanged: {3,4} followed by {4,3} keeps the
        // arrangement, while {3,4,5} resets it.
        bool selectionChanged = !selectedIndices.SetEquals(_selectedPixelIndices);
        _selectedPixelIndices = selectedIndices;
        if (selectionChanged)
        {
            // Assigning null first makes the None assignment a real change even when None was
            // already chosen, so RaiseAndSetIfChanged raises it again for the new selection.
            SelectedArrangeAsOption = null;
            SelectedArrangeAsOption = ArrangeAsOptions?.FirstOrDefault(
                option => option.InitialValue == RALBENOR.Models.Enums.ArrangeAsOptions.None);
        }

        ApplyMappingReadout(_readout);
        UpdateCanUngroupSelectedFixtures();
        NotifyFixtureCardsSelectionChanged();
        this.RaisePropertyChanged(nameof(SelectUnselectAllFixturesText));
    }

    public void ResetSelectionForLogicalGroupsIfTheirPointsNotSelected()
    {
    }

    /// <summary>
    /// Ellipse maps to PathType.Circle and None to a move arranger; any other enum value throws
    /// ArgumentOutOfRangeException, and a null option clears the arranger.
    /// </summary>
    public void OnSelectedArrangeAsOptionChanged(LocalizedValue<ArrangeAsOptions> selectedArrangeAsOption)
    {
        IPointArrangerControlViewModel arranger;
        if (selectedArrangeAsOption != null)
        {
            switch (selectedArrangeAsOption.InitialValue)
            {
                case RALBENOR.Models.Enums.ArrangeAsOptions.None:
                    arranger = new MoveArrangerControlViewModel(Services);
                    break;
                case RALBENOR.Models.Enums.ArrangeAsOptions.Line:
                    arranger = new PathArrangementViewModel(Services, PathType.Line);
                    break;
                case RALBENOR.Models.Enums.ArrangeAsOptions.Ellipse:
                    arranger = new PathArrangementViewModel(Services, PathType.Circle);
                    break;
                case RALBENOR.Models.Enums.ArrangeAsOptions.Grid:
                    arranger = new PathArrangementViewModel(Services, PathType.Grid);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(selectedArrangeAsOption));
            }
        }
        else
        {
            arranger = null;
        }

        ArrangerViewModel = arranger;
        if (arranger != null)
        {
            // Choosing an option applies it at once; a null option runs no command.
            CommandExecutor.ExecuteCommand(ApplyArrangementCommand);
        }

        // The four flags are computed from SelectedArrangeAsOption, so they are raised here by
        // hand.
        this.RaisePropertyChanged(nameof(IsNoneArrangementSelected));
        this.RaisePropertyChanged(nameof(IsLineArrangementSelected));
        this.RaisePropertyChanged(nameof(IsCircleArrangementSelected));
        this.RaisePropertyChanged(nameof(IsGridArrangementSelected));

        if (selectedArrangeAsOption != null)
        {
            string arrangementType = selectedArrangeAsOption.InitialValue.ToString().ToLowerInvariant();
            // None is not reported, so resets made by selection changes add no analytics events.
            if (arrangementType != "none")
            {
                ReportLedMappingEvent(AnalyticsEvents.ArrangementTypeSelected, "movement_controls", new Dictionary<string, object>
                {
                    ["type"] = arrangementType
                });
            }
        }
    }

    public ICommand ApplyArrangementCommand => _arrangeLedsCommand;

    public ICommand ApplyNoneArrangementCommand => _applyNoneArrangementCommand;

    public ICommand ApplyLineArrangementCommand => _applyLineArrangementCommand;

    public ICommand ApplyCircleArrangementCommand => _applyCircleArrangementCommand;

    public ICommand ApplyGridArrangementCommand => _applyGridArrangementCommand;

    /// <summary>
    /// Does nothing if the options are missing or lack None; choosing the option already set raises
    /// nothing, because the setter only raises on change.
    /// </summary>
    private void SelectNoneArrangement()
    {
        LocalizedValue<ArrangeAsOptions> option = ArrangeAsOptions?.FirstOrDefault(
            o => o.InitialValue == RALBENOR.Models.Enums.ArrangeAsOptions.None);
        if (option != null)
        {
            SelectedArrangeAsOption = option;
        }
    }

    private void SelectLineArrangement()
    {
        LocalizedValue<ArrangeAsOptions> option = ArrangeAsOptions?.FirstOrDefault(
            o => o.InitialValue == RALBENOR.Models.Enums.ArrangeAsOptions.Line);
        if (option != null)
        {
            SelectedArrangeAsOption = option;
        }
    }

    private void SelectCircleArrangement()
    {
        LocalizedValue<ArrangeAsOptions> option = ArrangeAsOptions?.FirstOrDefault(
            o => o.InitialValue == RALBENOR.Models.Enums.ArrangeAsOptions.Ellipse);
        if (option != null)
        {
            SelectedArrangeAsOption = option;
        }
    }

    private void SelectGridArrangement()
    {
        LocalizedValue<ArrangeAsOptions> option = ArrangeAsOptions?.FirstOrDefault(
            o => o.InitialValue == RALBENOR.Models.Enums.ArrangeAsOptions.Grid);
        if (option != null)
        {
            SelectedArrangeAsOption = option;
        }
    }

    public bool IsNoneArrangementSelected =>
        SelectedArrangeAsOption?.InitialValue == RALBENOR.Models.Enums.ArrangeAsOptions.None;

    public bool IsLineArrangementSelected =>
        SelectedArrangeAsOption?.InitialValue == RALBENOR.Models.Enums.ArrangeAsOptions.Line;

    public bool IsCircleArrangementSelected =>
        SelectedArrangeAsOption?.InitialValue == RALBENOR.Models.Enums.ArrangeAsOptions.Ellipse;

    public bool IsGridArrangementSelected =>
        SelectedArrangeAsOption?.InitialValue == RALBENOR.Models.Enums.ArrangeAsOptions.Grid;

    /// <summary>
    /// Compares the shared store with the render projection's array for the active canvas index by
    /// index, treating equal indices as the same pixel.
    /// </summary>
    private IReadOnlyList<PixelPosition> GetChangedPixelPositions()
    {
        Guid? canvasId = ActiveCanvas?.Id;
        if (_renderProjection == null
            || !canvasId.HasValue
            || !_renderProjection.CanvasArrays.TryGetValue(canvasId.GetValueOrDefault(), out LedPixelStore canvasArray))
        {
            // Empty when there is no projection, no active canvas, or no array for that canvas id.
            return Array.Empty<PixelPosition>();
        }

        LedPixelStore store = Services.LedPixelStore;
        List<PixelPosition> changed = new List<PixelPosition>();
        // Only the shorter length is compared: with 10 store pixels and 8 canvas pixels, indices 8
        // and 9 are never reported.
        for (int i = 0; i < Math.Min(store.Count, canvasArray.Count); i++)
        {
            ref LedPixelData pixel = ref store.Pixels[i];
            // Exact inequality: any difference in X or Y, however small, marks the pixel as
            // changed and records its fixture, channel offset and new position.
            if (pixel.X != canvasArray.Pixels[i].X || pixel.Y != canvasArray.Pixels[i].Y)
            {
                changed.Add(new PixelPosition(new PixelRef(pixel.FixtureId, pixel.ChannelOffset), pixel.X, pixel.Y));
            }
        }

        return changed;
    }

    private void OnFixturesChanged(object sender, EventArgs e)
    {
        // Dropping subscriptions and snapshotting knob values share the lock so another thread
        // holding it never sees a half-cleared map.
        lock (_fixtureSubscriptionsLock)
        {
            foreach (IDisposable subscription in fixtureSubscriptions.Values)
            {
                subscription.Dispose();
            }

            fixtureSubscriptions.Clear();
            CaptureSceneParameterValues();
        }

        // Runs outside the lock, after the snapshot, so presenters and the group list are rebuilt
        // against the new fixture set.
        SyncFixturePresenters();
        OnFixturesLogicalGroupsChanged(null);
    }

    /// <summary>
    /// Ordinal keys make knob names case-sensitive; if two knobs share a name, the later one's
    /// value wins.
    /// </summary>
    private void CaptureSceneParameterValues()
    {
        Dictionary<string, object> valuesByName = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (SceneKnobViewModel knob in sceneKnobs)
        {
            string name = knob.Name?.InitialValue;
            if (!string.IsNullOrEmpty(name))
            {
                valuesByName[name] = knob.Value;
            }
        }

        // Each scene parameter takes the value of the knob with the same name if one exists,
        // otherwise its own current value; unnamed parameters keep their own value.
        foreach (SelectableItem<SceneKnobViewModel> item in SceneParameters)
        {
            SceneKnobViewModel parameter = item.Value;
            if (parameter != null)
            {
                string name = parameter.Name?.InitialValue;
                if (!string.IsNullOrEmpty(name) && valuesByName.TryGetValue(name, out object value))
                {
                    // Keyed by the parameter object, so a parameter listed twice keeps only the
                    // last value written.
                    _sceneParameterValues[parameter] = value;
                }
                else
                {
                    _sceneParameterValues[parameter] = parameter.Value;
                }
            }
        }
    }

    public ICommand UndoCommand => _undoCommand;

    public ICommand RedoCommand => _redoCommand;

    public bool UndoEnabled
    {
        get => _undoEnabled;
        private set => this.SetAndRaise(ref _undoEnabled, value, nameof(UndoEnabled));
    }

    public bool RedoEnabled
    {
        get => _redoEnabled;
        private set => this.SetAndRaise(ref _redoEnabled, value, nameof(RedoEnabled));
    }

    public IEnumerable<LocalizedValue<ArrangeAsOptions>> ArrangeAsOptions => _arrangeAsOptions;

    public LocalizedValue<ArrangeAsOptions> SelectedArrangeAsOption
    {
        get => _selectedArrangeAsOption;
        // Raises only on a real change, which is why the reset above clears to null before
        // assigning None.
        set => this.RaiseAndSetIfChanged(ref _selectedArrangeAsOption, value, nameof(SelectedArrangeAsOption));
    }
}
