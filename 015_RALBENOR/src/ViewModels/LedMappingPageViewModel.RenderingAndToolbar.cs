/*
 * Drives the LED mapping page's rendering, preview, external display routing and toolbar state.
 * InitializeCanvasRendering takes the content source factory, re-applies any scene chosen earlier,
 * wires the grid, opacity, group and scene subscriptions into Disposables, and registers the LED
 * mapping contributor once. OnPageActivated and OnPageDeactivated start and stop a timer that
 * polls preview frames. External display commands read the configuration store's current routing
 * list, build a new immutable list and dispatch SetDisplayRoutings. Toolbar toggles flip a
 * property and then report an analytics event carrying the new value, and fullscreen mode drives
 * every panel size property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Models;
using RALBENOR.Models.LedMapping;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.ViewModels.Controls.LedMapping;
using ReactiveUI;
using Sentry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using RALBENOR.Data.Services;
using RALBENOR.Data.Models.LedMapping;
using Ave = Avalonia;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Threading;

namespace RALBENOR.ViewModels;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;
public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, RALBENOR.Utils.LedMapping.IAddStripAssistant, Show.IGroupMultiSelectActions, RALBENOR.Data.Services.IShowSessionParticipant
{
    /// <summary>
    /// Turns a selection readout into the count, address-range and position strings the toolbar
    /// binds to. The address text is set only when both first and last addresses are present, and
    /// the position text only when a position is present.
    /// </summary>
    private void ApplyMappingReadout(RALBENOR.Services.LedMapping.MappingReadout readout)
    {
        SelectedPixelCount = readout.SelectedCount;
        // Addresses are 1-based and flat across universes. With U = AppConstraints.UniverseSize,
        // address 1 becomes U1:1, address U becomes U1:U, and address U+1 becomes U2:1.
        if (readout is { FirstAddress: { } firstAddress, LastAddress: { } lastAddress })
        {
            // Display 1-based universe:slot coordinates.
            var firstUniverse = ((firstAddress - 1) / AppConstraints.UniverseSize) + 1; var firstSlot = ((firstAddress - 1) % AppConstraints.UniverseSize) + 1;
            var lastUniverse = ((lastAddress - 1) / AppConstraints.UniverseSize) + 1; var lastSlot = ((lastAddress - 1) % AppConstraints.UniverseSize) + 1;
            // When the first and last addresses match, a single coordinate is shown; otherwise a
            // "first - last" range is shown.
            SelectedPixelAddressRange = firstAddress == lastAddress
                ? $"U{firstUniverse}:{firstSlot}"
                : $"U{firstUniverse}:{firstSlot} - U{lastUniverse}:{lastSlot}";
        }
        else
        {
            // A readout that lacks either address clears the range text, so stale text from an
            // earlier selection does not stay on screen.
            SelectedPixelAddressRange = string.Empty;
        }

        // Two decimals are used, so a position of (1.5, 2) shows as "X: 1.50  Y: 2.00"; with no
        // position the text is empty.
        SelectedPixelPosition = readout.Position is (float px, float py)
            ? $"X: {px:F2}  Y: {py:F2}"
            : string.Empty;
        // HasSelectedPixels is computed from SelectedPixelCount, whose setter notifies only for
        // itself, so the dependent property is raised here.
        this.RaisePropertyChanged(nameof(HasSelectedPixels));
    }

    /// <summary>
    /// Does nothing unless the render service exists and the active canvas is a CanvasViewModel
    /// with a render id. Otherwise it puts that canvas in ManualPlay and updates the play/pause
    /// state.
    /// </summary>
    public void StartPlayback()
    {
        if (_multiCanvasRenderService == null) return;
        if (this.ActiveCanvas is not RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel lvm || lvm.RenderCanvasId == null) return;
        _multiCanvasRenderService.SetCanvasPlaybackMode(lvm.RenderCanvasId, RALBENOR.Rendering.Models.PlaybackMode.ManualPlay);
        UpdatePlayPause(isPlaying: true);
    }

    /// <summary>
    /// Mirrors StartPlayback with the same guards, but sets ManualPause and marks playback as not
    /// playing.
    /// </summary>
    public void StopPlayback()
    {
        if (_multiCanvasRenderService == null) return;
        if (this.ActiveCanvas is not RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel lvm || lvm.RenderCanvasId == null) return;
        _multiCanvasRenderService.SetCanvasPlaybackMode(lvm.RenderCanvasId, RALBENOR.Rendering.Models.PlaybackMode.ManualPause);
        UpdatePlayPause(isPlaying: false);
    }

    /// <summary>
    /// The factory is assigned before the scene is re-applied, because the scene switch needs it to
    /// build its source. Any exception is logged and swallowed, so the steps after the failing one
    /// are skipped and the page is left partly wired.
    /// </summary>
    private void InitializeCanvasRendering()
    {
        try
        {
            UiLogger.LogInfo("InitializeCanvasRendering starting...");

            _contentSourceFactory = Services.ContentSourceFactory;
            UiLogger.LogInfo("ContentSourceFactory created");
            // A scene picked before the factory was there (a show opened while the renderer
            // started) found nothing to make its source with; it is applied now.
            if (SelectedScene is not null)
                SwitchCanvasSceneAsync(SelectedScene);

            SubscribeGridSizeChanges();
            SubscribePreviewOpacityChanges();
            SubscribeFixtureGroupChanges();
            SubscribeSelectedSceneChanges();

            // The returned task is discarded; the method has no await, so everything except the
            // posted registration finishes before this call returns.
            _ = EnsureLedMappingContributorRegisteredAsync();
            UpdatePlayPause(isPlaying: true);
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
            UiLogger.LogInfo("Canvas initialization failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Skips registration when the render service is still null, leaving the flag unset so a later
    /// call can try again.
    /// </summary>
    private async Task EnsureLedMappingContributorRegisteredAsync()
    {
        // The _ledMappingContributorRegistered flag allows registration only once; it is set before the posted work runs, so a
        // second call returns early even if the posted work has not yet run.
        if (_ledMappingContributorRegistered) return;
        // The field is copied into a local so the posted work uses the service present now, even
        // if the field changes before the dispatcher runs it.
        RALBENOR.Rendering.Services.IMultiCanvasRenderService? rs = _multiCanvasRenderService;
        if (rs == null) { UiLogger.LogInfo("EnsureLedMappingContributorRegistered: Render service not ready, skipping"); return; }
        _ledMappingContributorRegistered = true;
        // The contributor gets a lambda rather than the engine itself, so LedMergeEngine is read
        // from the service each time the lambda is invoked.
        Ave.Threading.Dispatcher.UIThread.Post(() =>
            Services.MergeInitializationService.InitializeLedMappingContributor(() => rs.LedMergeEngine),
            Ave.Threading.DispatcherPriority.Background);
        // This is logged when the work is queued, which can be before the posted initialization
        // has actually run.
        UiLogger.LogInfo("EnsureLedMappingContributorRegistered: LED mapping contributor registered (render pipeline ready)");
    }

    /// <summary>
    /// This is the synchronous twin of the async version: it shares the _ledMappingContributorRegistered guard and registers
    /// inline on the calling thread.
    /// </summary>
    private void EnsureLedMappingContributorRegistered()
    {
        if (_ledMappingContributorRegistered) return;
        if (_multiCanvasRenderService == null)
        {
            UiLogger.LogInfo("EnsureLedMappingContributorRegistered: Render service not ready, skipping");
            return;
        }
        _ledMappingContributorRegistered = true;
        // A local copy is captured so the lambda keeps this service even if the field is later
        // replaced.
        RALBENOR.Rendering.Services.IMultiCanvasRenderService renderService = _multiCanvasRenderService;
        Services.MergeInitializationService.InitializeLedMappingContributor(() => renderService.LedMergeEngine);
        UiLogger.LogInfo("EnsureLedMappingContributorRegistered: LED mapping contributor registered (render pipeline ready)");
    }

    /// <summary>
    /// The fixture cards and group refresh run before the render service check, so they update even
    /// when rendering is not available.
    /// </summary>
    public void OnPageActivated()
    {
        RebuildFixtureCards(_fixturePresenterCache.Presenters.Values.ToList<object>());
        OnFixturesLogicalGroupsChanged(null);

        if (_multiCanvasRenderService == null) return;
        string? vRenderCanvasId = (this.ActiveCanvas as RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel)?.RenderCanvasId;
        if (vRenderCanvasId != null)
            _multiCanvasRenderService.SetActiveForPreview(vRenderCanvasId);
        // Any earlier timer is disposed first, so activating the page twice does not leave two
        // polling subscriptions running.
        _previewPollTimer?.Dispose();
        // A 33 ms interval gives about 30 preview refreshes per second. Ticks are marshalled to
        // the UI thread before OnPreviewTick runs.
        _previewPollTimer = System.Reactive.Linq.Observable.Interval(TimeSpan.FromMilliseconds(33), this.Services.Schedulers.Time).ObserveOn(RxApp.MainThreadScheduler).Subscribe(OnPreviewTick);
    }

    /// <summary>
    /// Stops polling, clears the preview target, and sends a null frame so listeners can clear the
    /// preview they last showed.
    /// </summary>
    public void OnPageDeactivated()
    {
        _previewPollTimer?.Dispose();
        _previewPollTimer = null;
        _multiCanvasRenderService?.SetActiveForPreview(null); OnPreviewFrameReady?.Invoke(null);
    }

    /// <summary>
    /// Skip(1) drops the value WhenAnyValue emits at subscription. The 100 ms throttle collapses a
    /// burst of column or row edits into a single apply, using the latest pair.
    /// </summary>
    private void SubscribeGridSizeChanges()
    {
        this.WhenAnyValue(x => x.GridColumns, x => x.GridRows)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(100), Services.Schedulers.Time)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(ApplyGridSizeOnActiveCanvas)
            .DisposeWith(Disposables);
    }

    private void SubscribePreviewOpacityChanges()
    {
        // Only the initial value is skipped and there is no throttle, so each opacity change is
        // applied to the active canvas.
        this.WhenAnyValue(x => x.PreviewOpacity)
            .Skip(1)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(ApplyOpacityOnActiveCanvas)
            .DisposeWith(Disposables);
    }

    /// <summary>
    /// There is no Skip here, so the collection present at subscription also triggers a rebuild
    /// once the 100 ms throttle elapses.
    /// </summary>
    private void SubscribeFixtureGroupChanges()
    {
        // Null lists are filtered out before the throttle, so RebuildFromFixturesChanged only ever receives a populated
        // collection reference.
        this.WhenAnyValue(x => x.FixtureLogicalGroupsWithPoints)
            .Where(list => list != null)
            .Throttle(TimeSpan.FromMilliseconds(100), Services.Schedulers.Time)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(RebuildFromFixturesChanged)
            .DisposeWith(Disposables);
    }

    /// <summary>
    /// With no throttle or ObserveOn, RecompileRtAfterScene runs on the thread that sets
    /// SelectedScene, and once at subscription with the current scene.
    /// </summary>
    private void SubscribeSelectedSceneChanges()
    {
        this.WhenAnyValue(x => x.SelectedScene)
            .Subscribe(RecompileRtAfterScene)
            .DisposeWith(Disposables);
    }

    /// <summary>
    /// Toggles the routing for the item's monitor in three cases. An enabled routing is disabled. A
    /// disabled routing is re-enabled. A monitor with no routing gets a new one built from the
    /// item's settings. Analytics are reported only in the enabling and creating cases, and all the
    /// work completes before the completed task is returned.
    /// </summary>
    private Task ExecuteSetupPoints(ExternalDisplayItemViewModel a)
    {
        IConfigurationStore? vStore = _store;
        if (vStore == null)
        {
            UiLogger.LogInfo("[ExternalDisplay] Toggle skipped � ConfigStore not ready.");
            return Task.CompletedTask;
        }

        ImmutableListWithValueSemantics<DisplayRouting> vPrevious = vStore.Current.DisplayRoutings;
        // Routings are matched by monitor index, and only the first match is used.
        DisplayRouting? vExisting = vPrevious.FirstOrDefault(r => r.MonitorIndex == a.Monitor.Index);
        ImmutableListWithValueSemantics<DisplayRouting> vUpdated;
        bool vShouldAddToAnalytics = false;

        if (vExisting is { Enabled: true })
        {
            DisplayRouting vToggled = vExisting with { Enabled = false };
            // Select replaces only the matching entries and keeps the list's order.
            vUpdated = new ImmutableListWithValueSemantics<DisplayRouting>(
                vPrevious.Select(r => r.MonitorIndex == a.Monitor.Index ? vToggled : r));
        }
        else if (vExisting is not null)
        {
            // A routing in Active mode is retargeted to the current canvas when its render id
            // parses as a Guid; otherwise it keeps its stored canvas.
            DisplayRouting vToggled = vExisting.Mode == RoutingMode.Active
                && Guid.TryParse((this.ActiveCanvas as RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel)?.RenderCanvasId, out Guid vActiveCanvasId)
                ? vExisting with { Enabled = true, CanvasId = vActiveCanvasId }
                : vExisting with { Enabled = true };
            vUpdated = new ImmutableListWithValueSemantics<DisplayRouting>(
                vPrevious.Select(r => r.MonitorIndex == a.Monitor.Index ? vToggled : r));
            vShouldAddToAnalytics = true;
        }
        else
        {
            // A new routing needs a canvas id, so without a parseable render id on the active
            // canvas nothing is created or dispatched.
            if (!Guid.TryParse((this.ActiveCanvas as RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel)?.RenderCanvasId, out Guid vCanvasId))
            {
                UiLogger.LogInfo("[ExternalDisplay] Toggle skipped � no active canvas.");
                return Task.CompletedTask;
            }

            DisplayRouting vNew = new()
            {
                CanvasId = vCanvasId,
                MonitorIndex = a.Monitor.Index,
                SourceRect = a.SourceRect,
                TargetRect = a.TargetRect,
                Rotation = a.Rotation,
                HdrEnabled = a.HdrEnabled,
                RenderWidth = a.SelectedResolution.Width,
                RenderHeight = a.SelectedResolution.Height,
                MergeAllCanvases = a.MergeAllCanvases,
                Mode = a.FollowActive ? RoutingMode.Active : RoutingMode.Selected,
            };
            // The new routing is appended after all existing entries.
            vUpdated = new ImmutableListWithValueSemantics<DisplayRouting>(vPrevious.Append(vNew));
            vShouldAddToAnalytics = true;
        }

        // The store is changed only through this dispatched action; the previous list is never
        // modified in place.
        Services.Dispatcher.Dispatch(new SetDisplayRoutings(vUpdated));
        if (vShouldAddToAnalytics)
        {
            ReportLedMappingEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.ExternalDisplayAttached, "external_displays", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["monitor_index"] = a.Monitor.Index,
                ["width"] = a.SelectedResolution.Width,
                ["height"] = a.SelectedResolution.Height,
                ["follow_active"] = a.FollowActive,
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pushes the item's current settings into the monitor's existing routing. It does nothing when
    /// the store is not ready or the monitor has no routing, and it leaves Enabled untouched.
    /// </summary>
    private void ExecuteModifyRouting(ExternalDisplayItemViewModel a)
    {
        IConfigurationStore? store = _store;
        if (store == null) return;

        ImmutableListWithValueSemantics<DisplayRouting> vCurrent = store.Current.DisplayRoutings;
        DisplayRouting? vExisting = vCurrent.FirstOrDefault(r => r.MonitorIndex == a.Monitor.Index);
        if (vExisting == null) return;

        // The routing follows the active canvas only when FollowActive is set and the render id
        // parses. For example, with FollowActive set but no CanvasViewModel active, the stored
        // canvas id is kept.
        Guid vCanvasId = a.FollowActive
            && Guid.TryParse((this.ActiveCanvas as RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel)?.RenderCanvasId, out Guid vActiveCanvasId)
            ? vActiveCanvasId
            : vExisting.CanvasId;

        DisplayRouting vUpdatedRouting = vExisting with
        {
            SourceRect = a.SourceRect,
            TargetRect = a.TargetRect,
            Rotation = a.Rotation,
            HdrEnabled = a.HdrEnabled,
            RenderWidth = a.SelectedResolution.Width,
            RenderHeight = a.SelectedResolution.Height,
            MergeAllCanvases = a.MergeAllCanvases,
            Mode = a.FollowActive ? RoutingMode.Active : RoutingMode.Selected,
            CanvasId = vCanvasId,
        };
        // Records compare by value, so an edit that changes no field dispatches nothing.
        if (vUpdatedRouting == vExisting) return;

        ImmutableListWithValueSemantics<DisplayRouting> vUpdated = new(vCurrent.Select(r => r.MonitorIndex == a.Monitor.Index ? vUpdatedRouting : r));
        Services.Dispatcher.Dispatch(new SetDisplayRoutings(vUpdated));
    }

    /// <summary>
    /// Stores the item's resolution and merge setting in app settings, keyed by the monitor's name.
    /// Exceptions are logged and not rethrown.
    /// </summary>
    private void SaveAsAnSacnPreset(ExternalDisplayItemViewModel a)
    {
        try
        {
            MainWindowViewModel.AppSettings.SetExternalDisplayPreference(a.Monitor.Name, new ExternalDisplayPreference
            {
                RenderWidth = a.SelectedResolution.Width,
                RenderHeight = a.SelectedResolution.Height,
                MergeAllCanvases = a.MergeAllCanvases,
            });
        }
        catch (Exception ex)
        {
            UiLogger?.LogException(ex);
        }
    }

    /// <summary>Group color points.</summary>
    public ReadOnlyObservableCollection<IFixtureLogicalGroupWithPoints> FixtureLogicalGroupsWithPoints => _fixtureLogicalGroupsReadOnly;

    /// <summary>True when at least one group exists, used to gate UI elements.</summary>
    public bool HasFixtureGroups => FixtureLogicalGroupsWithPoints?.Count > 0;

    /// <summary>Audio-reactive triggers from the show's AudioConfig.</summary>
    public ObservableCollection<AudioTrigger>? AudioTriggers =>
        MainWindowViewModel?.Preferences?.AudioConfig?.Triggers;

    /// <summary>
    /// Shows/hides the Group Manip and Automation overlay panels.
    /// </summary>
    public bool ShowAutomationControls
    {
        get => _showAutomationControls;
        set => this.RaiseAndSetIfChanged(ref _showAutomationControls, value);
    }

    public ICommand ToggleAutomationControlsCommand => _toggleAutomationControlsCommand;

    /// <summary>
    /// True when at least one selected thing to lock.
    /// </summary>
    public bool IsSelectedPointsLockedEnabled
    {
        get => _isSelectedPointsLockedEnabled;
        set => this.SetAndRaise(ref _isSelectedPointsLockedEnabled, value);
    }

    /// <summary>
    /// True when ALL selected points are locked, shows lock state in UI.
    /// </summary>
    public bool IsSelectedPointsLocked => _readout.AllSelectedLocked;


    /// <summary>
    /// Whether the shared rig layout is active, backed by the configuration store.
    /// </summary>
    public bool UseSharedRigLayout
    {
        // Reads from the configuration store on every get, and falls back to false while the store
        // is null.
        get => _store?.Current.UseSharedRigLayout ?? false;
        set
        {
            // Returning early on an equal value prevents a redundant dispatch and notification.
            if (this.UseSharedRigLayout == value) return;
            Services.Dispatcher.Dispatch(new SetUseSharedRigLayout(value));
            // The getter reads the store rather than a field, so the change notification is raised
            // by hand after the dispatch.
            RaisePropertyChangedDirect(nameof(UseSharedRigLayout));
        }
    }

    /// <summary>
    /// Text appears, reactive to IsSelectedPointsLocked.
    /// </summary>
    public string LockButtonText => IsSelectedPointsLocked ? FindLocalizedStringOrReturnTheKey("Unlock") : FindLocalizedStringOrReturnTheKey("Lock");
    /// <summary>
    /// The unlock icon is shown when every selected point is locked, in step with LockButtonText.
    /// </summary>
    public string LockButtonIcon => IsSelectedPointsLocked ? "fas fa-unlock" : "fas fa-lock";

    /// <summary>
    /// Toolbar commands bound in the view.
    /// </summary>
    public ICommand IsSelectedPointsLockedOnOffCommand => _isSelectedPointsLockedOnOffCommand;

    /// <summary>
    /// Scans the pixel store in index order up to Count and collects a fixture id and channel
    /// offset for each selected pixel. The list is empty when nothing is selected.
    /// </summary>
    private IReadOnlyList<PixelRef> SelectedPixelRefs()
    {
        LedPixelStore store = this.Services.LedPixelStore;
        var vRefs = new List<PixelRef>();
        for (int i = 0; i < store.Count; i++)
        {
            if (!store.Pixels[i].IsSelected) continue;
            vRefs.Add(new PixelRef(store.Pixels[i].FixtureId, store.Pixels[i].ChannelOffset));
        }

        return vRefs;
    }

    /// <summary>
    /// Pairs each given group id with the channel offset of each pixel index the render projection
    /// lists for it. Ids that repeat produce repeated refs.
    /// </summary>
    private IReadOnlyList<PixelRef> PixelRefsOfGroups(IEnumerable<Guid> ids)
    {
        LedPixelStore store = this.Services.LedPixelStore;
        var vRefs = new List<PixelRef>();
        foreach (Guid vId in ids)
        {
            // When _renderProjection is null, each group contributes no pixels rather than failing.
            foreach (int vIdx in this._renderProjection?.PixelIndicesOf(vId) ?? Array.Empty<int>())
                vRefs.Add(new PixelRef(vId, store.Pixels[vIdx].ChannelOffset));
        }

        return vRefs;
    }


    public bool IsHighlightModeEnabled
    {
        // The state lives in _ledHighlightService; this property only forwards to it and raises a change
        // notification when the value differs.
        get => _ledHighlightService.IsHighlightModeEnabled;
        set
        {
            if (_ledHighlightService.IsHighlightModeEnabled != value)
            {
                _ledHighlightService.IsHighlightModeEnabled = value;
                // The parameterless RaisePropertyChanged picks up the caller's name, so it
                // notifies IsHighlightModeEnabled.
                this.RaisePropertyChanged();
            }
        }
    }

    public bool ShowDataDirection
    {
        get => _showDataDirection;
        set => this.SetAndRaise(ref _showDataDirection, value);
    }

    public int SelectedPixelCount
    {
        get => _selectedPixelCount;
        private set => this.RaiseAndSetIfChanged(ref _selectedPixelCount, value);
    }
    /// <summary>
    /// The setter of SelectedPixelCount does not notify this property; ApplyMappingReadout raises
    /// it after updating the count.
    /// </summary>
    public bool HasSelectedPixels => SelectedPixelCount > 0;

    public string SelectedPixelAddressRange { get => _selectedPixelAddressRange; private set => this.RaiseAndSetIfChanged(ref _selectedPixelAddressRange, value); }

    public string SelectedPixelPosition { get => _selectedPixelPosition; private set => this.RaiseAndSetIfChanged(ref _selectedPixelPosition, value); }

    public bool SnapPoints
    {
        get => _snapPoints;
        set => this.RaiseAndSetIfChanged(ref _snapPoints, value);
    }

    public ICommand SnapPointsOnOffCommand => _snapPointsOnOffCommand;
    public ICommand HighlightModeOnOffCommand => _highlightModeOnOffCommand;
    public ICommand ShowDataDirectionOnOffCommand => _showDataDirectionOnOffCommand;

    /// <summary>
    /// Flips the property first, so the analytics payload carries the new state, for example
    /// enabled = true after turning snapping on.
    /// </summary>
    private void ToggleSnapPoints()
    {
        SnapPoints = !SnapPoints;
        ReportLedMappingEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.SnapPointsToggled, "canvas_toolbar", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["enabled"] = SnapPoints,
        });
    }

    /// <summary>
    /// The setter forwards to the highlight service, so the value reported is the one the service
    /// now holds.
    /// </summary>
    private void ToggleHighlightMode()
    {
        IsHighlightModeEnabled = !IsHighlightModeEnabled;
        ReportLedMappingEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.HighlightModeToggled, "canvas_toolbar", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["enabled"] = IsHighlightModeEnabled,
        });
    }

    /// <summary>
    /// Reports the data direction overlay's new state from the canvas toolbar source.
    /// </summary>
    private void ToggleShowDataDirection()
    {
        ShowDataDirection = !ShowDataDirection;
        ReportLedMappingEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.DataOverlayToggled, "canvas_toolbar", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["enabled"] = ShowDataDirection,
        });
    }

    public bool SnapToGrid
    {
        get => _snapToGrid;
        set => this.RaiseAndSetIfChanged(ref _snapToGrid, value);
    }

    public ICommand SnapToGridCommand => _snapToGridCommand;

    /// <summary>
    /// Reported under the "grid_settings" source rather than the canvas toolbar source used by the
    /// other toggles.
    /// </summary>
    private void ToggleSnapToGrid()
    {
        SnapToGrid = !SnapToGrid;
        ReportLedMappingEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.SnapToGridToggled, "grid_settings", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["enabled"] = SnapToGrid,
        });
    }

    /// <summary>
    /// The dependent layout properties are raised on every set, even when the value is unchanged.
    /// </summary>
    public bool IsFullscreenMode
    {
        get => _isFullscreenMode;
        set
        {
            this.RaiseAndSetIfChanged(ref _isFullscreenMode, value);
            this.RaisePropertyChanged(nameof(LeftPanelWidth));
            this.RaisePropertyChanged(nameof(RightPanelWidth));
            this.RaisePropertyChanged(nameof(LeftPanelMinWidth));
            this.RaisePropertyChanged(nameof(LeftPanelMaxWidth));
            this.RaisePropertyChanged(nameof(RightPanelMinWidth));
            this.RaisePropertyChanged(nameof(RightPanelMaxWidth));
            this.RaisePropertyChanged(nameof(BottomRowHeight));
            this.RaisePropertyChanged(nameof(SplitterBackground));
        }
    }

    /// <summary>
    /// Outside fullscreen the panels get star widths, but the equal min and max widths below fix
    /// the left panel at 336 and the right at 308. In fullscreen every one of these values is 0.
    /// </summary>
    public GridLength LeftPanelWidth => IsFullscreenMode ? new GridLength(0, GridUnitType.Pixel) : new GridLength(1000, GridUnitType.Star);
    public GridLength RightPanelWidth => IsFullscreenMode ? new GridLength(0, GridUnitType.Pixel) : new GridLength(1000, GridUnitType.Star);

    public double LeftPanelMinWidth => IsFullscreenMode ? 0 : 336;
    public double LeftPanelMaxWidth => IsFullscreenMode ? 0 : 336;

    public double RightPanelMinWidth => IsFullscreenMode ? 0 : 308;
    public double RightPanelMaxWidth => IsFullscreenMode ? 0 : 308;

    /// <summary>
    /// An Auto height lets the bottom row size to its content; in fullscreen the row is collapsed
    /// to 0 pixels.
    /// </summary>
    public GridLength BottomRowHeight => IsFullscreenMode ? new GridLength(0, GridUnitType.Pixel) : new GridLength(1, GridUnitType.Auto);
    /// <summary>
    /// The brush is looked up from application resources on each read, falling back to Black in
    /// fullscreen and DarkGray otherwise when the resource is missing or is not a brush.
    /// </summary>
    public IBrush SplitterBackground => IsFullscreenMode ? Application.Current?.FindResource("Surface.Base.Brush") as IBrush ?? Brushes.Black : Application.Current?.FindResource("Surface.Primary.Brush") as IBrush ?? Brushes.DarkGray;

    public ICommand ToggleFullscreenCommand => _toggleFullscreenCommand;

}
