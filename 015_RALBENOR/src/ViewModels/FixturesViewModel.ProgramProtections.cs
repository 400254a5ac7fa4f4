using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Diagnostics;
using RALBENOR.Commands.Mutations;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.State;
using RALBENOR.Dialogs;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Mutations.Show;
using RALBENOR.Services;
using RALBENOR.ViewModels.Show;
using Avalonia.Controls;
using RALBENOR.Fixtures.DBNew.Tables;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;

namespace RALBENOR.ViewModels;

public partial class FixturesViewModel : RalbenorBaseViewModel, IFixturesViewModel
{
    /// <summary>
    /// Gets the name of the selected manufacturer, falling back to the manufacturer node of the given fixture.
    /// </summary>
    private string GetSelectedManufacturerName(Tuple<RALBENOR.Fixtures.DBNew.Tables.Fixture, RALBENOR.Fixtures.DBNew.Tables.DmxMode, int> selection)
    {
        string name = NodeBrowserProvider.SelectedManufactureNode?.Name;
        if (string.IsNullOrEmpty(name))
        {
            var fixtureId = selection?.Item1?.Id;
            if (fixtureId.HasValue)
            {
                // The manufacturer is looked up using the fixture's Id as the node id.
                Node manufacturer = Manufactures.FirstOrDefault(node => node.Id == fixtureId);
                if (manufacturer != null)
                {
                    name = manufacturer.Name;
                }
            }
        }

        // This never returns null. An empty string means no manufacturer was found.
        return name ?? string.Empty;
    }

    /// <summary>
    /// Updates the fixture mapping cache used by <see cref="GetFixtures"/> so fixture lookups can reuse existing presenter instances and dedupe by node identity.
    /// </summary>
    public void UpdateFixturesCache(Node node, FixturePresenter fixture)
    {
        Guard.IsNotNull(node);
        Guard.IsNotNull(fixture);

        // The cache is replaced, not merged, so afterwards it holds exactly this one node.
        browserFixturesCache.Clear();
        browserFixturesCache.Add(node.Id, fixture);
    }

    /// <summary>
    /// Updates the fixture mapping cache used by <see cref="GetFixtures"/> from a batch of node and presenter pairs.
    /// </summary>
    public void UpdateFixturesCache(IEnumerable<(Node Node, FixturePresenter Fixture)> entries)
    {
        browserFixturesCache.Clear();
        foreach ((Node node, FixturePresenter presenter) in entries)
        {
            // With the indexer, a later entry for the same node id overwrites an earlier one
            // instead of throwing as Add would.
            browserFixturesCache[node.Id] = presenter;
        }
    }

    // GetFixtures (manufacturers from another version's per-table store, navigation service and
    // browser loaders) is left out: InitializeManufacturesAsync loads them from the fixture
    // service's browser cache, and nothing calls it.

    public ILicenseGate GetLicenseGate()
    {
        return this.Services.LicenseGate;
    }

