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
		ReportLedMappingEvent(AnalyticsEvents.FullscreenToggled, "canvas_toolbar", new Dictionary<string, object?> { ["enabled"] = IsFullscreenMode });
	}

	public ICommand RefreshMonitorsCommand => refreshMonitorsCommand;

	private void RefreshMonitors()
	{
		// 1. Enumerate monitors using the platform-specific logic
		IReadOnlyList<MonitorInfo> monitors;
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
		// The previous selection is captured before clearing because the collection is rebuilt
		// with new instances; the old reference would no longer be among them.
		AvailableMonitors.Clear();
		foreach (var m in monitors)
		{
			AvailableMonitors.Add(m);
		}
		UiLogger.LogInfo($"[ExternalDisplay] Refreshed monitors: {monitors.Count} found.");

		// Try to preserve or default selection
		if (previousSelection is not null)
		{
			// Monitors are matched by name rather than by instance, so the selection survives a
			// refresh only when a monitor with the same name is still present. If none matches,
			// the old selection is left as it was.
			var match = AvailableMonitors.FirstOrDefault(m => m.Name == previousSelection.Name);
			if (match is not null)
			{
				SelectedExternalMonitor = match;
			}
		}

		// 3. Initialize ExternalDisplayItems per monitor
		foreach (var item in ExternalDisplayItems)
		{
			item.Dispose();
		}
		ExternalDisplayItems.Clear();
		// Each refresh disposes the previous per-monitor throttled subscriptions before building
		// new ones; without this, stale items would keep publishing state changes after they are
		// removed from the list.
		monitorItemsLifetime.Dispose();
		monitorItemsLifetime = new CompositeDisposable();
		var showServiceForMonitors = ShowFileService;
		foreach (var monitor in monitors)
		{
			// The index is copied into a local so each lambda captures this monitor's value rather
			// than the loop variable.
			var monitorIndex = monitor.Index;
			IObservable<bool> isRouted;
			if (showServiceForMonitors is not null)
			{
				// Each item's routed flag is derived from the show state, and DistinctUntilChanged
				// makes it emit only when this monitor's routed status actually flips, not on
				// every unrelated state change.
				isRouted = showServiceForMonitors.StateChanged
					.Select(state => state.DisplayRoutings.Any(routing => routing.MonitorIndex == monitorIndex))
					.DistinctUntilChanged();
			}
			else
			{
				isRouted = Observable.Return(false);
			}

			var item = new ExternalDisplayItemViewModel(monitor, (itemVm) => StopSingleExternalDisplayAsync(itemVm), isRouted, FindLocalizedStringOrReturnTheKey("ExternalDisplayPrimary"));
			if (showServiceForMonitors is not null)
			{
				// A routing already committed in the show takes precedence over saved per-monitor
				// preferences; preferences are used only when no routing exists for this monitor
				// index.
				var committedRouting = showServiceForMonitors.Current.DisplayRoutings.FirstOrDefault(routing => routing.MonitorIndex == monitorIndex);
				if (committedRouting is not null)
				{
					item.FollowActive = committedRouting.Mode == RoutingMode.FollowActive;
					item.MergeAllCanvases = committedRouting.MergeAllCanvases;
					// The resolution is applied only if it matches one of the offered options
					// exactly; otherwise the item keeps its default.
					var resolution = PreviewResolutionOptions.FirstOrDefault(option => option.Width == committedRouting.Width && option.Height == committedRouting.Height);
					if (resolution is not null)
					{
						item.SelectedResolution = resolution;
					}
				}
				else
				{
					var preference = MainWindowViewModel.AppSettings.GetExternalDisplayPreference(monitor.Name);
					if (preference is not null)
					{
						item.MergeAllCanvases = preference.MergeAllCanvases;
						var resolution = PreviewResolutionOptions.FirstOrDefault(option => option.Width == preference.Width && option.Height == preference.Height);
						if (resolution is not null)
						{
							item.SelectedResolution = resolution;
						}
					}
				}
			}

			// The item is added before its change stream is subscribed. WhenAnyValue emits current
			// values on subscription, so the throttled stream publishes once about 50 ms later
			// with the initial state.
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
			// PublishExternalDisplayStateChange runs on the main thread because of the ObserveOn
			// above, after a 50 ms quiet period. For example, a slider dragged for one second
			// publishes once, after the drag stops.
			var itemSub = monitorStateChanges.Subscribe(
				_ => PublishExternalDisplayStateChange(item));
			monitorItemsLifetime.Add(itemSub);
		}
	}

	private void ApplySceneToConnectedPoints(ISceneDescription oldScene)
	{
		// Undo entries that edit scene parameters are discarded because the projectors they refer
		// to are about to be disposed.
		undoRedoManager.RemoveCommandsOfType<ISceneParameterCommand>();

		// Dispose all scene projectors and clear cache
		lock (sceneProjectorsLock)
		{
			foreach (var projector in sceneProjectors.Values)
			{
				projector.Dispose();
			}
			sceneProjectors.Clear();
			renderedScenes.Clear();
		}
	}

	private void OnActiveSceneDescriptionChanged()
	{
		SceneDescription = null;
	}

	private async void EditScene(ISceneTileViewModel? sceneTileViewModel)
	{
		if (sceneTileViewModel is null) return;

		var window = new SceneDescriptionsWindow();
		window.SetSelectedScene(sceneTileViewModel.Scene);
		await window.ShowDialog<SceneDescriptionsWindow?>(MainWindow);
		window.TooliPopup.Close();
	}

	public void SaveCurrentSceneParametersToCanvas()
	{
		if (ActiveCanvas is null || SelectedScene is null) return;
		var sceneName = SelectedScene.Name;
		if (string.IsNullOrEmpty(sceneName)) return;

		var state = GetCurrentLedMappingSceneParameterState();
		ActiveCanvas.SaveContentParameters(sceneName, state);
	}

	private async void DuplicateScene(ISceneTileViewModel? sceneTileViewModel)
	{
		if (sceneTileViewModel is null) return;

		var clonedScene = sceneTileViewModel.Scene.Clone();

		// Update the name to indicate it's a copy
		var baseName = sceneTileViewModel.Name;
		// A copy of "Wash" becomes "Wash (Copy)"; the name is not checked for uniqueness here.
		var newName = $"{baseName} (Copy)";
		clonedScene.Name = newName;

		// Create WriteableBitmap for thumbnail rendering
		var fixture = SelectedFixture ?? (FixtureViewModels.Count > 0 ? FixtureViewModels[0].Fixture : null);
		if (fixture is null)
		{
			return;
		}
		var writeableBitmap = new WriteableBitmap(new PixelSize((int)fixture.Width, (int)fixture.Height), new Vector(96, 96), RenderingFormat, AlphaFormat.Opaque);

		// Render the thumbnail
		await RenderSceneIfNotRendered(clonedScene, sceneTileViewModel, writeableBitmap);

		// Add the cloned scene
		sceneTiles.Add(new SceneTileViewModel(clonedScene, false, writeableBitmap!, sceneTileViewModel.IsCustomSize));
	}

	private async void DeleteScene(ISceneTileViewModel? sceneTileViewModel)
	{
		if (sceneTileViewModel is null) return;

		// Remove from ObservableCollections
		sceneTiles.Remove(sceneTileViewModel);
		sceneDescriptions.Remove(sceneTileViewModel.Scene);

		// Cleanup
		sceneTileViewModel.Dispose();
	}

	private async Task RenderSceneIfNotRendered(ISceneDescription scene, ISceneTileViewModel tileViewModel, WriteableBitmap? writeableBitmap)
	{
		// A render is skipped when the tile already holds a render matching the scene's save time,
		// or while another render of this tile is in progress.
		if ((tileViewModel.Scene.RenderedSceneTime != scene.SaveTimeUTC) && (!tileViewModel.IsRendering))
		{
			await RenderScene(scene, tileViewModel, writeableBitmap);
		}
	}

	private async void RenameSceneAsync(ISceneTileViewModel? sceneTileViewModel)
	{
		if (sceneTileViewModel is null) return;

		var context = RalbenorDialogContext.ForWindow(MainWindow);
		var r = await popupService.ShowInputAsync(new InputPopupRequest
		{
			Title = sceneTileViewModel.Scene.Name,
			Header = FindLocalizedStringOrReturnTheKey("SceneName"),
			Watermark = FindLocalizedStringOrReturnTheKey("EnterSceneName"),
			Text = sceneTileViewModel.Scene.Name,
		}, context);
		if (string.IsNullOrWhiteSpace(r))
			return;

		// Update the scene name
		sceneTileViewModel.Scene.Name = r;

		// Trigger UI update
		sceneTileViewModel.ValidateName(false);
		sceneTileViewModel.ValidateName(true);
	}

	public async Task RefreshAllThumbnailsAsync()
	{
		if (SceneTileViewModels.Count == 0)
		{
			return;
		}

		foreach (SceneTileViewModel tileViewModel in SceneTileViewModels)
		{
			try
			{
				// Tiles already claimed by another render are skipped rather than waited on; the
				// rendering scope then releases the claim when the iteration ends, including on
				// continue or an exception.
				if (!tileViewModel.TryAcquireRenderForRefreshAll())
				{
					continue;
				}
				using var scope = tileViewModel.BeginRenderingScope();

				var scene = TryFindMatchingScene(tileViewModel.Scene);
				if (scene is null)
				{
					continue;
				}

				// Clear sceneRendered state so the scene gets re-rendered
				projections.ClearSceneRendered(scene.SceneDescriptionId);

				// Delete stale pre-rendered scene descriptions
				if (scene is IPreRenderedSceneDescription preRenderedScene)
				{
					preRenderedScene.ClearPreRenderedScenes();
				}

				var deviceThumbnail = SelectedFixture;

				if (deviceThumbnail is null)
				{
					continue;
				}

				// Get the canvas selected in the UI for the thumbnail render.
				// Copies inherit the source scene's saved target; do not redirect
				// a copy to the currently active canvas when the user renders it.
				var thumbnailCanvas = TryResolveSceneRenderCanvas(tileViewModel.Scene) ?? GetThumbnailRenderCanvas();
				var canvasSize = new Size((int)deviceThumbnail.Width, (int)deviceThumbnail.Height);
				var writeableBitmap = thumbnailCanvas?.Id is Guid tileCanvasId
					? EnsureSceneTileRenderCanvasBitmap(tileCanvasId, canvasSize)
					: new WriteableBitmap(new PixelSize((int)canvasSize.Width, (int)canvasSize.Height), new Vector(96, 96), RenderingFormat, AlphaFormat.Opaque);
				await RenderScene(scene, tileViewModel, writeableBitmap, thumbnailCanvas);
			}
			catch (Exception ex)
			{
				// Log but don't crash on individual scene failures
				UiLogger.LogError($"[RefreshAllThumbnails] Failed to refresh thumbnail for scene {tileViewModel.Scene.Name}: {ex.Message}");
			}
		}
	}

	public ICommand MapUnmapSelectedPointsCommand => mapUnmapSelectedPointsCommand;

	public ICommand SelectAllLedPointsCommand => selectAllLedPointsCommand;

	public ICommand ToggleGroupMappingCommand => toggleGroupMappingCommand;

	public ICommand ToggleFixtureMappingCommand => toggleFixtureMappingCommand;

	private async void ToggleFixtureMappingAsync()
	{
		MapOrUnMapSelectedFixtures(!LedCardsVM.IsMapped);
	}

	public bool IsSidebarFocused { get; set; }

	private void SelectAllDMXPoints()
	{
		if (IsSidebarFocused)
		{
			SelectAllLedFixturePoints();
			return;
		}

		var store = Services.LedPixelStore;
		var pixels = store.Pixels;
		var selected = new System.Collections.Generic.List<PixelRef>();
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

		this.RaisePropertyChanged(nameof(SelectUnselectAllGroupsText));
	}

	public void ClearAllSelection()
	{
		if (FixtureLogicalGroupsWithPoints is not null)
		{
			this.RaisePropertyChanged(nameof(SelectUnselectAllGroupsText));
		}

		CanvasControl?.ClearSelection();
	}

	private async void EditFixtureLedGroupMappingAsync(IFixtureLogicalGroupWithPoints selectedFixtureGroup)
	{
		if (!selectedFixtureGroup.AreFixtureDefinitionsInitialized)
		{
			var t = selectedFixtureGroup.InitializeFixtures();
		}

		var defs = selectedFixtureGroup.Fixtures
			.Select(f => f.Definition)
			.Distinct()
			.ToList();

		if (defs.Count == 0)
		{
			return;
		}

		var context = RalbenorDialogContext.ForWindow(MainWindow);
		await popupService.ShowContentPopupAsync(new ContentPopupRequest
		{
			CreateContent = () => new GroupContentPopup
			{
				// DataContext set by popup service
				FixtureLogicalGroupWithPoints = selectedFixtureGroup,
			},
			Size = new Size(600, 480),
			CanClose = true,
			CanMinimize = true,
			CanMaximizeOrRestoreWindow = true,
			Mode = RalbenorPopupMode.NonBlocking,
			BackgroundDim = false,
			TooliIsOpen = false,
		}, context);
	}

	private Task SetFixturesMappedAsync(IEnumerable<Guid> fixtureIds, bool isMapped)
	{
		return ApplyLedMappingEditAsync(canvasId => CreateMappedStateEdit(canvasId, fixtureIds, isMapped));
	}

	public bool IsSelectedPointsMapped => selectedPointsSummary.FirstSelectedIsMapped;

	public string MapButtonText => IsSelectedPointsMapped
		? FindLocalizedStringOrReturnTheKey("Unmap")
		: FindLocalizedStringOrReturnTheKey("Mapped");

	public string MapButtonIcon => IsSelectedPointsMapped
		? "fas fa-eye-slash"
		: "fas fa-eye";

	public bool IsMapUnmapEnabled
	{
		get => isMapUnmapEnabled;
		set => this.SetAndRaise(ref isMapUnmapEnabled, value, nameof(IsMapUnmapEnabled));
	}

	private void OnFixtureSelectionChanged(FixtureSelectionChangedEventArgs e)
	{
		// Selection events can arrive from other threads; the handler re-posts itself to the UI
		// thread before touching bound state.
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

		// Box-drag phases are handled before the empty-pixels check, so a box that currently
		// covers no pixels still begins or continues the drag.
		if (request.Box != LedBoxPhase.None)
		{
			CanvasControl.BoxSelectPixels(request.Pixels, request.Box == LedBoxPhase.Begin);
			return;
		}

		// An empty Replace request clears the selection; an empty Add or Toggle request does
		// nothing.
		if (request.Pixels.Count == 0)
		{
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

		// When whole fixtures are requested, pixels collapse to distinct fixture ids, so a fixture
		// with several selected pixels is toggled only once.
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

	public ICommand SelectUnselectAllGroupsCommand => selectUnselectAllGroupsCommand;

	public ICommand SelectGroupCommand => selectGroupCommand;

	public ICommand SelectFixtureCommand => selectFixtureCommand;

	private bool areAnyGroupsSelected =>
		FixtureLogicalGroupsWithPoints is not null && FixtureLogicalGroupsWithPoints.Any(g => g.Group.IsSelected);

	public string SelectUnselectAllGroupsText => areAnyGroupsSelected
		? FindLocalizedStringOrReturnTheKey("DeselectAll")
		: FindLocalizedStringOrReturnTheKey("SelectAll");

	private void SelectDeselectAllGroups()
	{
		if (areAnyGroupsSelected)
		{
			// The selected groups are copied to a list first because deselecting changes
			// IsSelected while the collection is being enumerated.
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

		// With the command key held, a click toggles just this group. Without it, clicking the
		// group that already forms the exact selection clears it; otherwise the selection becomes
		// only that group.
		if (keyboardState.CommandKeyPressed)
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

		// Command toggles a fixture and Shift extends from the anchor; the visible order is passed
		// so range selection follows the card list.
		var gesture = keyboardState.CommandKeyPressed
			? RALBENOR.Services.SelectGesture.Toggle
			: keyboardState.ShiftKeyPressed
				? RALBENOR.Services.SelectGesture.RangeFromAnchor
				: RALBENOR.Services.SelectGesture.Replace;

		Services.FixtureSelection.Click(fixtureCard.Presenter.FixtureId, gesture, GetVisibleFixtureIds());
	}

	private List<Guid> GetVisibleFixtureIds()
	{
		return Fixtures.OfType<LedFixtureCard>().Select(c => c.Presenter.FixtureId).ToList();
	}

	public ICommand SelectUnselectAllLedMappedFixturesCommand => selectUnselectAllLedMappedFixturesCommand;

	private bool areAllFixtureFixturesSelected =>
		CanvasControl is not null && ((ISelectionView)CanvasControl).SelectedFixtureIds.Count > 0;

	public string SelectUnselectAllFixturesText => areAllFixtureFixturesSelected
		? FindLocalizedStringOrReturnTheKey("DeselectAll")
		: FindLocalizedStringOrReturnTheKey("SelectAll");

	private void SelectDeselectPointsForAllMappedFixtures()
	{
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

	private int CurrentSessionNumber => ((IShowSessionHost)Services.ShowManager).CurrentSession?.Number ?? 0;

	public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
	{
		// This detach handler is registered first in the session lifetime.
		Disposable.Create(OnSessionDetached).DisposeWith(sessionLifetime);
		var projection = Services.LedMappingProjection.Projection;
		if (projection is not null)
		{
			this.projection = projection;
			projection.Changed.Subscribe(OnProjectionChange).DisposeWith(sessionLifetime);
			projection.SetActiveCanvas(ActiveCanvas?.Id);
			Disposable.Create(() =>
			{
				// The projection field is cleared only if it still holds this session's
				// projection, so a later session's projection is not wiped out.
				if (ReferenceEquals(this.projection, projection))
				{
					this.projection = null;
				}
			}).DisposeWith(sessionLifetime);
		}
		if (CanvasControl is not null && frameClock is not null)
		{
			// Revisions are reset to -1 so the first frame of the new session always redraws the
			// selection.
			lastRenderedSelectionRevision = -1;
			lastRenderedGroupSelectionRevision = -1;
			frameClock.OnFrame(ProcessSelectionFrame).DisposeWith(sessionLifetime);
		}
	}

	private void OnSessionDetached()
	{
		showStateSubscriptions.Dispose();
		showStateSubscriptions = new CompositeDisposable();
		sessionSubscriptions.Dispose();
		sessionSubscriptions = new CompositeDisposable();
		fixtureLogicalGroupsWithPoints.Clear();
		ClearIncrementalTrackingState();
		sceneFieldSubscriptions.Clear();
		sceneFieldUpdatingGuard.Clear();
		PendingProjectionChangeHandle.Clear();
	}

	private void ClearSceneTiles()
	{
		foreach (var tile in sceneTiles)
		{
			tile.Dispose();
		}
		sceneTiles.Clear();
		// Video scenes are removed from the descriptions along with the tiles.
		var baked = sceneDescriptions.OfType<VideoSceneDescription>().ToList();
		foreach (var vid in baked)
		{
			sceneDescriptions.Remove(vid);
		}
	}
}
