namespace RALBENOR.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Reactive;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using global::Avalonia.Controls;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Imaging;
    using DynamicData;
    using RALBENOR.Data.ViewModels;
    using RALBENOR.Avalonia.ViewModels.Controls.LedMapping;
    using RALBENOR.Avalonia.Views.Controls;
    using RALBENOR.Data.Models;
    using RALBENOR.Data.Models.LedMapping;
    using RALBENOR.Models;
    using RALBENOR.Models.Enums;
    using RALBENOR.Models.LedMapping;
    using RALBENOR.Rendering.Outputs;
    using RALBENOR.Utils.LedMapping;
    using RALBENOR.Utils.Selection;
    using RALBENOR.ViewModels.Controls.LedMapping;
    using RALBENOR.ViewModels.Show;
    using ReactiveUI;

    /// <summary>
    /// Contract for the LED pixel mapping page: scenes, canvases, arrangements, selection, preview
    /// output and drags.
    /// </summary>
    public interface ILedMappingPageViewModel : 
        IAddStripAssistant
    {
        public bool IsLiveLocked { get; }

        /// <summary>
        /// Grid size is expected to stay within GridMin and GridMax.
        /// </summary>
        public uint GridColumns { get; set; }

        public uint GridMax { get; }

        public uint GridMin { get; }

        public uint GridRows { get; set; }

        public bool ShowGrid { get; set; }

        /// <summary>
        /// Gets a value indicating whether preview rendering is currently playing.
        /// </summary>
        public bool IsPlaying { get; }

        /// <summary>
        /// Starts preview rendering without showing the LED mapping window.
        /// </summary>
        public void StartPlayback();

        /// <summary>
        /// Stops preview rendering without hiding the LED mapping window.
        /// </summary>
        public void StopPlayback();

        /// <summary>
        /// Distinct from StopPlayback, which stops preview only; this stops rendering altogether.
        /// </summary>
        void StopRendering();

        /// <summary>
        /// Gets or sets a value indicating whether the LEDmap panels are presented as
        /// a standalone overlay window (true) or embedded in the main UI grid (false).
        /// </summary>
        bool LedMappingVisible { get; set; }

        ISceneDescription SelectedScene { get; set; }

        /// <summary>
        /// The scene currently held by the renderer, as opposed to SelectedScene, which is the one
        /// picked in the list.
        /// </summary>
        RhiSceneDescription SceneDescription { get; set; }

        ReadOnlyObservableCollection<ISceneDescription> Scenes { get; }

        /// <summary>
        /// Each knob is wrapped so its selection state travels with it.
        /// </summary>
        SelectableItem<SceneKnobViewModel>[] SceneParameters { get; }

        /// <summary>
        /// Gets the active scene's parameter knobs as they appear in the scene panel.
        /// </summary>
        /// <returns>Read-only list of scene knob view models.</returns>
        IReadOnlyList<SceneKnobViewModel> GetSceneKnobs();

        ReadOnlyObservableCollection<object> Fixtures { get; }

        IMainWindowViewModel MainWindowViewModel { get; }

        public ICommand ReloadFixturesCommand { get; }

        /// <summary>
        /// Gets the command to apply None arrangement method.
        /// </summary>
        public ICommand ApplyNoneArrangementCommand { get; }

        /// <summary>
        /// Gets the command to apply Line arrangement method.
        /// </summary>
        public ICommand ApplyLineArrangementCommand { get; }

        /// <summary>
        /// Gets the command to apply Circle arrangement method.
        /// </summary>
        public ICommand ApplyCircleArrangementCommand { get; }

        /// <summary>
        /// Gets the command to apply Grid arrangement method.
        /// </summary>
        public ICommand ApplyGridArrangementCommand { get; }

        /// <summary>
        /// Gets a value indicating whether None arrangement method is selected.
        /// </summary>
        public bool IsNoneArrangementSelected { get; }

        /// <summary>
        /// Gets a value indicating whether Line arrangement method is selected.
        /// </summary>
        public bool IsLineArrangementSelected { get; }

        /// <summary>
        /// Gets a value indicating whether Circle arrangement method is selected.
        /// </summary>
        public bool IsCircleArrangementSelected { get; }

        /// <summary>
        /// Gets a value indicating whether Grid arrangement method is selected.
        /// </summary>
        public bool IsGridArrangementSelected { get; }

        public ICommand AddStripCommand { get; }

        public ICommand SelectGroupCommand { get; }

        public ICommand SelectFixtureCommand { get; }

        public ICommand RestartLicenseTimerCommand { get; }

        public ICommand UndoCommand { get; }

        public ICommand RedoCommand { get; }

        public ICommand SelectFromFixturesCommand { get; }

        public ICommand IsSelectedPointsLockedOnOffCommand { get; }

        public ICommand SnapPointsOnOffCommand { get; }

        public ICommand MapUnmapSelectedPointsCommand { get; }

        public bool UndoEnabled { get; }

        public bool RedoEnabled { get; }

        public string LockButtonIcon { get; }

        public string LockButtonText { get; }

        public string MapButtonIcon { get; }

        public string MapButtonText { get; }

        public bool IsFullscreenMode { get; set; }

        public GridLength LeftPanelWidth { get; }

        public GridLength RightPanelWidth { get; }

        public double LeftPanelMinWidth { get; }

        public double LeftPanelMaxWidth { get; }

        public double RightPanelMinWidth { get; }

        public double RightPanelMaxWidth { get; }
        
        public GridLength BottomRowHeight { get; }

        public IBrush SplitterBackground { get; }

        /// <summary>
        /// Gets or sets a value indicating whether highlight mode is enabled.
        /// </summary>
        public bool IsHighlightModeEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether points are snapped.
        /// </summary>
        public bool SnapPoints { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show data direction lines.
        /// </summary>
        public bool ShowDataDirection { get; set; }

        public ICommand SelectAllLedPointsCommand { get; }

        /// <summary>
        /// Reloads the scene parameters based on the current scene name.
        /// </summary>
        /// <param name="glSceneDescription">OpenGL scene description.</param>
        public void ReloadSceneParameters(RhiSceneDescription glSceneDescription);

        /// <summary>
        /// Saves current scene parameters values to current canvas.
        /// Should be called before switching to another canvas.
        /// </summary>
        public void SaveCurrentSceneParametersToCanvas();

        /// <summary>
        /// Called by Avalonia viewmodel.
        /// </summary>
        public void OnParameterValueChanged(SceneKnobViewModel parameter, object newValue);

        /// <summary>
        /// Positions changed when pointers are moved around by user dragging them.
        /// </summary>
        public void OnLedPositionsChangedByDrag();

        /// <summary>
        /// Sets will update scene variations required.
        /// </summary>
        public void SetUpdateSceneVariationRequired();

        /// <summary>
        /// We need to call this method to change the scene.
        /// </summary>
        public void ReloadScene();

        /// <summary>
        /// Applies the arrangement the user picked, passed as a localized value.
        /// </summary>
        void OnSelectedArrangeAsOptionChanged(LocalizedValue<ArrangeAsOptions> selectedArrangeAsOption);

        /// <summary>
        /// Updates play/pause state.
        /// </summary>
        void UpdatePlayPause(bool isPlaying);

        /// <summary>
        /// Save video scenes when user moves video settings.
        /// </summary>
        public void SaveVideoScenes();

        /// <summary>
        /// Save scene variations to hard disk.
        /// </summary>
        public void SaveSceneVariations();

        /// <summary>
        /// Used before naming or adding a scene to avoid duplicate names.
        /// </summary>
        bool CheckSceneExists(string name);

        IEnumerable<IFixturesLogicalGroupViewModel> GetSelectedFixtureLogicalGroups();

        void OnFixturesLogicalGroupsChanged(IChangeSet<IFixturesLogicalGroupViewModel> changes);

        void OnFixturesLogicalGroupSelectionChanged(bool isSelected = false);

        /// <summary>
        /// Returns the logical group only when exactly one is selected; otherwise no group.
        /// </summary>
        IFixturesLogicalGroupViewModel GetOnlyOneFixtureLogicalGroupSelected();

        /// <summary>
        /// Unit is a payload-free signal, so this can be hooked straight to a reactive stream or
        /// called with no argument.
        /// </summary>
        void OnLedPointsSelectedChanged(Unit unit = default);

        void RequestSelection(LedSelectionRequest request);

        /// <summary>
        /// Keeps group selection consistent with the points: a group whose points are not all
        /// selected is deselected.
        /// </summary>
        void ResetSelectionForLogicalGroupsIfTheirPointsNotSelected();

        void UpdateCanUngroupSelectedFixtures();

        bool CanUngroupSelectedFixtures { get; }

        ICommand UngroupSelectedFixturesCommand { get; }

        ICommand DeleteSelectedCommand { get; }

        ICommand DeleteSelectedSceneCommand { get; }

        /// <summary>
        /// Searches forward from proposedStart in currentUniverse for a free run of channelsNeeded
        /// channels and returns its start.
        /// </summary>
        uint FindNextAvailableAddressForStrip(uint proposedStart, uint channelsNeeded, int currentUniverse);

        /// <summary>
        /// Works out where a strip fixture starts and how big it is from the pixels still to be
        /// placed and the size of each pixel.
        /// </summary>
        void GetFixtureStartAndSize(uint proposedStart, uint pixelsLeft, uint pixelSize, out uint start, out uint size);

        /// <summary>
        /// Reacts to changes of the visible point set.
        /// </summary>
        /// <param name="unit">Signal carrier (no payload).</param>
        void OnIsVisiblePointsChanged(Unit unit = default);

        /// <summary>
        /// True when every fixture of the given group is selected.
        /// </summary>
        bool CheckAllFixturesSelected(IFixtureLogicalGroupWithPoints fixtureLogicalGroupWithPoints);

        ReadOnlyObservableCollection<IFixtureLogicalGroupWithPoints> FixtureLogicalGroupsWithPoints { get; }

        /// <summary>
        /// Gets selected manager adapter.
        /// </summary>
        LedMappingSelectionManagerAdapter SelectionManager { get; }

        SelectionRectangleState SelectionRectangleState { get; }

        void HandleStrategicGroupDeselection();

        // ── Scene selection palette ───────────────────────────────

        ReadOnlyObservableCollection<ISceneTileViewModel> DefaultScenes { get; }

        ReadOnlyObservableCollection<ISceneTileViewModel> CustomScenes { get; }

        ReadOnlyObservableCollection<ISceneTileViewModel> VideoScenes { get; }

        int SceneSelectionTabIndex { get; set; }

        /// <summary>
        /// Gets or sets the index of the selected management tab.
        /// </summary>
        int ManagementTabSelectedIndex { get; set; }

        int LeftPanelTabSelectedIndex { get; set; }

        bool IsSceneSelectionExpanded { get; set; }

        public ICommand SelectSceneCommand { get; }

        public ICommand CaptureThumbnailCommand { get; }

        /// <summary>
        /// While a tile is being renamed, EditingTile and EditingName hold the edit; commit or
        /// cancel ends it.
        /// </summary>
        public ISceneTileViewModel? EditingTile { get; set; }

        public string? EditingName { get; set; }

        public ReactiveCommand<Unit, Unit> CommitRenameCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelRenameCommand { get; }

        PixelColorMode ColorMode { get; }

        IBrush PixelBorderBrush { get; }

        double LedSquareSize { get; set; }

        /// <summary>
        /// Target that the preview renderer writes frames into.
        /// </summary>
        AvaloniaPreviewOutput PreviewOutput { get; }

        /// <summary>
        /// Gets or sets a callback fired each time a new bitmap is produced by the preview renderer.
        /// </summary>
        Action<WriteableBitmap>? OnPreviewFrameReady { get; set; }

        /// <summary>
        /// Goes up with each new preview frame, so a view can tell whether it already shows the
        /// latest bitmap.
        /// </summary>
        long PreviewFrameVersion { get; }

        /// <summary>
        /// Activation and deactivation let the page start and stop work only while it is shown.
        /// </summary>
        void OnPageActivated();

        void OnPageDeactivated();

        ObservableCollection<ICanvasViewModel> Canvases { get; }

        ICanvasViewModel? ActiveCanvas { get; set; }

        Task AddCanvasAsync(CancellationToken cancellationToken = default);

        Task RemoveCanvasAsync(ICanvasViewModel canvas);

        void SelectCanvas(ICanvasViewModel canvas);

        /// <summary>
        /// These gate adding and removing canvases; the commands and methods below are expected to
        /// respect them.
        /// </summary>
        bool CanAddCanvas { get; }

        bool CanRemoveCanvas { get; }

        void NextCanvas();

        void PreviousCanvas();

        /// <summary>
        /// Asynchronous because closing may need to save the canvas first.
        /// </summary>
        Task CloseCurrentCanvasAsync();

        ICommand AddCanvasCommand { get; }

        ICommand NextCanvasCommand { get; }

        ICommand PreviousCanvasCommand { get; }

        ICommand CloseCurrentCanvasCommand { get; }

        /// <summary>
        /// LoadCanvasesFromStateAsync and SaveCanvasesToState convert between canvases and their
        /// stored form when a show is loaded or saved.
        /// </summary>
        Task LoadCanvasesFromStateAsync(IEnumerable<Data.Models.State.CanvasState> canvasStates);

        IEnumerable<Data.Models.State.CanvasState> SaveCanvasesToState();

        bool IsLedMappingItemSelected(object item);

        void SelectLedMappingItem(object item);

        void HandleLedMappingDragStart(object item);

        /// <summary>
        /// wasDroppedOnCanvas tells a drop that places an item apart from one that ended elsewhere.
        /// </summary>
        void HandleLedMappingDragComplete(object item, bool wasDroppedOnCanvas);

        Guid[] GetSelectedFixtureCardIds();

        Guid[] GetSelectedGroupFixtureIds();

        /// <summary>
        /// Drag coordinates are relative, scaled by the canvas width and height given here; a drag
        /// that begins must end with CommitFixtureDrag or CancelFixtureDrag.
        /// </summary>
        void BeginFixtureDrag(Guid[] fixtureIds, double relativeX, double relativeY, double canvasWidth, double canvasHeight);

        void UpdateFixtureDragPosition(double relativeX, double relativeY);

        void CommitFixtureDrag();

        void CancelFixtureDrag();

        bool IsSidebarFocused { get; set; }

        void ClearAllSelection();
    }
}