    /// <summary>
    /// Logs an exception with conditional forwarding based on exception type.
    /// </summary>
    /// <param name="exception">The exception to log</param>
    public void LogException(Exception exception)
    {
        // If ApplicationException, post to UI and show statusBar
        if (exception is ApplicationException)
        {
            // The status is set on the UI thread, because this method may be called from
            // background device or DMX threads.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                this.MainWindowViewModel.Status = exception.Message;
            });
        }
        else
        {
            // Normal logging
            Serilog.Log.Error("SendDmxData exception: " + exception);
        }
    }

    /// <summary>
    /// Implementation of IRalbenorLogger interface - shows an information message in the status bar
    /// </summary>
    public void LogInfo(string message)
    {
        // Set status bar message on the UI thread
        if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            this.MainWindowViewModel.Status = message;
        }
        else
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                this.MainWindowViewModel.Status = message;
            });
        }
    }

    /// <summary>
    /// Implementation of IRalbenorLogger interface - logs an information message with option to include stack trace
    /// </summary>
    /// <param name="message">The message to log</param>
    /// <param name="includeStackTrace">Whether to include stack trace information</param>
    public void LogInfo(string message, bool includeStackTrace)
    {
        LogInfo(message);
    }
    
    /// <summary>
    /// Implementation of IRalbenorLogger interface - logs a debug message
    /// </summary>
    public void LogDebug(string message)
    {
        // Debug messages are not displayed to status bar
    }

    /// <summary>
    /// Gets or sets whether device interop logging is enabled globally.
    /// </summary>
    public bool LogDeviceInteropEnabled { get => logDeviceInteropEnabled; set => logDeviceInteropEnabled = value; }

    /// <summary>
    /// Implementation of IRalbenorLogger interface - logs a device interop message if enabled
    /// </summary>
    public void LogDeviceInterop(string message)
    {
        if (LogDeviceInteropEnabled)
        {
            LogInfo(message);
        }
    }

    /// <summary>
    /// Implementation of IRalbenorLogger interface - logs a device interop message with data if enabled
    /// </summary>
    public void LogDeviceInterop(string message, byte[]? data)
    {
        if (LogDeviceInteropEnabled)
        {
            // This runs only when interop logging is on. The data is shown as dash-separated hex
            // bytes.
            string dataString = BitConverter.ToString(data);
            string messageWithData = $"{message} Data {dataString}";
            LogInfo(messageWithData);
        }
    }

    /// <summary>
    /// Implementation of IRalbenorLogger interface - logs an information message with additional properties
    /// </summary>
    /// <param name="message">The message to log</param>
    /// <param name="properties">Additional context properties</param>
    public void LogInfo(string message, IDictionary<string, string> properties)
    {
        // For simplicity, we're ignoring the properties and just displaying the message
        LogInfo(message);
    }

    /// <summary>
    /// Logs diagnostic information with context and fingerprinting.
    /// </summary>
    /// <param name="category">Category for log segmentation</param>
    /// <param name="message">Log message</param>
    /// <param name="context">Contextual information</param>
    /// <param name="fingerprint">Grouping fingerprints for deduplication</param>
    public void LogDiagnostic(string category, string message, IDictionary<string, object> context, params string[] fingerprint)
    {
        // For simplicity, we're ignoring the category, context and fingerprint and just displaying the message
        LogInfo(message);
    }

    /// <summary>
    /// Implementation of IRalbenorLogger interface - the ids of the given faders, joined by "; "
    /// </summary>
    public string ConvertFadersToMessage(IEnumerable<IFaderViewModel> faders)
    {
        Guard.IsNotNull(faders);

        return string.Join("; ", faders.Select(f => f.Id.ToString()));
    }

    private void FixtureClickCommand_Execute(FixtureClick obj) => _fixtureSelection.Click(obj.Fixture, KindOfSelect(obj.Modifiers));
    
    /// <summary>
    /// Handles a click on a fixture card, using the grid order for range selection.
    /// </summary>
    public void ClickSpan(Guid fixture, global::Avalonia.Input.KeyModifiers modifiers, IReadOnlyList<Guid> gridOrder)
    {
        _fixtureSelection.Click(fixture, KindOfSelect(modifiers), gridOrder);

        // Selection changes affect whether duplication is allowed, so the command state is
        // refreshed after each click.
        RaiseDuplicateSelectedFixturesCommandCanExecute();
    }

    /// <summary>
    /// Maps legacy click modifiers to the presenter-facing selection evaluator inputs.
    /// </summary>
    private static SelectGesture KindOfSelect(global::Avalonia.Input.KeyModifiers modifiers)
    {
        // Toggle is checked before Range, so Ctrl+Shift toggles instead of extending the range.
        if (modifiers.HasFlag(PlatformKeyModifiers))
            return SelectGesture.Toggle;

        if (modifiers.HasFlag(global::Avalonia.Input.KeyModifiers.Shift))
            return SelectGesture.Range;

        return SelectGesture.Plain;
    }

    /// <summary>
    /// Unpatches a fixture by ID
    /// </summary>
    public Task UnpatchAsync(Guid fixtureId)
    {
        // This does nothing when the presenter map is absent or no presenter has this id.
        FixturePresenter? fixture = (_fixturePresenterCache?.Presenters.Values.FirstOrDefault(f => f.FixtureId == fixtureId));
        if (fixture != null)
        {
            return DeleteFixturesAsync([fixture]);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes fixtures from the canvases they're located in.
    /// </summary>
    /// <param name="fixtures">The fixtures to delete.</param>
    /// <returns>True if the deletion was successful, false otherwise.</returns>
    public async Task<bool> DeleteFixturesAsync(IEnumerable<FixturePresenter> fixtures)
    {
        // Convert to a readonly list for efficient access
        IReadOnlyList<FixturePresenter> fixturesList = fixtures.ToList();
        if (fixturesList.Count == 0)
        {
            // No fixtures to delete
            return false;
        }

        // Build the list of protected fixtures by checking canvas mappings
        HashSet<Guid> protectedFixtureIds = BuildProtectedFixtureIds(fixturesList);

        // The protection check runs after the empty-list early return, so an empty delete never
        // shows the dialog. Fixtures with locked LED points are protected: deleting them needs a
        // confirmation, and a false result means the user cancelled, and nothing is removed.
        if (!await CheckProgramProtectionsAsync(protectedFixtureIds))
        {
            // User cancelled the dialog - don't proceed with removal
            return false;
        }

        try
        {

            // The await sits inside the try block, so store or command exceptions are logged and
            // reported as false instead of being thrown.
            return await DeleteFixturesStoreDrivenAsync(fixturesList);

        }
        catch (Exception ex)
        {
            // Log the exception with context about the operation
            Serilog.Log.Error(ex, $"Error deleting {fixturesList.Count} fixtures");
            return false;
        }
    }

    /// <summary>
    /// Executes fixture removal and undoable fader cleanup using the shared fixture store.
    /// </summary>
    /// <param name="fixtures">The fixtures to remove.</param>
    /// <returns><see langword="true"/> when the deletion command succeeds; otherwise <see langword="false"/>.</returns>
    private async Task<bool> DeleteFixturesStoreDrivenAsync(IReadOnlyList<FixturePresenter> fixtures)
    {
        // Subscriptions are dropped before the unpatch runs so presenters do not react to the
        // removal of their own records; the bundle is built from the current store state.
        foreach (var presenter in fixtures)
        {
            UnsubscribeFixtureForDelete(presenter);
        }

        var bundle = UnpatchFixturesBundle.For(
            this.Services.FixtureStore.Current,
            fixtures.Select(f => f.FixtureId));
        await _commandManager.ExecuteAsync(
            new BundleUndoCommand(this.Services.Dispatcher, bundle), CancellationToken.None);
        return true;
    }

    private HashSet<Guid> BuildProtectedFixtureIds(IReadOnlyCollection<FixturePresenter> fixtures)
    {
        HashSet<Guid> ids = new HashSet<Guid>(fixtures.Select(f => f.FixtureId));
        var configuration = this.Services.ConfigurationStore.Current;

        var protectedFixtureIds = new HashSet<Guid>();

        foreach (var canvas in configuration.ActiveCanvases)
        {
            foreach (var mapping in canvas.FixtureMappings)
            {
                if (!ids.Contains(mapping.FixtureInstanceId))
                {
                    continue;
                }

                // Check if this fixture has any locked LED points
                var hasLockedPoints = mapping.LedPoints.Any(p => p.IsLocked);

                if (hasLockedPoints)
                {
                    protectedFixtureIds.Add(mapping.FixtureInstanceId);

                    // The scan stops early once every requested fixture has been found protected,
                    // because no later canvas can add anything.
                    if (protectedFixtureIds.Count == ids.Count)
                    {
                        return protectedFixtureIds;
                    }
                }
            }
        }

        return protectedFixtureIds;
    }

    // UnprotectFixtureAsync (another version's hardware state normalizer and orchestration
    // coordinator) is left out: neither exists in the tree and nothing calls it.

    /// <summary>
    /// Gets the distinct selected fixtures that are mapped to DMX cells.
    /// </summary>
    private IEnumerable<FixturePresenter> GetSelectedFixtures()
    {
        IEnumerable<FixturePresenter?> map = Mappings.Where(m => m.MappedFixture != null)
            .Select(m => m.MappedFixture as FixturePresenter)
            .Where(m => m?.IsSelected == true);
        // Distinct is needed because a fixture spans several cells and would otherwise appear once
        // per mapped channel.
        return map.Cast<FixturePresenter>().Distinct().ToArray() ?? [];
    }

    /// <summary>
    /// Checks whether a range of DMX cells is occupied by fixtures other than the skipped ones or crosses a universe boundary.
    /// </summary>
    public bool CheckMappingsBusy(int startOffset, int mappingSize, IEnumerable<FixturePresenter> skipFixtures)
    {
        bool busy = false;
        // endOffset is inclusive. A mapping of size 3 starting at offset 10 covers offsets 10, 11
        // and 12.
        int endOffset = startOffset + mappingSize - 1;
        int startAddress = MidiUtils.ConvertOffsetToHumanReadableIndex(startOffset);
        int endAddress = MidiUtils.ConvertOffsetToHumanReadableIndex(endOffset);
        int startUniverse = _assistant.GetUniverseNumber(startAddress);
        int endUniverse = _assistant.GetUniverseNumber(endAddress);

        // The range is free only if it stays inside one universe and ends before the last cell;
        // any other case counts as busy without scanning. Example: startOffset 510 with size 4
        // gives endOffset 513, which crosses from the first 512-channel universe into the second,
        // so it is busy.
        if (startUniverse == endUniverse && endOffset < MappingsCount)
        {
            for (int offset = startOffset; offset <= endOffset; offset++)
            {
                // A cell held by one of the skipped fixtures is not a conflict, so a fixture can
                // be moved onto cells it already holds.
                if (Mappings[offset].MappedFixture is FixturePresenter mappedFixture && !skipFixtures.Contains(mappedFixture))
                {
                    busy = true;
                    break;
                }
            }
        }
        else
        {
            busy = true;
        }

        return busy;
    }

    public IEnumerable<DmxAddressMappingViewModel> RemapFixture(int newOffset, FixturePresenter fixture, bool deferStoreSync = false)
    {
        Guard.IsNotNull(fixture);

        int numberOfFaders = fixture.DisplayFaders.Count;
        // Here endOffset is exclusive, unlike in CheckMappingsBusy. Six faders at offset 100 cover
        // offsets 100 to 105, and the shown end address is the converted 106 minus one.
        int endOffset = newOffset + numberOfFaders;
        // The old cells are copied before Mappings is cleared. The loop reads per-fader state from
        // this copy by relative index, so the fixture must have at least as many old cells as
        // display faders.
        DmxAddressMappingViewModel[] oldCells = fixture.Mappings.ToArray();

        // Cleared before the loop so that only the destination cells stay attached to the fixture.
        // The old cells are returned to the caller and are not reset here.
        fixture.Mappings.Clear();

        var colorBrush = new ImmutableSolidColorBrush(Color.FromUInt32(fixture.Color));
        var dmxAddress = new DmxAddress {
            Start = MidiUtils.ConvertOffsetToHumanReadableIndex(newOffset),
            End = MidiUtils.ConvertOffsetToHumanReadableIndex(endOffset) - 1
        };

        for (var i = newOffset; i < endOffset; i++)
        {
            var relativeIndex = i - newOffset;
            DmxAddressMappingViewModel oldCell = oldCells[relativeIndex];
            IFaderViewModel fader = fixture.DisplayFaders[relativeIndex];

            var dmxAddressMapping = MidiUtils.ConvertOffsetToHumanReadableIndex(i);
            fader.DmxAddress = dmxAddressMapping;

            DmxAddressMappingViewModel destinationCell = Mappings[i];

            // Grab existing state, then overwrite the rest with new state
            bool isSelected = oldCell.IsSelected;
            string friendlyName = oldCell.FriendlyName;
            bool isUsing = oldCell.IsUsing;

            destinationCell.MappedFixture = fixture;
            destinationCell.MappedFixtureId = fixture.FixtureId;
            destinationCell.FriendlyName = friendlyName;
            destinationCell.Brush = colorBrush;
            destinationCell.IsSelected = isSelected;
            destinationCell.IsUsing = isUsing;
            fixture.Mappings.Add(destinationCell);
        }

        fixture.DmxAddress = dmxAddress;

        // The universe and channel are 1-based, with 512 channels per universe. Offset 515 gives
        // universe 2, channel 4, and offset 0 gives universe 1, channel 1.
        ushort universe = (ushort)((newOffset / AppConstraints.UniverseSize) + 1);
        ushort boundedChannel = (ushort)((newOffset % AppConstraints.UniverseSize) + 1);

        fixture.UpdateRecordAddress(universe, boundedChannel);

        // Callers that move several fixtures can pass deferStoreSync and then call
        // CommitRemappedFixtures once. That sends a single batch update and one fader-state
        // rebuild instead of one per fixture.
        if (!deferStoreSync)
        {
            var fixtureStore = this.Services!.FixtureStore;
            if (fixtureStore != null)
            {
                this.Services!.Dispatcher.Dispatch(new UpdateFixtureMutation(fixture.Record));
                this.Services.Dispatcher.Dispatch(
                    new RebuildActiveFaderStates(fixtureStore.GetAllFixtures()),
                    IntentSource.Remapping);
            }
        }

        // The caller receives the cells the fixture held before the move, for example to clear or
        // restore them.
        return oldCells;
    }

    public void CommitRemappedFixtures(IReadOnlyList<FixturePresenter> remappedFixtures)
    {
        if (remappedFixtures is null || remappedFixtures.Count == 0)
        {
            return;
        }

        var fixtureStore = this.Services!.FixtureStore;
        if (fixtureStore != null)
        {
            // All records go in one batch mutation, followed by a single rebuild over every
            // fixture in the store.
            var records = remappedFixtures.Select(static f => f.Record).ToArray();

            this.Services!.Dispatcher.Dispatch(new UpdateFixturesBatchMutation(
                records), null);
            this.Services.Dispatcher.Dispatch(
                new RebuildActiveFaderStates(fixtureStore.GetAllFixtures()),
                IntentSource.Remapping);
        }
    }

    /// <summary>
    /// Creates a new custom fixtures node.
    /// </summary>
    /// <returns>A new custom fixtures node.</returns>
    public Node CreateCustomFixturesNode()
    {
        return CustomFixtureProvider.CreateCustomFixturesNode(Localization);
    }
    
    /// <summary>
    /// Gets all custom fixtures asynchronously.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>All custom fixtures.</returns>
    public async Task<IEnumerable<Node>> GetAllCustomFixturesAsync(CancellationToken cancellationToken)
    {
        return await GetCustomFixtureNodesAsync(cancellationToken);
    }
    
    /// <summary>
    /// Creates a DMX mode node for a custom fixture.
    /// </summary>
    /// <param name="fixture">Fixture to create node for.</param>
    /// <returns>A new node for the fixture.</returns>
    public RALBENOR.Data.Fixtures.Node CreateDmxModeNode(RALBENOR.Data.Models.Patch.CustomFixture fixture)
    {
        return CustomFixtureProvider.CreateDmxModeNode(fixture, Localization);
    }
    
    /// <summary>
    /// Creates a DMX mode node for a V2 custom fixture.
    /// </summary>
    /// <param name="fixture">V2 fixture to create node for.</param>
    /// <returns>A new node for the fixture.</returns>
    public RALBENOR.Data.Fixtures.Node CreateDmxModeV2Node(RALBENOR.Data.Models.Patch.CustomFixtureV2 fixture)
    {
        return CustomFixtureProvider.CreateDmxModeV2Node(fixture, Localization);
    }

    private int FindEmptyMappingOffset(int startOffset, int mappingSize)
    {
        var result = -1;

        // The loop bound excludes the last possible start position. A block that would end exactly
        // at the final cell is never offered.
        for (int scanOffset = startOffset; scanOffset < MappingsCount - mappingSize; scanOffset++)
        {
            var mappingUsed = false;
            var usedOffset = -1;

            // Check if any of the cells in the mapping are already used
            for (var innerOffset = scanOffset; innerOffset < scanOffset + mappingSize; innerOffset++)
            {
                if (Mappings[innerOffset].IsUsing)
                {
                    // it is so we skip ahead  
                    mappingUsed = true;
                    usedOffset = innerOffset;
                    break;
                }
            }

            // Move the start offset to the end of the mapping size
            if (mappingUsed)
            {
                var fixture = Mappings[usedOffset].MappedFixture as FixturePresenter;
                // This jumps past the fixture that occupies the used cell. The two subtractions
                // offset the Address value and the loop's own increment, so the next scan should
                // begin just after that fixture's last cell. An unmapped cell contributes 0
                // faders.
                scanOffset = Mappings[usedOffset].Address + (fixture?.DisplayFaders.Count ?? 0) - 1 - 1;
            }
            else
            {
                // we found an offset to place it
                result = scanOffset;
                break;
            }
        }
        // The result is -1 when no free block of mappingSize cells is found.
        return result;
    }

    /// <summary>
    /// Prompts for a new name for a fixture instance.
    /// </summary>
    /// <param name="guid">The fixture instance ID.</param>
    private void RenameFixture(Guid guid)
    {
        DialogManager.ShowInput(
            Localization.FindLocalizedStringOrReturnTheKey("FixtureRenameTitle"),
            string.Empty,
            Localization.FindLocalizedStringOrReturnTheKey("FixtureRenamePrompt"),
            (text) => _ = RenameFixtureAsync(guid, text),
            () => { },
            null,
            "Create");
    }

    /// <summary>
    /// Renames a fixture instance, updating the V2 record and every active fader label.
    /// </summary>
    public Task RenameFixtureAsync(Guid guid, string newName)
    {
        // Reject the rename immediately if the fixture is no longer in the V2 store
        // (e.g. it was removed between dialog creation and submission).
        if (this.Services.FixtureStore.GetFixture(guid) == null)
        {
            return Task.CompletedTask;
        }

        return _commandManager.ExecuteAsync(
            new BundleUndoCommand(this.Services.Dispatcher, new RenameFixtureBundle(guid, newName)),
            CancellationToken.None);
    }
    
    private void MapMultipleFadersViaVst(Guid chosenId)
    {
        IReadOnlyList<IFaderViewModel> selection = _fixturePresenterCache?.SelectedFixtures
            .SelectMany(f => f.DisplayFaders)
            .ToArray() ?? [];
        if (selection.Any())
        {
            string title = FindLocalizedStringOrReturnTheKey("MapFixturesToVST");
            OnAfterMapModalOpened(title, selection[0], selection);
        }
    }

    /// <summary>
    /// Current selected program changing state.
    /// </summary>
    public bool GetSelectedProgramIsChanging()
    {
        bool? stateB = MainWindowViewModel.ProgramViewModel?.SelectedBank?.SelectedProgramIsChanging;
        bool? stateA = MainWindowViewModel.ProgramViewModel?.SelectedBankChanging;
        // The per-bank flag is used when it is true, or when it is unset and the bank-changing
        // flag is not true. Otherwise the bank-changing flag decides. If both are null, the result
        // is false.
        stateB = stateB == true || (stateA != true && stateB is null) ? stateB : stateA;
        return stateB ?? false;
    }

    private void OnPropertyChanged(IFaderViewModel arg)
    {
        // Check if the selected program is changing state
        if (!GetSelectedProgramIsChanging())
        {
            // attempt to update fixtures faders to reflect current selection since they only exist in here.
            fixtureFadersRefreshRequested.OnNext(Unit.Default);
        }

        faderUserValueChanged.OnNext(arg);
    }

    /// <summary>
    /// Mapped to DisplayFaderViewModel.PropertyChangedCommand
    /// </summary>
    /// <param name="faderViewModel"></param>
    private void PropertyChangedCommand_Execute(IFaderViewModel faderViewModel)
    {
        try
        {
            // Fire-and-forget to keep UI responsive
            HandleFaderSelectionChangedAsync(faderViewModel);
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }

    private async void HandleFaderSelectionChangedAsync(IFaderViewModel faderViewModel)
    {
        // Check if the selected program is changing state
        var handled = await Task.FromResult(GetSelectedProgramIsChanging());

        // Fixture faders are refreshed only when the protection coordinator has not already
        // handled the change.
        if (!handled)
        {
            // attempt to update fixtures faders to reflect current selection since they only exist in here.
            fixtureFadersRefreshRequested.OnNext(Unit.Default);
        }
    }

    private int GetSelectedFadersCount()
    {
        int numberSelected = 0;
        try
        {
            numberSelected = SelectedFaders.Count;
        }
        catch (Exception)
        {
            //Ignore errors in case the datacontext is null!?
        }

        return numberSelected;
    }

    private void OnPointerPressedDataTemplate(IFaderViewModel fader)
    {
        IEnumerable<IFaderViewModel> selectedValues = [];
        try
        {

            // select this fader and unselect the others
            _fixturePresenterCache?.SelectFaders([fader.Id], false);

            // Property value changed of selected, update the UI, there should only be one at this point.
            selectedValues = _assistant.SelectFadersToSetValue(SelectedFaders);
            if (selectedValues.Any())
            {
                Services.DialogManager.ShowInputFaderValueDialog(selectedValues);
            }
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }

    private void OnFaderAction(IFaderViewModel selected)
    {
        FixturePresenter? fixture = FindPresenterForFader(selected);
        if (fixture is null)
        {
            return;
        }

        var fixtures = _fixturePresenterCache.Presenters.Values;
        // LED strips group with all LED strips. A fixture with no database id stands alone, and
        // any other fixture groups with fixtures of the same database id.
        IEnumerable<FixturePresenter> totalRestore = fixture.IsPureLedStrip
            ? fixtures.Where(f => f.IsPureLedStrip)
            : fixture.DatabaseId == Guid.Empty
            ? [fixture]
            : fixtures.Where(f => f.DatabaseId == fixture.DatabaseId);

        var chestedFixtureFaders = totalRestore
            .Where(f => f.IsSelected)
            .OrderBy(f => f.Weight)
            .SelectMany(f => f.DisplayFaders)
            .Where(f => f != selected)
            .Select(f => f.Id);
        // The clicked fader is placed first, followed by the other selected fixtures' faders of
        // the same kind in card order.
        _fixturePresenterCache.SelectFaders([.. new Guid[] { selected.Id }.Concat(chestedFixtureFaders)], false);

        MainWindowViewModel.SelectedFader = selected;

        IOscillationManagerViewModel? oscillationManager = MainWindowViewModel.OscillationManager;
        if (oscillationManager is not null)
        {
            oscillationManager.Selected = null;
        }

        MainWindowViewModel.OscillationType = 0;
    }

    private void MapFaderViaVst(IFaderViewModel fader)
    {
        List<IFaderViewModel> selectedFixtureFaders = _fixturePresenterCache?.SelectedFixtures
            .SelectMany(f => f.DisplayFaders)
            .ToList() ?? [];

        // The clicked fader is always included, even if it is not a fixture target.
        if (!selectedFixtureFaders.Contains(fader))
        {
            selectedFixtureFaders.Add(fader);
        }

        if (selectedFixtureFaders.Any())
        {
            string title = FindLocalizedStringOrReturnTheKey("MapFadersToVST");
            OnAfterMapModalOpened(title, fader, selectedFixtureFaders);
        }
    }
}
