/*
 * Keeps the fixture panel's DMX address grid, fixture selection and fixture lookups in step.
 * CreateDMXMappings builds one mapping per channel offset, labelled with its universe and
 * in-universe address. InitializeMappings then installs that list, lists the universes and follows
 * the selected universe. Selection changes coming from mappings or callers go to the presenter
 * cache, and each one pushes a refresh that re-checks whether the duplicate command can run. That
 * check, like duplication itself, relies on FindFreeSpaceOffset to find a run of unmapped channels
 * inside a single universe. The rest builds presenters for favourites and records from the fixture
 * database or the GDTF library, and keeps a static cache of browser presenters shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RALBENOR.Avalonia;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Services;
using RALBENOR.Data.ViewModels.Show;
using RALBENOR.Models.Universe;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels;

public partial class FixturesViewModel : RalbenorBaseViewModel, IFixturesViewModel, IRalbenorLogger, IDisposable, IFixturePatcher
{
    public ICommand SetShowManufacturesLicenseTipCommand => hm;

    public ICommand SetAllowCustomFixtureEditCommand => iy;

    private void Init()
    {
        // The three startup commands run before the favourite groups are rebuilt and the
        // manufacturer list is reset. The selected manufacturer node is then passed through the
        // license gate before the browser bindings are updated.
        CommandExecutor.ExecuteCommand(ActionsFileClassShowIpc);
        CommandExecutor.ExecuteCommand(SetShowManufacturesLicenseTipCommand);
        CommandExecutor.ExecuteCommand(SetAllowCustomFixtureEditCommand);
        RebuildFavouriteGroups();

        Manufactures = new();
        var node = NodeBrowserProvider.SelectedManufactureNode;
        if (node != null)
        {
            NodeActivationExtensions.ActivateNodes([node], Services.LicenseGate);
        }

        CommandExecutor.ExecuteCommand(NodeBrowserProvider.UpdateBindingsCommand);
    }

    /// <summary>
    /// Subscribes to the specified <paramref name="bank"/> in order to listen for change events.
    /// </summary>
    private void SubscribeToBankEvents(IBankViewModel? bank)
    {
        // The old subscription is disposed first, so only one bank is watched at a time. A null
        // bank leaves Disposable.Empty in place, which makes the next Dispose call harmless.
        bankProgramChangingSubscription.Dispose();
        bankProgramChangingSubscription = bank?.WhenAnyValue(o => o.SelectedProgramIsChanging)
             .Subscribe(OnProgramIsChanging) ?? Disposable.Empty;
    }

    public ICommand DuplicateSelectedFixturesCommand => duplicateSelectedFixturesCommand;

    private ICommand CreateDuplicateSelectedFixturesCommand()
    {
        // Each `OnNext` on `duplicateCanExecuteRefreshRequested` re-runs `IsFaderSetFree`, so the duplicate command's can-execute state is
        // refreshed whenever selection changes.
        var canExecute = duplicateCanExecuteRefreshRequested.AsObservable().Select(_ => IsFaderSetFree());
        return BuildReactiveCommand(DuplicateSelectedFixturesOnceAsync, canExecute);
    }

    /// <summary>
    /// Ignores the token and duplicates the selection exactly once.
    /// </summary>
    private Task DuplicateSelectedFixturesOnceAsync(CancellationToken cancellationToken)
    {
        return DuplicateSelectedFixturesPressedAsync(1);
    }

    private Task DuplicateSelectedFixturesByAmountAsync(CancellationToken cancellationToken)
    {
        // Uses the current DuplicateAmount as the number of copies and ignores the token.
        return DuplicateSelectedFixturesPressedAsync(DuplicateAmount);
    }

    public void RaiseDuplicateSelectedFixturesCommandCanExecute()
    {
        // The pushed value is ignored; any emission makes the canExecute pipeline run
        // IsFaderSetFree again.
        duplicateCanExecuteRefreshRequested.OnNext(true);
    }

    private bool IsFaderSetFree()
    {
        var selectedFixtures = SelectedFixtures.ToArray();
        // With nothing selected, duplication is disabled.
        if (selectedFixtures.Length == 0)
            return false;

        // Offsets are zero-based: one less than the fixture's absolute start or end address.
        var minOffset = selectedFixtures.Min(x => x.Record.AbsoluteStartAddress - 1);
        var maxOffset = selectedFixtures.Max(x => x.Record.AbsoluteEndAddress - 1);
        // The block spans the lowest start to the highest end offset, including any gaps. For
        // example, a fixture at offset 10 and a 2-channel one at offset 14 give size 6.
        var size = maxOffset - minOffset + 1;

        // The search starts at the selection's highest offset, so only space from there upward
        // counts as room for a copy.
        return FindFreeSpaceOffset(size, maxOffset) != -1;
    }

    public IEnumerable<IFaderViewModel> GetAllFadersFromFixtures(IEnumerable<IFaderViewModel> faders)
    {
        // With null faders or no presenter cache, the result is empty.
        var result = Enumerable.Empty<IFaderViewModel>();
        var presenters = _fixturePresenterCache?.Presenters.Values;
        if (faders != null && presenters != null)
        {
            // Returns every fader of each presenter that owns at least one of the given faders, so
            // a partial selection grows to whole fixtures. The query is deferred and reads the
            // cache's presenters when it is enumerated.
            result = presenters.Where(p => p.Faders.Any(faders.Contains)).SelectMany(p => p.Faders);
        }

        return result;
    }

    public int FindFreeSpaceOffset(int size, int startOffset = 0)
    {
        // Returns the start of the first run of size unmapped offsets at or after startOffset that
        // does not cross a universe boundary, or -1 if the loop ends without finding one.
        var foundOffset = -1;

        var offset = startOffset;

        for (var i = startOffset; i < MappingsCount; i++)
        {
            // The candidate run starting at offset is accepted once i has moved size places past
            // it without a reset. Example: size 3 from offset 0, with offset 1 mapped and offsets
            // 2 to 4 free in one universe. The mapping at 1 moves offset to 2, and at i = 5 the
            // check 5 - 2 >= 3 succeeds, so 2 is returned. A size of zero or less returns
            // startOffset at once.
            if ((i - offset) >= size)
            {
                foundOffset = offset;
                break;
            }

            // Offsets are converted to addresses with +1, so offset + 1 is the run's first address
            // and offset + size is its last address.
            var currentUniverseNumber = _assistant.GetUniverseNumber(offset + 1);
            var proposedEndUniverseNumber = _assistant.GetUniverseNumber(offset + size);

            if (currentUniverseNumber != proposedEndUniverseNumber)
            {
                // A run that would straddle two universes restarts at the value returned for the
                // current universe's last address, and scanning skips ahead from there.
                offset = _assistant.GetLastAbsoluteAddressInUniverse(currentUniverseNumber);
                i = offset + 1;

                continue;
            }

            if (Mappings[i].MappedFixture != null)
            {
                // An occupied channel restarts the candidate run just after it.
                offset = i + 1;
            }
        }

        return foundOffset;
    }

    private List<DmxAddressMappingViewModel> CreateDMXMappings()
    {
        var mappings = new List<DmxAddressMappingViewModel>(MappingsCount);
        for (var offset = 0; offset < MappingsCount; offset++)
        {
            // The mapping's address comes from converting its offset, and that address is then
            // split into a universe number and a position inside the universe.
            var address = MidiUtils.ConvertOffsetToHumanReadableIndex(offset);
            var addressInUniverse = _assistant.GetAddressInUniverse(address);
            var universeNumber = _assistant.GetUniverseNumber(address);

            // AddressWithUniverse joins the two numbers as "universe-address", for example "2-17".
            var mapping = new DmxAddressMappingViewModel
            {
                Address = address,
                AddressWithUniverse = $"{universeNumber}-{addressInUniverse}",
                AddressInUniverse = addressInUniverse,
                Parent = this
            };
            // Every mapping reports information requests and selection clicks back to this view
            // model.
            mapping.GetInformation += OnGetInformation;
            mapping.SelectEvent += OnMappingSelectEvent;
            mappings.Add(mapping);
        }

        return mappings;
    }

    private void InitializeMappings(List<DmxAddressMappingViewModel> mappings)
    {
        Mappings = new(mappings);
        // First() throws when no universes are produced, so the mappings must describe at least
        // one universe.
        Universes = [.. CreateUniverseDescriptions()];
        SelectedUniverse = Universes.First();

        // WhenAnyValue emits the current value on subscribing, so Select runs at once for the
        // first universe and again on every later change. The subscription lasts as long as
        // Disposables.
        this.WhenAnyValue(o => o.SelectedUniverse)
            .Subscribe(Select)
            .AddToCompositeDisposable(Disposables);
    }

    private void OnMappingSelectEvent(object? sender, FixtureSelectionEventArgs e)
    {
        if (sender is not DmxAddressMappingViewModel mapping)
            return;

        // Mappings with no presenter behind them, or calls made before the presenter cache exists,
        // change nothing.
        if (mapping.MappedFixture is not FixturePresenter presenter || _fixturePresenterCache == null)
            return;

        if (e.SelectionMode == SelectionMode.Single)
        {
            // Single mode replaces the cache selection with this fixture alone; other modes leave
            // the cache selection unchanged.
            _fixturePresenterCache.Select([presenter.FixtureId], false);
        }

        // The duplicate check is refreshed even when the cache selection did not change.
        RaiseDuplicateSelectedFixturesCommandCanExecute();
    }

    public void ApplyFixtureSelection(IReadOnlyList<Guid> selectedIds, bool additive = false)
    {
        // With no cache the selection is not applied, but the duplicate check is still refreshed.
        _fixturePresenterCache?.Select(selectedIds, additive);
        RaiseDuplicateSelectedFixturesCommandCanExecute();
    }

    public void ClearFixtureSelection()
    {
        _fixturePresenterCache?.ClearSelection();
        RaiseDuplicateSelectedFixturesCommandCanExecute();
    }

    private void SelectFixtureMappings(DmxAddressMappingViewModel? mapping, bool clearSelection = true, bool forceSelect = false)
    {
        // Only mappings backed by a presenter change selection. All of that presenter's mappings
        // are then set together, either forced on or each one toggled.
        if (mapping?.MappedFixture is FixturePresenter presenter)
        {
            if (clearSelection)
            {
                foreach (var item in Mappings)
                {
                    item.IsSelected = false;
                }
            }

            foreach (var fixtureMapping in presenter.Mappings)
            {
                if (forceSelect)
                {
                    fixtureMapping.IsSelected = true;
                }
                else
                {
                    fixtureMapping.IsSelected = !fixtureMapping.IsSelected;
                }
            }
        }

        // Runs whether or not any selection changed, so the new-fixture-from-mappings flag always
        // follows the current grid.
        CommandExecutor.ExecuteCommand(SetCanMakeNewFixtureFromSelectedDmxMappingsCommand);
    }

    public ICommand SetCanMakeNewFixtureFromSelectedDmxMappingsCommand => setCanMakeNewFixtureFromSelectedDmxMappingsCommand;

    public ICommand CreateNewFixtureFromSelectedMappingsCommand => createNewFixtureFromSelectedMappingsCommand;

    public FixturePresenter SelectedFixtureGroup
    {
        get => selectedFixtureGroup;
        set
        {
            // PropertyChanging is raised on every set, even when RaiseAndSetIfChanged then finds
            // the same value and raises no PropertyChanged.
            this.RaisePropertyChanging();
            this.RaiseAndSetIfChanged(ref selectedFixtureGroup, value);
        }
    }

    public string DatabaseVersion => FixtureService.GetDatabaseVersion();

    public ICommand SetFixtureToFixtureEditorCommand => setFixtureToFixtureEditorCommand;

    private void SetFixtureToFixtureEditor()
    {
        var fixtureId = FixtureInformation?.FixtureId;
        // With no fixture information, or no cached presenter with that FixtureId, null is passed
        // on and the editor gets a new blank fixture.
        var presenter = fixtureId.HasValue
            ? _fixturePresenterCache?.Presenters.Values.FirstOrDefault(p => p.FixtureId == fixtureId)
            : null;
        SetFixtureToFixtureEditor(presenter);
    }

    public void SetFixtureToFixtureEditor(FixturePresenter? newFixture)
    {
        // A null presenter produces a blank fixture; otherwise the fixture is built from the
        // presenter. The node path is filled in before the fixture reaches the editor.
        var fixture = newFixture == null
            ? _assistant.CreateFixture(Localization, RalbenorDataConverter)
            : _assistant.CreateFixture(newFixture, Localization, RalbenorDataConverter, false);
        FillSelectedNodePath(fixture);
        FixtureEditor.Fixture = fixture;
    }

    public IFixtureEditorViewModel FixtureEditor => _fixtureEditorViewModel;

    public ICommand RemoveAllSliders
    {
        get => removeAllSliders;
        protected set => removeAllSliders = value;
    }

    public ICommand ResetAllSlidersCommand
    {
        get => resetAllSlidersCommand;
        set => resetAllSlidersCommand = value;
    }

    public double FaderHeight => FixturePanelMetrics.FaderHeightForScale(FaderScale);

    public double MasterLevel
    {
        // The stored level is scaled by 100 for display and the setter divides by 100, so 75 is
        // dispatched as 0.75. The setter sends a mutation instead of writing the store, so the
        // getter shows whatever the store holds after that mutation is handled.
        get => this.Services.ConfigurationStore.Current.MasterLevel * 100d;
        set => this.Services.Dispatcher.Dispatch(new RALBENOR.Mutations.Show.SetMasterLevel(value * 0.01));
    }

    public FixtureInformationEventArgs? FixtureInformation
    {
        get => fixtureInformation;
        set
        {
            this.RaiseAndSetIfChanged(ref fixtureInformation, value);
            // Visibility follows the argument on every set, even when the value is unchanged.
            IsFixturesInfoVisible = value != null;
        }
    }

    public ICommand SetFavouriteCommand
    {
        get => setFavouriteCommand;
        protected set => setFavouriteCommand = value;
    }

    public ICommand RemoveFromFavouritesCommand
    {
        get => removeFromFavouritesCommand;
        protected set => removeFromFavouritesCommand = value;
    }

    public bool HasFavourites => Favourites.Count > 0;

    public ICommand DeleteFixtureCommand
    {
        get => deleteFixtureCommand;
        protected set => deleteFixtureCommand = value;
    }

    public string GetSelectedNodePath(string? manufacturer, string? fixture, string? mode)
    {
        var sb = new StringBuilder();

        // A level is added only when every level above it is non-empty. ("A", "B", null) gives
        // "A->B"; ("", "B", "C") gives an empty string.
        if (!string.IsNullOrEmpty(manufacturer))
        {
            sb.Append(manufacturer);
            if (!string.IsNullOrEmpty(fixture))
            {
                sb.Append($"->{fixture}");
                if (!string.IsNullOrEmpty(mode))
                {
                    sb.Append($"->{mode}");
                }
            }
        }

        return sb.ToString();
    }

    #region Custom Fixture Operations

    public Task OpenCustomFixtureNodeAsync(CustomFixture fixture, CancellationToken cancellationToken)
    {
        // Only refreshes the custom fixture list; the fixture argument and the token are not used,
        // and the task is already complete.
        CustomFixturesPanel.RefreshList();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Selects the custom fixtures manufacturer node; with changeDisplayMode the browser also
    /// switches to the Lights view.
    /// </summary>
    public Task OpenCustomFixturesNodeAsync(bool changeDisplayMode, CancellationToken cancellationToken)
    {
        // Cancellation is checked once before starting; the token is not passed to
        // ShowHideCustomFixtures.
        cancellationToken.ThrowIfCancellationRequested();
        return ShowHideCustomFixtures(changeDisplayMode);
    }

    /// <summary>
    /// Finds the custom fixtures node among the manufacturers.
    /// </summary>
    public Node GetCustomFixturesNode()
    {
        // Never returns null: if no manufacturer node matches, or Manufactures is null, a new
        // placeholder node wrapping a fresh object is returned.
        Node node = new Node(new Object());
        if (Manufactures != null)
        {
            foreach (var item in Manufactures)
            {
                if (CustomFixtureProvider.IsCustomFixturesNode(item))
                {
                    node = item;
                    break;
                }
            }
        }

        return node;
    }

    #endregion

    #region Licensing

    /// <summary>
    /// Gates the browser input tree to the license allow-list. An empty
    /// list shows everything. Subtree removals run on the UI thread.
    /// </summary>
    private Task ApplyLicenseNodeBrowserFilterAsync(CancellationToken ct)
    {
        CancellationToken token = ct;
        // The allow-list is read on the calling thread, and only the node activation is marshalled
        // to the UI thread, with the same token.
        IReadOnlyList<string> allowed = Services.LicenseGate.AllowedManufacturers;
        bool restricted = allowed.Count > 0;
        return TimingProvider.ExecuteInUIThreadAsync(delegate
        {
            // The custom fixtures node is never gated. Other manufacturer nodes are made inactive
            // when the allow-list is non-empty and does not allow the node's name (the license
            // gate's own test, which also lets everything through for an empty list, restricted false).
            Manufactures.Where(node => !CustomFixtureProvider.IsCustomFixturesNode(node)).ActivateNodes(Services.LicenseGate);
        }, token);
    }

    #endregion

    #region Actions & File Class Methods

    private ICommand ActionsFileClassShowIpc
    {
        get => actionsFileClassShowIpc;
        set => actionsFileClassShowIpc = value;
    }

    public ICommand CopyFixtureCommand
    {
        get => copyFixtureCommand;
        private set => copyFixtureCommand = value;
    }

    public ICommand ExportFixtureCommand
    {
        get => exportFixtureCommand;
        private set => exportFixtureCommand = value;
    }

    public ICommand DuplicateWithAmountCommand
    {
        get => duplicateWithAmountCommand;
        private set => duplicateWithAmountCommand = value;
    }

    public ICommand SaveBanksAndFixturesCommand
    {
        get => saveBanksAndFixturesCommand;
        private set => saveBanksAndFixturesCommand = value;
    }

    public ICommand DeleteFixturesInUniverseCommand
    {
        get => deleteFixturesInUniverseCommand;
        private set => deleteFixturesInUniverseCommand = value;
    }

    #endregion

    #region DMX Mapping Selection Operations

    public IEnumerable<DmxAddressMappingViewModel> GetSelectedMappingsWithoutWindow()
    {
        var selectedMappings = new List<DmxAddressMappingViewModel>();

        // Returns the selected mappings only when they form one contiguous run. Selected offsets
        // 3, 4 and 5 give those three mappings; 3, 4 and 7 give an empty list. Once a run is
        // followed by an unselected mapping, the flag stays true.
        var hasFoundAtLeastOne = false;
        for (var index = 0; index < Mappings.Count; index++)
        {
            var mapping = Mappings[index];

            if (mapping.IsSelected == true)
            {
                if (hasFoundAtLeastOne)
                {
                    // A second selected run makes the whole selection invalid, so the list is
                    // emptied and the scan stops.
                    selectedMappings.Clear();
                    break;
                }

                selectedMappings.Add(mapping);
            }
            else
            {
                hasFoundAtLeastOne = selectedMappings.Any();
            }
        }

        return selectedMappings;
    }

    private void SetCanMakeNewFixtureFromSelectedDmxMappings()
    {
        // Uses the LED mapping assistant's version of the contiguous-run check rather than this
        // class's method. At least two channels are needed to enable the command.
        var selectedMappings = _ledMappingAssistant.GetSelectedMappingsWithoutWindow(Mappings);
        var canExecute = selectedMappings.Count() > 1;
        CanMakeNewFixtureFromSelectedDmxMappings = canExecute;
    }

    #endregion

    #region Selection and Color Operations

    public static FixturePresenter? GetFixtureFromCache(int id)
    {
        // browserFixturesCache is static, so every instance reads and writes the same presenters.
        if (browserFixturesCache.TryGetValue(id, out var presenter))
        {
            return presenter;
        }
        return null;
    }

    public static void SetFixtureInCache(int id, FixturePresenter presenter)
    {
        // Adds a new entry or overwrites the one already stored under that id.
        browserFixturesCache[id] = presenter;
    }

    /// <summary>
    /// Finds a cached presenter by a (databaseId, mode) pair, regardless of
    /// the entry's dictionary key. The mode is compared case-insensitively.
    /// </summary>
    public static FixturePresenter? FindCachedPresenterByIdentity(
        Guid databaseId,
        string mode)
    {
        // An empty database id never matches, even if cached presenters carry one.
        if (databaseId == Guid.Empty)
        {
            return null;
        }

        // This is a linear scan over all cached presenters. The first match in dictionary
        // enumeration order wins, and two null modes count as equal.
        foreach (var presenter in browserFixturesCache.Values)
        {
            if (presenter.DatabaseId == databaseId &&
                string.Equals(presenter.Mode, mode, StringComparison.OrdinalIgnoreCase))
            {
                return presenter;
            }
        }

        return null;
    }

    #endregion

    #region Consolidated Favourite Pipeline

    /// <summary>
    /// Builds a clean presenter for a favourite from its database id and
    /// mode. Null when the data no longer exists (stale favourite).
    /// </summary>
    public FixturePresenter? ResolveEnrichedPresenter(
        FixturePresenter favourite)
    {
        Guid databaseId = favourite.DatabaseId;
        string? mode = favourite.Mode;
        string? manufacturer = favourite.Manufacturer;
        FixtureSource source = favourite.Record.Source;

        // An empty database id cannot be looked up, so the favourite counts as stale.
        if (databaseId == Guid.Empty)
        {
            return null;
        }

        // Database fixtures come straight from the fixture database.
        if (source == FixtureSource.Database)
        {
            // If a database fixture is not found here, none of the later branches apply, because
            // the last one excludes database sources, and null is returned.
            var built = FixtureService.GetFixtureAndDmxModeByGuidAndModeName(databaseId, mode);
            if (built is not null)
            {
                return CrateGdtfFixtureFromDb(built, manufacturer);
            }
        }

        // GDTF: metadata is already in the library store; identity
        // is the GDTF id plus the mode name.
        if (source == FixtureSource.Gdtf)
        {
            // The library is taken from the service provider, and GDTF data is used only when the
            // library is registered, knows the id and has metadata for the mode.
            IGdtfFixtureLookup? gdtfLibrary = RALBENOR.DependencyInjection.ServiceProviderAccessor.GetService<GdtfLibraryStore>();
            if (gdtfLibrary is not null && gdtfLibrary.Contains(databaseId))
            {
                var metadata = gdtfLibrary.GetMetadataForMode(databaseId, mode);
                if (metadata is not null)
                {
                    // Each metadata entry becomes a channel whose index is its position. Unnamed
                    // entries are labelled from 1, so in a three-channel mode an unnamed second
                    // channel becomes "Channel 2". Record and channel ids are new on every call.
                    var channels = metadata
                        .Select((ch, i) => new ChannelRecord(
                            Guid.NewGuid(),
                            (ushort)i,
                            new LedChannelMetadata
                            {
                                Name = ch.Name ?? $"Channel {i + 1}",
                                Function = ch.ChannelType
                            },
                            EnrichedMetadata: ch))
                        .ToImmutableArray();
                    // The favourite presenter is built unpatched, at universe 0 and start channel
                    // 0, with a channel count equal to the metadata length, and marked as a
                    // favourite.
                    var presenter = new FixturePresenter(
                        new FixtureRecord
                        {
                            Id = Guid.NewGuid(),
                            Name = favourite.FixtureName,
                            Universe = 0,
                            StartChannel = 0,
                            ChannelCount = (ushort)channels.Length,
                            Channels = channels,
                            Source = FixtureSource.Gdtf,
                            DatabaseId = databaseId,
                            Manufacturer = manufacturer,
                            Mode = mode,
                            Color = favourite.Color,
                            IsFavourite = true
                        },
                        RalbenorDataConverter,
                        null,
                        null,
                        Localization,
                        null,
                        null,
                        null);
                    return presenter;
                }
            }
        }

        // Every other source falls back to a database lookup.
        if (source != FixtureSource.Database)
        {
            // This covers non-database sources, including GDTF favourites whose library entry or
            // mode metadata was missing above.
            var fixtureAndMode = FixtureService.GetFixtureAndDmxModeByGuidAndModeName(databaseId, mode);
            if (fixtureAndMode is not null)
            {
              return CrateGdtfFixtureFromDb(fixtureAndMode, manufacturer);
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves an enriched presenter directly from a
    /// (database id, mode name, manufacturer) triple by a database read,
    /// without requiring it to be in the presenter cache or the
    /// Manufactures list. Returns null on any miss.
    /// </summary>
    public FixturePresenter? ResolveEnrichedPresenterFromDatabase(
        Guid databaseId,
        string? modeName,
        string? manufacturer)
    {
        if (databaseId == Guid.Empty)
        {
            return null;
        }

        // Works like the database branch of ResolveEnrichedPresenter but does not check the
        // source; an empty id or a database miss gives null.
        var fixtureAndMode = FixtureService.GetFixtureAndDmxModeByGuidAndModeName(databaseId, modeName);
        if (fixtureAndMode is null)
        {
            return null;
        }

        return CrateGdtfFixtureFromDb(fixtureAndMode, manufacturer);
    }

    /// <summary>
    /// Fills in channel data of a record from a matching cached presenter,
    /// or from the GDTF library when no presenter matches.
    /// </summary>
    private FixtureRecord EnrichFixtureRecord(FixtureRecord record)
    {
        // A record whose channels all carry enriched metadata needs no enrichment and is returned
        // as is.
        if (!record.Channels.Any(channel => channel.EnrichedMetadata is null))
        {
            return record;
        }

        var presenters = _fixturePresenterCache?.Presenters.Values;
        // A presenter with the same database id and mode (case-insensitive) is preferred. Failing
        // that, any presenter with the same database id is used, whatever its mode.
        var match = presenters?.FirstOrDefault(p =>
            p.DatabaseId == record.DatabaseId &&
            string.Equals(p.Mode, record.Mode, StringComparison.OrdinalIgnoreCase));
        match ??= presenters?.FirstOrDefault(p => p.DatabaseId == record.DatabaseId);

        if (match != null)
        {
            return record.WithEnrichmentFrom(match.Record);
        }

        // With no cache, or no matching presenter, channel data comes from the GDTF library store
        // instead.
        return FixtureRecordFactory.EnrichChannelsFromGdtf(record, Services.GdtfLibraryStore);
    }

    #endregion
}
