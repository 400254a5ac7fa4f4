namespace RALBENOR.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using global::Avalonia.Input;
    using RALBENOR.Data.Fixtures;
    using RALBENOR.Data.Models.Patch;
    using RALBENOR.Data.Services;
    using RALBENOR.Models;
    using RALBENOR.Models.Universe;
    using RALBENOR.Services;
    using RALBENOR.Utils;
    using RALBENOR.Utils.Interfaces;
    using RALBENOR.ViewModels.Controls;
    using RALBENOR.ViewModels.Show;

    /// <summary>
    /// Contract for the fixture patch view model: it logs, raises property change notifications,
    /// must be disposed and also acts as the fixture patcher.
    /// </summary>
    public interface IFixturesViewModel : 
        Data.Logger.IRalbenorLogger, 
        System.ComponentModel.INotifyPropertyChanged, 
        System.IDisposable,
        Data.Services.IFixturePatcher
    {
        public ILocalizationViewModel Localization { get; }

        public ICustomFixtureProvider CustomFixtureProvider { get; }

        public CustomFixturesPanelViewModel CustomFixturesPanel { get; }

        public IFixtureService FixtureService { get; }

        public string DatabaseVersion { get; }

        public ICommand DeleteFixtureCommand { get; }

        /// <summary>
        /// The returned bool reports the outcome of the delete for the whole batch, so callers
        /// should check it rather than assume every fixture was removed.
        /// </summary>
        public Task<bool> DeleteFixturesAsync(IEnumerable<FixturePresenter> fixtures);

        /// <summary>
        /// Pairs with UnsubscribeFixtureForDelete: a fixture subscribed here for undo tracking
        /// should be unsubscribed before it is deleted.
        /// </summary>
        public void SubscribeFixtureForUndo(FixturePresenter fixture);

        public void UnsubscribeFixtureForDelete(FixturePresenter fixture);

        /// <summary>
        /// Save banks and fixtures.
        /// </summary>
        public void SaveBanksAndFixtures();

        /// <summary>
        /// Rebuilds the DMX address mappings of a fixture that is coming back, for example after an
        /// undo.
        /// </summary>
        public void RestoreFixtureMappings(FixturePresenter fixture);

        public double FaderScale { get; set; }

        /// <summary>
        /// Read-only because it is derived rather than set directly; FaderScale is the value
        /// callers change.
        /// </summary>
        public double FaderHeight { get; }

        public ObservableCollection<FixturePresenter> Favourites { get; set; }

        public ObservableCollection<FavouriteManufacturerGroup> FavouritesByManufacturer { get; set; }

        /// <summary>
        /// Reflects whether Favourites holds any items, so views can bind to it instead of counting
        /// the collection.
        /// </summary>
        public bool HasFavourites { get; }

        public FixtureInformationEventArgs FixtureInformation { get; set; }

        public bool IsFixturesInfoVisible { get; set; }

        public ObservableCollection<DmxAddressMappingViewModel> Mappings { get; }

        public double MasterLevel { get; set; }

        public ICommand RemoveAllSliders { get; }

        public ICommand RemoveFromFavouritesCommand { get; }

        public ICommand ResetAllSlidersCommand { get; }

        public ICommand SaveBanksAndFixturesCommand { get; }

        public ICommand SetFavouriteCommand { get; }

        public ICommand ImportCustomFixturesCommand { get; }

        public ICommand SetAllowCustomFixtureEditCommand { get; }

        public ICommand DuplicateSelectedFixturesCommand { get; }

        public ICommand SetFaderValueCommand { get; }

        public ICommand SelectTheSameFadersCommand { get; }

        public ICommand BindToVstFaderCommand { get; }

        public ICommand FixturesAddedCommand { get; }

        public string SearchTitle { get; set; }

        public string SearchToolTip { get; set; }

        public FixturePresenter SelectedFavouriteFixture { get; set; }

        public FixturePresenter SelectedFixtureGroup { get; set; }

        public IEnumerable<FixturePresenter> SelectedFixtures { get; }

        /// <summary>
        /// Gets or sets list of all manufacturers.
        /// </summary>
        public List<Node> Manufactures { get; set; }

        /// <summary>
        /// Read-only view of the faders currently selected; change the selection through the
        /// selection methods, not through this list.
        /// </summary>
        public IReadOnlyList<IFaderViewModel> SelectedFaders { get; }

        /// <summary>
        /// Gets or sets a value indicating whether do we need to show license tip for the manufacturers node.
        /// </summary>
        public bool ShowManufacturesLicenseTip { get; set; }

        public bool AllowCustomFixturesEdit { get; }

        /// <summary>
        /// Count of entries in Mappings, exposed so bindings do not have to enumerate the
        /// collection.
        /// </summary>
        public int MappingsCount { get; }

        /// <summary>
        /// Tests whether the channel range from startOffset, mappingSize channels long, overlaps
        /// existing mappings; fixtures in skipFixtures are ignored, so a fixture being moved does
        /// not clash with itself.
        /// </summary>
        public bool CheckMappingsBusy(int startOffset, int mappingSize, IEnumerable<FixturePresenter> skipFixtures);

        /// <summary>
        /// Synchronous form of AddFinalFixtureAsync: creates the fixture at startIndex with the
        /// given colour and rebuilds the faders.
        /// </summary>
        public void CreateFinalFixtureAndReinitializeFaders(FixtureRecord record, int startIndex, global::Avalonia.Media.Color color);

        public Task AddFinalFixtureAsync(FixtureRecord record, int startIndex, global::Avalonia.Media.Color color);

        public void InitFixture(FixturePresenter fixture);

        public void OnFavouriteClick(FixturePresenter fixture, PointerPressedEventArgs e);

        public void OnGetInformation(object sender, FixtureInformationEventArgs e);

        public void OnRemoveFromFavourite(Guid guid, int id, string name, string mode);

        /// <summary>
        /// Rebuilds FavouritesByManufacturer from Favourites; call it after Favourites changes so
        /// the grouped view matches.
        /// </summary>
        public void RebuildFavouriteGroups();

        /// <summary>
        /// Call after the selection changes so the duplicate command re-evaluates whether it can
        /// run.
        /// </summary>
        public void RaiseDuplicateSelectedFixturesCommandCanExecute();

        /// <summary>
        /// Updates address mapping for a fixture, using modified offset.
        /// </summary>
        /// <param name="newOffset">New offset.</param>
        /// <param name="fixture">Fixture presenter.</param>
        /// <param name="deferStoreSync">When true, the method still rewrites in-memory mappings and store rows but does not
        /// pack universes; the caller must subsequently call CommitRemappedFixtures.</param>
        /// <returns>Address mapping for the fixture, for the deferred-commit path.</returns>
        public IEnumerable<DmxAddressMappingViewModel> RemapFixture(int newOffset, FixturePresenter fixture, bool deferStoreSync = false);

        /// <summary>
        /// Packs universes containing any of the remapped fixtures.
        /// </summary>
        /// <param name="remappedFixtures">Fixtures whose mappings have been updated via deferred RemapFixture calls.</param>
        public void CommitRemappedFixtures(System.Collections.Generic.IReadOnlyList<FixturePresenter> remappedFixtures);

        /// <summary>
        /// We already added fixtures to logical group and them to controller.
        /// This method will prevent updating faders in fixtures by each logical group independently.
        /// </summary>
        public void UnsubscribeFromAllTheFaders();

        /// <summary>
        /// Set of fixtureIds active in the home browser selection.
        /// </summary>
        /// <param name="selectedIds">Fixture ids that should be active.</param>
        /// <param name="additive">When true, add to the existing selection instead of replacing it.</param>
        public void ApplyFixtureSelection(IReadOnlyList<Guid> selectedIds, bool additive = false);

        /// <summary>
        /// Clear the fixture browser selection.
        /// </summary>
        public void ClearFixtureSelection();

        /// <summary>
        /// Shift+click range select in LEDmap fixture manager.
        /// </summary>
        public void ClickSpan(Guid fixture, KeyModifiers modifiers, IReadOnlyList<Guid> gridOrder);

        public IFixtureEditorViewModel FixtureEditor { get; }

        /// <summary>
        /// Expands the given faders to every fader belonging to the same fixtures.
        /// </summary>
        public IEnumerable<IFaderViewModel> GetAllFadersFromFixtures(IEnumerable<IFaderViewModel> faders);

        /// <summary>
        /// Rebuilds <see cref="BrowserFixturesCache"/> for a whole set of nodes in a single pass,
        /// skipping the cache's change notification until the end. Use this instead of calling
        /// <see cref="UpdateFixturesCache(System.Collections.Generic.IEnumerable{System.ValueTuple{RALBENOR.Data.Fixtures.Node, RALBENOR.ViewModels.Show.FixturePresenter}})"/>
        /// per node so importing a custom fixtures pack does not produce one notification per added fixture.
        /// </summary>
        /// <param name="nodes">Richest-available node per fixture being cached, including nested children.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task that completes when the cache rebuild has been applied.</returns>
        public Task UpdateFixturesCacheAsync(IEnumerable<Node> nodes, CancellationToken cancellationToken = default);

        /// <summary>
        /// Single-node form; when adding many nodes prefer the batch or async overload so the cache
        /// raises one notification instead of one per node.
        /// </summary>
        public void UpdateFixturesCache(Node node, FixturePresenter fixture);

        /// <summary>
        /// Adds a batch of fixtures to <see cref="BrowserFixturesCache"/> under a single change notification.
        /// </summary>
        /// <param name="entries">Richest-available node / fixture pairs to cache.</param>
        public void UpdateFixturesCache(IEnumerable<(Node Node, FixturePresenter Fixture)> entries);

        /// <summary>
        /// Selected mappings gathered without going through any window.
        /// </summary>
        public IEnumerable<DmxAddressMappingViewModel> GetSelectedMappingsWithoutWindow();

        public Node CreateCustomFixturesNode();

        public Task<IEnumerable<Node>> GetAllCustomFixturesAsync(CancellationToken cancellationToken);

        public Node CreateDmxModeNode(CustomFixture fixture);

        public Node CreateDmxModeV2Node(CustomFixtureV2 fixture);

        public Task EditCustomFixtureV2Async(CustomFixtureV2 fixture, CancellationToken cancellationToken);

        public Task DeleteCustomFixtureV2Async(CustomFixtureV2 fixture, CancellationToken cancellationToken);

        /// <summary>
        /// Returns the gate that decides which licensed features are available to fixture
        /// operations.
        /// </summary>
        public ILicenseGate GetLicenseGate();

        public void SetFixtureToFixtureEditor(FixturePresenter newFixture);

        /// <summary>
        /// Gets SelectedNodePath.
        /// </summary>
        public string SelectedNodePath { get; }

        /// <summary>
        /// Gets BrowserFixturesCache: FixtureRecord.ID -> Node.
        /// </summary>
        public IReadOnlyDictionary<int, FixturePresenter> BrowserFixturesCache { get; }

        /// <summary>
        /// Find path to fixture ("Manufacturer", "Fixture Name", "DMX Mode Name").
        /// </summary>
        /// <param name="manufacturer">Manufacturer name.</param>
        /// <param name="fixture">Fixture name.</param>
        /// <param name="mode">DMX mode name.</param>
        /// <returns>Path string.</returns>
        public string GetSelectedNodePath(string manufacturer, string fixture, string mode);

        /// <summary>
        /// Fills SelectedNodePath.
        /// </summary>
        /// <param name="fixture">Fixture presenter.</param>
        public void FillSelectedNodePath(FixturePresenter fixture);

        public Task OpenCustomFixtureNodeAsync(CustomFixture fixture, CancellationToken cancellationToken);

        public Task OpenCustomFixturesNodeAsync(bool changeDisplayMode, CancellationToken cancellationToken);

        /// <summary>
        /// Get custom fixture node.
        /// </summary>
        public Node GetCustomFixturesNode();

        /// <summary>
        /// Reset all sliders (e.g. manufacturer node is selected).
        /// </summary>
        /// <param name="faders">Vector of faders currently specified in the controller.</param>
        public void ResetAllSliders(IEnumerable<IFaderViewModel> faders);

        /// <summary>
        /// Gets a value indicating whether selected program is changing.
        /// </summary>
        /// <returns>Returns true if selected program is changing.</returns>
        public bool GetSelectedProgramIsChanging();

        /// <summary>
        /// Renames the fixture identified by guid; asynchronous, so await it before reading the new
        /// name.
        /// </summary>
        public Task RenameFixtureAsync(Guid guid, string newName);

        void Select(FixturesUniverseDescription universe);

        void Select(FixturesViewModeViewModel viewMode);

        /// <summary>
        /// Returns only the mappings that belong to the given universe number.
        /// </summary>
        IEnumerable<DmxAddressMappingViewModel> SliceMappings(int universeNumber);

        INodeBrowserLoaderProvider NodeBrowserProvider { get; }

        /// <summary>
        /// While false, binding updates are meant to be held back, for example during bulk changes.
        /// </summary>
        bool UpdateBindingsAllowed { get; set; }

        IEnumerable<FixturesViewModeViewModel> ViewModes { get; }

        FixturesViewModeViewModel SelectedViewMode { get; set; }

        /// <summary>
        /// These two flags depend on SelectedViewMode and show which of the two views is on screen.
        /// </summary>
        bool DevicesViewVisible { get; }

        bool FixturesViewVisible { get; }

        public ICommand SelectUniverseCommand { get; }

        public ICommand SelectUniverseViewCommand { get; }

        public ICommand SelectChannelViewCommand { get; }

        /// <summary>
        /// cellIndex is the index of a grid cell, not a universe number; the implementation maps
        /// the cell to its universe.
        /// </summary>
        void NavigateToUniverse(int cellIndex);

        IMainWindowViewModel MainWindowViewModel { get; }
    }
}
