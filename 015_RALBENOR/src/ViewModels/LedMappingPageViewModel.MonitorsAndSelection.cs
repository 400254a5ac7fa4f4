/*
 * Manages external monitors, scene tiles and canvas selection for the LED mapping page.
 * RefreshMonitors rebuilds the monitor list and one ExternalDisplayItemViewModel per monitor. Each
 * item is seeded from the store's committed routing, or from a saved per-monitor preference.
 * Throttled item edits are then sent to ExecuteModifyRouting on the main thread. Selection
 * commands and LedSelectionRequests become calls on CanvasControl or the fixture selection
 * service, followed by property-change notifications for the toggle labels. Attach binds the page
 * to a show session's render projection and registers cleanup that runs when the session lifetime
 * is disposed.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Skia.Helpers;
using Avalonia.Threading;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Commands;
using RALBENOR.Commands.Core;
using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.Utils;
using RALBENOR.Models.LedMapping;
using RALBENOR.Mutations.Show;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Utils.Windows;
using RALBENOR.Rendering.Utils.macOS;
using RALBENOR.Services;
using RALBENOR.Services.LedMapping;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using System.Windows.Input;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Dialogs;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using SkiaSharp;

namespace RALBENOR.ViewModels;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, IAddStripAssistant, IGroupMultiSelectActions, RALBENOR.Data.Services.IShowSessionParticipant
{
	private void ToggleFullscreenMode()
	{
		IsFullscreenMode = !IsFullscreenMode;
		// The reported value is read after the flip, so analytics receives the new state.
		ReportLedMappingEvent(AnalyticsEvents.FullscreenToggled, "canvas_toolbar", new Dictionary<string, object?> { ["enabled"] = IsFullscreenMode });
	}

	public ICommand RefreshMonitorsCommand => _refreshMonitorsCommand;

	private void RefreshMonitors()
	{
		// 1. Enumerate monitors using the platform-specific logic
		IReadOnlyList<MonitorInfo> monitors;
		// Windows and macOS each use their own enumerator; on any other OS the list is empty,
		// which leaves both AvailableMonitors and ExternalDisplayItems empty.
		if (OperatingSystem.IsWindows())
		{
			monitors = MonitorEnumerator.GetMonitors();
		}
		else if (OperatingSystem.IsMacOS())
		{
			monitors = ScreenEnumerator.GetMonitors();
		}
		else
		{
			monitors = Array.Empty<MonitorInfo>();
		}

		// 2. Update collection
		var previousSelection = SelectedExternalMonitor;
		AvailableMonitors.Clear();
		foreach (var m in monitors)
		{
			AvailableMonitors.Add(m);
		}
		UiLogger.LogInfo($"[ExternalDisplay] Refreshed monitors: {monitors.Count} found.");

		// Try to preserve or default selection
		if (previousSelection is not null)
		{
			// Monitors are matched by Name, so a selection survives a refresh while the name is
			// unchanged; when no name matches, SelectedExternalMonitor is left untouched rather
			// than reset.
			var match = AvailableMonitors.FirstOrDefault(m => m.Name == previousSelection.Name);
			if (match is not null)
			{
				SelectedExternalMonitor = match;
			}
		}

		// 3. Initialize ExternalDisplayItems per monitor
		foreach (var item in ExternalDisplayItems)
		{
			// Old items are disposed and their subscriptions torn down before new items are built,
			// so no stale item can keep pushing routing changes.
			item.Dispose();
		}
		ExternalDisplayItems.Clear();
		_externalDisplayDisposables.Dispose();
		// A fresh CompositeDisposable is required because a disposed one immediately disposes
		// anything added to it later.
		_externalDisplayDisposables = new CompositeDisposable();
		var showServiceForMonitors = _store;
		foreach (var monitor in monitors)
		{
			var monitorIndex = monitor.Index;
			IObservable<bool> isRouted;
			if (showServiceForMonitors is not null)
			{
				// Emits true while any routing in the current show state targets this monitor's
				// index, and DistinctUntilChanged drops repeats; without a store the item sees a
				// constant false.
				isRouted = showServiceForMonitors.StateChanged
					.Select(state => state.DisplayRoutings.Any(routing => routing.MonitorIndex == monitorIndex))
					.DistinctUntilChanged();
			}
			else
			{
				isRouted = Observable.Return(false);
			}

			var item = new ExternalDisplayItemViewModel(monitor, (itemVm) => ExecuteSetupPoints(itemVm), isRouted, FindLocalizedStringOrReturnTheKey("ExternalDisplayPrimary"));
			if (showServiceForMonitors is not null)
			{
				// A committed routing wins over saved preferences: FollowActive is true only for
				// RoutingMode.Active, and the resolution is applied only if an option matches both
				// width and height exactly, otherwise the item keeps its default.
				var committedRouting = showServiceForMonitors.Current.DisplayRoutings.FirstOrDefault(routing => routing.MonitorIndex == monitorIndex);
				if (committedRouting is not null)
				{
					item.FollowActive = committedRouting.Mode == RoutingMode.Active;
					item.MergeAllCanvases = committedRouting.MergeAllCanvases;
					var resolution = PreviewResolutionOptions.FirstOrDefault(option => option.Width == committedRouting.RenderWidth && option.Height == committedRouting.RenderHeight);
					if (resolution is not null)
					{
						item.SelectedResolution = resolution;
					}
				}
				else
				{
					// With no committed routing, the preference stored under the monitor's name
					// restores only merge and resolution; FollowActive keeps its default.
					var preference = MainWindowViewModel.AppSettings.GetExternalDisplayPreference(monitor.Name);
					if (preference is not null)
					{
						item.MergeAllCanvases = preference.MergeAllCanvases;
						var resolution = PreviewResolutionOptions.FirstOrDefault(option => option.Width == preference.RenderWidth && option.Height == preference.RenderHeight);
						if (resolution is not null)
						{
							item.SelectedResolution = resolution;
						}
					}
				}
			}

			ExternalDisplayItems.Add(item);
			// Subscribe to per-item property changes and debounce to prevent
			// every single keystroke/slider-tick from triggering a Show change.
			var monitorStateChanges = Observable.Merge(
				item.WhenAnyValue(x => x.SourceRect).Select(_ => Unit.Default),
				item.WhenAnyValue(x => x.TargetRect).Select(_ => Unit.Default),
				item.WhenAnyValue(x => x.Rotation).Select(_ => Unit.Default),
				item.WhenAnyValue(x => x.HdrEnabled).Select(_ => Unit.Default),
				item.WhenAnyValue(x => x.SelectedResolution).Select(_ => Unit.Default),
				item.WhenAnyValue(x => x.FollowActive).Select(_ => Unit.Default),
				item.WhenAnyValue(x => x.MergeAllCanvases).Select(_ => Unit.Default)
			)
			.Throttle(TimeSpan.FromMilliseconds(50), Services.Schedulers.Time)
			.ObserveOn(RxApp.MainThreadScheduler);
			// WhenAnyValue emits current values on subscribe, so each new item triggers one
			// routing update about 50 ms after a refresh; later, a slider moved through ten values
			// within 30 ms yields a single call with the final values.
			var itemSub = monitorStateChanges.Subscribe(
				_ => ExecuteModifyRouting(item));
			// Kept in _externalDisplayDisposables so the next refresh disposes it.
			_externalDisplayDisposables.Add(itemSub);
		}
	}

	private void OnActiveSceneDescriptionChanged()
	{
		SceneDescription = null;
	}

	private async void EditScene(ISceneTileViewModel? sceneTileViewModel)
	{
		if (sceneTileViewModel is null) return;

		// Scenes are edited in place on their tile.
		ActivateEditMode(sceneTileViewModel);
		await Task.CompletedTask;
	}

	/// <summary>
	/// Stores BuildSceneParameters under the selected scene's name on the active canvas; nothing
	/// happens without an active canvas, a selected scene, or a non-empty name.
	/// </summary>
	public void SaveCurrentSceneParametersToCanvas()
	{
		if (ActiveCanvas is null || SelectedScene is null) return;
		var sceneName = SelectedScene.Name;
		if (string.IsNullOrEmpty(sceneName)) return;

		var state = BuildSceneParameters();
		ActiveCanvas.SaveContentParameters(sceneName, state);
	}

	private async void DuplicateScene(ISceneTileViewModel? sceneTileViewModel)
	{
		if (sceneTileViewModel is null) return;

		// A default scene is copied as a new variation of its current settings.
		if (sceneTileViewModel.SceneDescription is DefaultSceneDescription defaultScene)
		{
			await SaveCurrentStateAsVariationAsync(defaultScene);
			return;
		}

		if (sceneTileViewModel.SceneDescription is not SceneVariation variation)
		{
			return;
		}

		// Update the name to indicate it's a copy
		var baseName = variation.Name;
		// For example, "Warm" becomes "Warm (Copy)", and duplicating that copy gives "Warm (Copy)
		// (Copy)".
		var newName = $"{baseName} (Copy)";

		// The copy is a variation of the same base scene with the same knob values.
		var parameters = Rendering.Utils.SceneVariationManager.GetVariation(variation.BaseScene, variation.Name) ?? new Dictionary<string, byte>();
		Rendering.Utils.SceneVariationManager.SaveVariation(variation.BaseScene, newName, parameters);
		AddSceneVariation(new SceneVariation(variation.BaseScene, newName));
	}

	private async void DeleteScene(ISceneTileViewModel? sceneTileViewModel)
	{
		if (sceneTileViewModel is null) return;

		// The delete goes through the undoable delete-scene command.
		await DeleteSceneAsync(sceneTileViewModel, CancellationToken.None);
	}

	public ICommand MapUnmapSelectedPointsCommand => _mapUnmapSelectedPointsCommand;

	public ICommand SelectAllLedPointsCommand => _selectAllLedPointsCommand;

	public ICommand ToggleGroupMappingCommand => _toggleGroupMappingCommand;

	public ICommand ToggleFixtureMappingCommand => _toggleFixtureMappingCommand;

	private async void ToggleFixtureMappingAsync()
	{
		// All selected fixture cards get the opposite of the first selected point's state, so a
		// mixed selection follows its first point.
		await SetFixturesMappedAsync(GetSelectedFixtureCardIds(), !IsSelectedPointsMapped);
	}

	public bool IsSidebarFocused { get; set; }

	private void SelectAllDMXPoints()
	{
		// With the sidebar focused, whole groups are selected; otherwise every visible pixel
		// becomes a (fixture, channel offset) ref that replaces the canvas selection.
		if (IsSidebarFocused)
		{
			SelectAllLedFixturePoints();
			return;
		}

		var store = Services.LedPixelStore;
		var pixels = store.Pixels;
		var selected = new System.Collections.Generic.List<PixelRef>();
		// Only the first store.Count entries of Pixels are read.
		for (int i = 0; i < store.Count; i++)
		{
			if (pixels[i].IsVisible)
			{
				selected.Add(new PixelRef(pixels[i].FixtureId, pixels[i].ChannelOffset));
			}
		}
		CanvasControl?.SelectPixels(selected, PixelSelectMode.Replace);
	}

	private void SelectAllLedFixturePoints()
	{
		if (FixtureLogicalGroupsWithPoints is null)
		{
			return;
		}

		foreach (var group in FixtureLogicalGroupsWithPoints)
		{
			CanvasControl?.SelectGroup(group.Group.Id);
		}

		// The label depends on group IsSelected flags, so it is refreshed after selecting.
		this.RaisePropertyChanged(nameof(SelectUnselectAllGroupsText));
	}

	public void ClearAllSelection()
	{
		// The label is refreshed only when groups are loaded; the canvas is cleared either way.
		if (FixtureLogicalGroupsWithPoints is not null)
		{
			this.RaisePropertyChanged(nameof(SelectUnselectAllGroupsText));
		}

		CanvasControl?.ClearSelection();
	}

	private Task SetFixturesMappedAsync(IEnumerable<Guid> fixtureIds, bool isMapped)
	{
		// Mapping runs as one edit bundle on the active canvas, covering every pixel ref of the
		// given fixtures.
		return ExecuteActiveCanvasBundleAsync(canvasId => LedMappingEditBundle.Map(canvasId, PixelRefsOfGroups(fixtureIds), isMapped));
	}

	/// <summary>
	/// MapButtonText and MapButtonIcon both derive from this first-selected state.
	/// </summary>
	public bool IsSelectedPointsMapped => _readout.FirstSelectedIsMapped;

	public string MapButtonText => IsSelectedPointsMapped
		? FindLocalizedStringOrReturnTheKey("Unmap")
		: FindLocalizedStringOrReturnTheKey("Mapped");

	public string MapButtonIcon => IsSelectedPointsMapped
		? "fas fa-eye-slash"
		: "fas fa-eye";

	public bool IsMapUnmapEnabled
	{
		get => _isMapUnmapEnabled;
		set => this.SetAndRaise(ref _isMapUnmapEnabled, value, nameof(IsMapUnmapEnabled));
	}

	private void OnFixtureSelectionChanged(FixtureSelectionChangedEventArgs e)
	{
		// Selection events may arrive off the UI thread; the handler re-posts itself so bound
		// state is only touched on the UI thread.
		if (!Dispatcher.UIThread.CheckAccess())
		{
			Dispatcher.UIThread.Post(() => OnFixtureSelectionChanged(e));
			return;
		}

		UpdateMapUnmapState();
		RaiseSelectionTextsChanged();
	}

	public void RequestSelection(LedSelectionRequest request)
	{
		if (CanvasControl is null)
		{
			return;
		}

		// Checks run in order: box phase, then empty request, then per-pixel, then whole-fixture
		// selection.
		if (request.Box != LedBoxPhase.None)
		{
			// Begin passes true; every other non-None phase passes false.
			CanvasControl.BoxSelectPixels(request.Pixels, request.Box == LedBoxPhase.Begin);
			return;
		}

		if (request.Pixels.Count == 0)
		{
			// An empty request clears the selection only in Replace mode; Add or Toggle with no
			// pixels does nothing.
			if (request.Mode == PixelSelectMode.Replace)
			{
				CanvasControl.ClearSelection();
			}
			return;
		}

		if (!request.WholeFixtures)
		{
			CanvasControl.SelectPixels(request.Pixels, request.Mode);
			return;
		}

		// Pixels collapse to distinct fixture ids, so three pixels on two fixtures give two ids
		// and Toggle flips each fixture once; Replace and Add differ only in the flag passed to
		// Select.
		var fixtureIds = request.Pixels.Select(p => p.FixtureId).Distinct().ToList();
		switch (request.Mode)
		{
			case PixelSelectMode.Replace:
				CanvasControl.Select(fixtureIds, false);
				return;
			case PixelSelectMode.Add:
				CanvasControl.Select(fixtureIds, true);
				return;
			case PixelSelectMode.Toggle:
				foreach (var fixtureId in fixtureIds)
				{
					CanvasControl.ToggleSelect(fixtureId);
				}
				return;
			default:
				return;
		}
	}

	public ICommand SelectUnselectAllGroupsCommand => _selectUnselectAllGroupsCommand;

	public ICommand SelectGroupCommand => _selectGroupCommand;

	public ICommand SelectFixtureCommand => _selectFixtureCommand;

	/// <summary>
	/// True as soon as one group is selected, so the label switches to "DeselectAll".
	/// </summary>
	private bool areAnyGroupsSelected =>
		FixtureLogicalGroupsWithPoints is not null && FixtureLogicalGroupsWithPoints.Any(g => g.Group.IsSelected);

	public string SelectUnselectAllGroupsText => areAnyGroupsSelected
		? FindLocalizedStringOrReturnTheKey("DeselectAll")
		: FindLocalizedStringOrReturnTheKey("SelectAll");

	private void SelectDeselectAllGroups()
	{
		if (areAnyGroupsSelected)
		{
			// The selected groups are snapshotted with ToList before deselecting, because
			// deselecting changes the IsSelected flag the filter reads.
			foreach (var group in FixtureLogicalGroupsWithPoints.Where(g => g.Group.IsSelected).ToList())
			{
				CanvasControl?.DeselectGroup(group.Group.Id);
			}
		}
		else
		{
			foreach (var group in FixtureLogicalGroupsWithPoints)
			{
				CanvasControl?.SelectGroup(group.Group.Id);
			}
		}
		this.RaisePropertyChanged(nameof(SelectUnselectAllGroupsText));
	}

	private void SelectGroup(object? parameter)
	{
		if (parameter is not IFixtureLogicalGroupWithPoints group || CanvasControl is null)
		{
			return;
		}

		// Command toggles just this group; a plain click on a group that exactly matches the
		// current selection clears it; any other plain click selects only this group.
		if (_keyboardProvider.CommandKeyPressed)
		{
			if (group.Group.IsSelected)
			{
				CanvasControl.DeselectGroup(group.Group.Id);
			}
			else
			{
				CanvasControl.SelectGroup(group.Group.Id);
			}
		}
		else if (GroupsPanelViewModel.IsExactlyTheSelection(group.Group, ((ISelectionView)CanvasControl).SelectedFixtureIds))
		{
			CanvasControl.ClearSelection();
		}
		else
		{
			CanvasControl.SelectOnlyGroup(group.Group.Id);
		}

		OnFixturesLogicalGroupSelectionChanged(false);
	}

	private void SelectFixture(object? a)
	{
		if (a is not LedFixtureCard fixtureCard)
		{
			return;
		}

		// Command takes precedence over Shift; the visible fixture order is passed so a Range
		// gesture can span cards.
		var gesture = _keyboardProvider.CommandKeyPressed
			? RALBENOR.Services.SelectGesture.Toggle
			: _keyboardProvider.ShiftKeyPressed
				? RALBENOR.Services.SelectGesture.Range
				: RALBENOR.Services.SelectGesture.Plain;

		Services.FixtureSelection.Click(fixtureCard.Presenter.FixtureId, gesture, GetVisibleFixtureIds());
	}

	private List<Guid> GetVisibleFixtureIds()
	{
		return Fixtures.OfType<LedFixtureCard>().Select(c => c.Presenter.FixtureId).ToList();
	}

	public ICommand SelectUnselectAllLedMappedFixturesCommand => _selectUnselectAllLedMappedFixturesCommand;

	/// <summary>
	/// True whenever at least one fixture is selected, not only when all are.
	/// </summary>
	private bool areAllFixtureFixturesSelected =>
		CanvasControl is not null && ((ISelectionView)CanvasControl).SelectedFixtureIds.Count > 0;

	public string SelectUnselectAllFixturesText => areAllFixtureFixturesSelected
		? FindLocalizedStringOrReturnTheKey("DeselectAll")
		: FindLocalizedStringOrReturnTheKey("SelectAll");

	private void SelectDeselectPointsForAllMappedFixtures()
	{
		// With no fixtures nothing changes and the label is not refreshed.
		if (!Fixtures.OfType<object>().Any())
		{
			return;
		}
		if (areAllFixtureFixturesSelected)
		{
			Services.FixtureSelection.ClickEmpty();
		}
		else
		{
			Services.FixtureSelection.SelectAll(GetVisibleFixtureIds());
		}
		this.RaisePropertyChanged(nameof(SelectUnselectAllFixturesText));
	}

	public ShowSessionPhase Phase => ShowSessionPhase.Pages;

	/// <summary>
	/// Reads 0 when no session is current.
	/// </summary>
	private int CurrentSessionNumber => ((IShowSessionHost)Services.ShowManager).CurrentSession?.Number ?? 0;

	public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
	{
		// OnSessionDetached runs when the session lifetime is disposed, clearing groups and
		// incremental tracking state.
		Disposable.Create(OnSessionDetached).DisposeWith(sessionLifetime);
		var projection = Services.LedMappingProjection.Projection;
		if (projection is not null)
		{
			_renderProjection = projection;
			// Subscription and active-canvas sync happen only when a projection exists.
			projection.Changed.Subscribe(OnProjectionChanged).DisposeWith(sessionLifetime);
			projection.SetActiveCanvas(ActiveCanvas?.Id);
			Disposable.Create(() =>
			{
				// Cleared only if it is still this session's projection, so one session's cleanup
				// cannot wipe a later session's projection.
				if (ReferenceEquals(_renderProjection, projection))
				{
					_renderProjection = null;
				}
			}).DisposeWith(sessionLifetime);
		}
		// The selection is redrawn from the presenter cache's SelectionChanged and the
		// projection's changes; no per-frame poll is needed.
	}

	private void OnSessionDetached()
	{
		// The session's groups and per-card subscriptions go with it.
		_fixtureLogicalGroups.Clear();
		ClearIncrementalTrackingState();
	}

	private void ClearSceneTiles()
	{
		// Only the show's video scenes go, tiles and descriptions; built-in scenes and variations stay.
		foreach (var tile in sceneTiles.Where(t => t.SceneDescription is VideoSceneDescription).ToList())
		{
			tile.Dispose();
			sceneTiles.Remove(tile);
		}
		var baked = _scenes.OfType<VideoSceneDescription>().ToList();
		foreach (var vid in baked)
		{
			_scenes.Remove(vid);
		}
	}
}
