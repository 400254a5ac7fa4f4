    /*
     * Handles the reactive callbacks of the LED mapping page view model: scene and UI toggles,
     * undo and redo, active-canvas changes, and pixel-setting changes. LED size, grid size,
     * opacity, color mode and active strategy changes all call ReapplyAllArrangements, and the
     * first three also push the active canvas into the show store through PropagateCanvasToStore.
     * Two flags, _suppressCanvasPropertyBinding and _suppressPreviewOpacityBinding, gate those
     * writes so that values read back from stored canvas state do not loop into another reapply or
     * store write. Pixel and fixture lookups go through _renderProjection and the fixture store,
     * and content sources come from an optional factory. Nested types hold program-switch data,
     * keyed subscriptions, and the show-session hookup that attaches the show and later detaches
     * it.
     */
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Disposables.Fluent;
    using System.Reactive.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Avalonia.Controls;
    using Avalonia.Media;
    using DynamicData;
    using RALBENOR.Avalonia.Models.LedMapping;
    using RALBENOR.Avalonia.ViewModels.Controls.LedMapping;
    using RALBENOR.Avalonia.Views.Controls;
    using RALBENOR.Commands.Core;
    using RALBENOR.Data.Fixtures;
    using RALBENOR.Data.Models.LedMapping;
    using RALBENOR.Data.Models.Selection;
    using RALBENOR.Data.Models.State;
    using RALBENOR.Data.Models.State.LedMapping;
    using RALBENOR.Data.Services;
    using RALBENOR.Models.LedMapping;
    using RALBENOR.Rendering;
    using RALBENOR.Rendering.Abstractions;
    using RALBENOR.Rendering.Services;
    using RALBENOR.Services;
    using RALBENOR.Services.LedMapping;
    using RALBENOR.Utils;
    using RALBENOR.Utils.LedMapping;
    using RALBENOR.ViewModels.Controls.LedMapping;
    using RALBENOR.ViewModels.Show;
    using RalvoVo.Contracts.Analytics;
    using ReactiveUI;
    using Splat;

    namespace RALBENOR.ViewModels;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;

    /// <summary>
    /// LED mapping orchestration layer: canvas lifecycle, scene selection, arrangement path
    /// reapplication, grid size, and opacity.
    /// </summary>
    public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel,
        IAddStripAssistant, IGroupMultiSelectActions, IShowSessionParticipant
    {
        /// <summary>
        /// True only when no canvas load is in progress and the canvas is a CanvasViewModel with a
        /// non-empty RenderCanvasId; any other ICanvasViewModel implementation yields false.
        /// </summary>
        private bool HasLedCanvasForActiveScene(ICanvasViewModel canvas) =>
            !_isLoadingCanvases && canvas is CanvasViewModel cvm && !string.IsNullOrEmpty(cvm.RenderCanvasId);
        private void SyncCanvasParametersIntoActiveCanvas(ICanvasViewModel canvas)
        {
            // Only CanvasViewModel instances receive scene parameters; other canvas
            // implementations are left untouched.
            if (canvas is CanvasViewModel cvm)
                ApplySceneParamsForCanvas(cvm);
        }

        // Scene / UI event handlers

        private bool ShowRestore(WorkingRevert w) => !AreCanvasStatesEquivalent(w.Before.ActiveProgram?.CanvasStates, w.After.ActiveProgram?.CanvasStates);

        /// <summary>
        /// Reloads the canvases from the store and ignores the revert's contents.
        /// </summary>
        private void OnShowRestore(WorkingRevert w) => ResyncCanvasesFromStore();

        /// <summary>
        /// The returned task is discarded, so the handler returns before the undo completes and any
        /// exception from it is not observed here.
        /// </summary>
        private void OnUndo() => _ = _commandManager.UndoAsync();

        /// <summary>
        /// Discarded like OnUndo, so the redo runs without being awaited.
        /// </summary>
        private void OnRedo() => _ = _commandManager.RedoAsync();

        private Task OnManualSave(CancellationToken _)
        {
            // Saving happens synchronously, so the token is never consulted and the returned task
            // is already completed.
            SaveCanvasesToCurrentProgram();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The locked flag is kept in _arePositionsLocked, and the change is raised under
        /// ArePositionsLocked.
        /// </summary>
        private void OnPositionsLockedChanged(bool locked)
        {
            SetAndRaise(ref _arePositionsLocked, locked, nameof(ArePositionsLocked));
        }

        /// <summary>
        /// Requires both conditions: a scene of any other type yields false even when it has
        /// parameters.
        /// </summary>
        private bool HasScenesWithSettings(ISceneDescription scene) =>
            scene is DefaultSceneDescription && HasSceneParams(scene);

        private void OnSceneListViewModeToggle()
        {
            // The flip happens before reporting, so the event carries the new mode; switching from
            // tile to list sends "list".
            IsSceneListViewMode = !IsSceneListViewMode;
            ReportLedMappingEvent(AnalyticsEvents.SceneViewModeToggled, "scene_selection",
                new Dictionary<string, object?> { ["mode"] = IsSceneListViewMode ? "list" : "tile" });
        }

        private void OnAutomationControlsToggle()
        {
            // As with the scene view toggle, "enabled" reports the state after the flip.
            ShowAutomationControls = !ShowAutomationControls;
            ReportLedMappingEvent(AnalyticsEvents.AutomationControlsToggled, "scene_parameters",
                new Dictionary<string, object?> { ["enabled"] = ShowAutomationControls });
        }

        /// <summary>
        /// The dictionary argument is ignored; any tooltip map change only re-raises
        /// AddCanvasTooltip so bindings read it again.
        /// </summary>
        private void OnAddCanvasTooltipChanged(IReadOnlyDictionary<string, string> _) =>
            this.RaisePropertyChanged(nameof(AddCanvasTooltip));

        /// <summary>
        /// This collection-change overload re-raises CanAddCanvas and CanRemoveCanvas, so add and
        /// remove availability is re-evaluated whenever the collection changes.
        /// </summary>
        private void OnAddCanvasTooltipChanged(object? _, NotifyCollectionChangedEventArgs __)
        {
            this.RaisePropertyChanged(nameof(CanAddCanvas));
            this.RaisePropertyChanged(nameof(CanRemoveCanvas));
        }

        /// <summary>
        /// Each change is written straight into the application settings.
        /// </summary>
        private void OnSceneListViewModeChanged(bool value) =>
            MainWindowViewModel.AppSettings.SceneListViewMode = value;

        /// <summary>
        /// Before _renderProjection exists, canvas changes are ignored. A null canvas clears the active canvas id.
        /// </summary>
        private void OnCanvasChanged(ICanvasViewModel? canvas)
        {
            if (_renderProjection is null) return;
            _renderProjection.SetActiveCanvas(canvas?.Id);
        }

        private void UpdateUndoEnabled(bool hasItem) => UndoEnabled = hasItem;

        private void UpdateRedoEnabled(bool hasItem) => RedoEnabled = hasItem;

        /// <summary>
        /// The scene argument is unused; a scene change of this type only reapplies the
        /// arrangements.
        /// </summary>
        private void RecompileRtAfterScene(RhiSceneDescription _) => ReapplyAllArrangements();

        /// <summary>
        /// Same behaviour as the RhiSceneDescription overload, for the general scene interface.
        /// </summary>
        private void RecompileRtAfterScene(ISceneDescription _) => ReapplyAllArrangements();

        private void RefreshLogicalGroups(Unit _)
        {
            // Both notifications are raised together so the group list and its HasFixtureGroups
            // flag stay consistent.
            this.RaisePropertyChanged(nameof(FixtureLogicalGroupsWithPoints));
            this.RaisePropertyChanged(nameof(HasFixtureGroups));
        }

        /// <summary>
        /// Every LED size change reapplies the arrangements; one not read from canvas state goes into the
        /// show. The analytics event fires only for the first change, because _ledSizeChangeReported is
        /// never reset here.
        /// </summary>
        private void RecompileRtAfterLedSize(double _)
        {
            // Arrangements are reapplied before the store write, so the store receives the canvas
            // after the new size has taken effect.
            ReapplyAllArrangements();
            if (!_suppressCanvasPropertyBinding) PropagateCanvasToStore(withKnobs: false);
            if (!_ledSizeChangeReported)
            {
                _ledSizeChangeReported = true;
                ReportLedMappingEvent(AnalyticsEvents.LedSizeChanged, "pixel_settings");
            }
        }

        private void OnSelectionStrategyChanged(ISelectionStrategy strategy)
        {
            // The strategy must be non-null, because DisplayName is read from it directly for the
            // event payload.
            ReportLedMappingEvent(AnalyticsEvents.SelectionStrategyChanged, "pixel_settings",
                new Dictionary<string, object?> { ["strategy"] = strategy.DisplayName });
        }

        /// <summary>
        /// Opacity analytics fires only once, because _previewOpacityChangeReported stays set after the first change.
        /// </summary>
        private void OnPreviewOpacityChanged(double _)
        {
            if (_previewOpacityChangeReported) return;
            _previewOpacityChangeReported = true;
            ReportLedMappingEvent(AnalyticsEvents.PreviewOpacityChanged, "canvas_settings");
        }

        /// <summary>
        /// The color mode value is unused; any change reapplies all arrangements.
        /// </summary>
        private void RecompileRtAfterColorMode(PixelColorMode _) => ReapplyAllArrangements();

        private void RecompileRtAfterActiveStrategy(uint _) => ReapplyAllArrangements();

        /// <summary>
        /// Unlike the handlers above, a render-target swap reapplies only the current arrangement
        /// path.
        /// </summary>
        private void ReapplyArrangementPathAfterRtSwap(Unit _) => ReapplyCurrentArrangementPath();

        /// <summary>
        /// The long argument is ignored; each program switch recomputes the grid size from the
        /// arrangement path.
        /// </summary>
        private void StampGridSizeOnProgramSwitch(long _) => StampGridSizeFromArrangementPath();

        /// <summary>
        /// While _suppressCanvasPropertyBinding is set, incoming grid sizes are ignored, so writing the grid size back from a
        /// program switch does not loop into another reapply. Other grid sizes go into the show.
        /// </summary>
        private void ApplyGridSizeOnActiveCanvas((uint cols, uint rows) sz)
        {
            if (_suppressCanvasPropertyBinding) return;
            var (cols, rows) = sz;
            // The new columns and rows are set on the canvas before the reapply; a canvas that is
            // not a CanvasViewModel is skipped, but the reapply and store write still run.
            if (ActiveCanvas is CanvasViewModel cvm) { cvm.GridColumns = cols; cvm.GridRows = rows; }
            ReapplyAllArrangements();
            PropagateCanvasToStore(withKnobs: false);
        }

        /// <summary>
        /// While _suppressPreviewOpacityBinding is set, opacity changes are not pushed onto the active canvas and nothing is
        /// reapplied. An opacity read from canvas state (_suppressCanvasPropertyBinding) is not written back to the show.
        /// </summary>
        private void ApplyOpacityOnActiveCanvas(double value)
        {
            if (_suppressPreviewOpacityBinding) return;
            // The opacity is stored on the canvas first; a non-CanvasViewModel canvas is skipped
            // while the reapply still happens.
            if (ActiveCanvas is CanvasViewModel cvm) cvm.PreviewOpacity = value;
            ReapplyAllArrangements();
            if (!_suppressCanvasPropertyBinding) PropagateCanvasToStore(withKnobs: false);
        }

        /// <summary>
        /// The collection argument is ignored; any change to the grouped fixtures rebuilds the
        /// pixel presentation.
        /// </summary>
        private void RebuildFromFixturesChanged(ReadOnlyObservableCollection<IFixtureLogicalGroupWithPoints> _) => RefreshPixelPresentation();

        private int? GetPixelIndex(PixelRef pixel)
        {
            // Returns null when the projection has no index for the pixel. Unlike
            // GetPixelIndicesOf, this method does not guard against a null _renderProjection.
            if (!_renderProjection.TryGetPixelIndex(pixel, out var index)) return null;
            return index;
        }

        private (int Start, int End)? GetFixtureAddressRange(Guid fixtureId)
        {
            // An unknown fixture id yields null; otherwise the fixture's absolute start and end
            // addresses are returned as given.
            var fixture = Services.FixtureStore.GetFixture(fixtureId);
            if (fixture is null) return null;
            return (fixture.AbsoluteStartAddress, fixture.AbsoluteEndAddress);
        }

        private void UpdateArrangementPath(ArrangementPath path) => CurrentArrangementPath = path;

        private void OnGroupBrushChanged(IBrush _)
        {
            // The group brush only affects colors in Group mode, so the refresh is skipped in
            // every other color mode.
            if (ColorMode == PixelColorMode.Group) RefreshPerPixelColors();
        }

        /// <summary>
        /// Falls back to an empty list when _renderProjection is not yet set.
        /// </summary>
        private IReadOnlyList<int> GetPixelIndicesOf(Guid fixtureId) =>
            _renderProjection?.PixelIndicesOf(fixtureId) ?? Array.Empty<int>();

        /// <summary>
        /// Fixture, group and routing changes all end in the same RefreshPixelPresentation call;
        /// their arguments are ignored.
        /// </summary>
        private void RefreshPixelsAfterFixtureChange(Unit _) => RefreshPixelPresentation();

        private void RefreshPixelsAfterGroupChange(Unit _) => RefreshPixelPresentation();

        private void RefreshPixelsAfterRoutingChange(Unit _) => RefreshPixelPresentation();

        /// <summary>
        /// Takes the first scene in list order and returns null when Scenes is empty.
        /// </summary>
        private ISceneDescription? GetDefaultScene() => Scenes.FirstOrDefault();

        private IContentSource? CreateContentSource(ISceneDescription scene)
        {
            try
            {
                // A missing factory and a factory that throws both give null. A thrown exception
                // is logged only if UiLogger is set.
                return _contentSourceFactory?.CreateContentSource(scene);
            }
            catch (Exception ex)
            {
                UiLogger?.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// This method assumes _multiCanvasRenderService is already set and passes the id through unchecked, even when it
        /// is empty.
        /// </summary>
        private Task RemoveCanvasRenderingAsync(CanvasViewModel canvas) =>
            _multiCanvasRenderService.RemoveCanvasRenderingAsync(canvas.RenderCanvasId);

        /// <summary>
        /// Holds the data assembled for one program switch: fixture cards, presenters keyed by
        /// fixture id, a pixel array snapshot with its count, and the parameter restorations and
        /// routings to apply.
        /// </summary>
        private sealed record ProgramSwitchPlan(
            IReadOnlyList<LedFixtureCard> FixtureCards,
            IReadOnlyDictionary<Guid, FixturePresenter> LedMappedByFixtureId,
            LedPixelData[] PixelArraySnapshot,
            int PixelCount,
            IReadOnlyList<CanvasParameterRestoration> ParameterRestorations,
            IReadOnlyList<DisplayRouting> RoutingsToApply);

        /// <summary>
        /// Describes one canvas to restore: the scene it should show, that scene's parameter bytes
        /// keyed by name, and a copy of the canvas state.
        /// </summary>
        private sealed record CanvasParameterRestoration(
            string CanvasId,
            string TargetSceneName,
            IReadOnlyDictionary<string, byte> TargetParameterBytes,
            CanvasState CanvasStateSnapshot);

        /// <summary>
        /// Pairs a key with a replaceable subscription. Setting Subscription does not dispose the
        /// previous one, and Dispose disposes only the subscription held at that moment.
        /// </summary>
        private sealed class KeyedSubscription : IDisposable
        {
            public object Key { get; }

            public IDisposable? Subscription { get; set; }

            public KeyedSubscription(object key)
            {
                Key = key;
            }

            public void Dispose() => Subscription?.Dispose();
        }

        private sealed class ShowSessionAttachment : IShowSessionParticipant
        {
            private LedMappingPageViewModel _owner;

            public ShowSessionAttachment(LedMappingPageViewModel owner)
            {
                _owner = owner;
            }

            public ShowSessionPhase Phase => ShowSessionPhase.Early;

            /// <summary>
            /// Hands the session's show to the owner and registers DetachShow on the session's
            /// disposables, so disposing them detaches the show again.
            /// </summary>
            public void Attach(ShowSession session, CompositeDisposable disposables)
            {
                _owner.AttachShow(session.Show);
                Disposable.Create(_owner.DetachShow).DisposeWith(disposables);
            }
        }

    }
