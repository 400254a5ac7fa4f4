/*
 * Wires the main window's mode, save, blind, review and fader commands, and the reactive
 * subscriptions that keep this view model in step with the mode service, the dispatcher log, the
 * config store and the show persistence service. Each subscription made in InitializeModeCommands
 * goes into Disposables, so it ends with the view model. The rest of this part exposes command
 * properties backed by private fields, and holds several command bodies: license logging,
 * automation route reload, group creation, oscillation membership, and the deferred start-up step
 * that runs once loading has finished.
 */
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using RALBENOR.Avalonia.Views;
using RALBENOR.Commands.Mutations;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Merge;
using RALBENOR.Mutations.DevicePatch;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Output;
using RALBENOR.Output.Firmware;
using RALBENOR.Services;
using RALBENOR.Visualiser;
using RALBENOR.ViewModels;
using RALBENOR.Utils.Extensions;
using System.Collections.Immutable;
using RALBENOR.Utils;
using Avalonia.Media;
using Avalonia.Layout;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Adapters;
using RALBENOR.Data.Models;
using RALBENOR.GDTF;
using RALBENOR.Midi;
using RALBENOR.Models.Devices;
using RALBENOR.Rendering;
using RALBENOR.ViewModels.Show;
using RALBENOR.Windows;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using RALBENOR.PluginInstall;
using Velopack;

namespace RALBENOR.ViewModels;

public partial class MainWindowViewModel : RalbenorBaseViewModel, IMainWindowViewModel, IPageNavigator, IShowSessionParticipant
{
    /// <summary>
    /// Builds the commands and subscriptions for this part. It reads _showPersistenceService,
    /// ModeService and Services, so those must already be set when it runs.
    /// </summary>
    private void InitializeModeCommands()
    {
        ToggleModeCommand = ReactiveCommand.CreateFromTask(ToggleEditModeAsync);

        // Save is enabled only while something is dirty. StartWith seeds the current IsAnyDirty
        // value, so the button is right before the first change event arrives.
        // DistinctUntilChanged drops repeated values so CanExecute is not re-raised for nothing.
        var canSave = _showPersistenceService.IsAnyDirtyChanged
            .Select(HasUnsavedChanges)
            .StartWith(_showPersistenceService.IsAnyDirty)
            .DistinctUntilChanged();
        // The local keeps the concrete ReactiveCommand type so it can go to LogExceptions before
        // being exposed through SaveCommand.
        var saveCommand = ReactiveCommand.CreateFromTask(SaveState, canSave);
        this.LogExceptions(saveCommand);
        SaveCommand = saveCommand;

        DismissSaveFailedCommand = ReactiveCommand.Create(DismissSaveFailedPill);
        // _savedPillRevert is tied to this view model's lifetime and disposed with the other subscriptions.
        _savedPillRevert.AddToCompositeDisposable(Disposables);
        // WhenAnyValue emits the current LastSavedText when it subscribes and again on each
        // change, so OnSaveShortcutChanged also runs once at start.
        this.WhenAnyValue(x => x.LastSavedText)
            .Subscribe(OnSaveShortcutChanged)
            .AddToCompositeDisposable(Disposables);

        EnterEditCommand = ReactiveCommand.Create(EnterEditMode);
        EnterLiveCommand = ReactiveCommand.CreateFromTask(ConfirmExitEditorAsync);

        // Blind can only be toggled in edit mode. The current mode is seeded with StartWith, and
        // the result is moved to the main thread because it drives the command's enabled state in
        // the UI.
        var canToggleBlind = ModeService.ModeChanged
            .Select(IsEditMode)
            .StartWith(IsInEditMode)
            .DistinctUntilChanged()
            .ObserveOn(RxApp.MainThreadScheduler);
        ToggleBlindCommand = ReactiveCommand.Create(ToggleBlind, canToggleBlind);
        DiscardAllCommand = ReactiveCommand.Create(DiscardAll);
        DismissLiveJumpNoticeCommand = ReactiveCommand.Create(DismissLiveJumpNotice);
        // Live output jump events can arrive off the UI thread, so they are marshalled to the main
        // scheduler before the notice is shown.
        ModeService.LiveOutputJumped
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(ShowLiveJumpNotice)
            .AddToCompositeDisposable(Disposables);

        ReviewChangesCommand = ReactiveCommand.CreateFromTask(ReviewChangesAsync);
        ShowFadersCommand = ReactiveCommand.Create(ShowFaders);
        ShowVisualiserCommand = ReactiveCommand.Create(ShowVisualiser);
        ClearOrHomeCommand = ReactiveCommand.Create(ClearFaderState);

        // No ObserveOn here: OnModeChanged runs on whichever thread ModeService raises
        // ModeChanged.
        ModeService.ModeChanged
            .Subscribe(OnModeChanged)
            .AddToCompositeDisposable(Disposables);
        Services.Dispatcher.LogChanged
            .Subscribe(OnCarryQueueChanged)
            .AddToCompositeDisposable(Disposables);
        // Skip(1) drops WhenAnyValue's initial emission, so OnLocalizationChanged runs only when
        // the strings are actually replaced.
        this.WhenAnyValue(x => x.LocalizationStrings)
            .Skip(1)
            .Subscribe(OnLocalizationChanged)
            .AddToCompositeDisposable(Disposables);

        // The config store is optional. Without it, neither the live automation pipeline nor the
        // fader state pipeline is wired, and those handlers never run.
        if (_configStore is not null)
        {
            // Reduces each state to its live automation layer and drops unchanged layers. Scan
            // then carries a previous/current pair, seeded with a null previous and an empty
            // layer, and ShiftLiveAutomation folds each new layer into it. ChangedAutomationIds
            // turns the pair into a change set, and only non-empty sets reach the UI thread.
            _configStore.StateChanged
                .Select(SelectLiveAutomation)
                .DistinctUntilChanged()
                .Scan(((LiveAutomationLayer?)null, new LiveAutomationLayer()), ShiftLiveAutomation)
                .Select(ChangedAutomationIds)
                .Where(HasAutomationChanges)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnLiveAutomationChanged)
                .AddToCompositeDisposable(Disposables);

            // Same shape as the automation pipeline, for fader states. The seed pairs a null
            // previous list with an empty array, and ChangedFaderStates and HasFaderChanges decide
            // what reaches OnFaderStatesChanged.
            _configStore.StateChanged
                .Select(SelectFaderStates)
                .DistinctUntilChanged()
                .Scan(((IReadOnlyList<FaderState>?)null, (IReadOnlyList<FaderState>)Array.Empty<FaderState>()), ShiftFaderStates)
                .Select(ChangedFaderStates)
                .Where(HasFaderChanges)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnFaderStatesChanged)
                .AddToCompositeDisposable(Disposables);
        }

        ModeService.WorkingReverted
            .Subscribe(OnWorkingReverted)
            .AddToCompositeDisposable(Disposables);
        _showPersistenceService.IsAnyDirtyChanged
            .Subscribe(OnDirtyProgramsChanged)
            .AddToCompositeDisposable(Disposables);

        // Only wired when a presenter cache exists. The SelectionChanged event handler is detached
        // by the Disposable.Create entry, so disposing the view model unhooks it, and the group
        // projection is disposed with it.
        if (_fixturePresenterCache is not null)
        {
            _fixturePresenterCache.SelectionChanged += OnSelectionChanged;
            Disposable.Create(UnsubscribeFixturePresenterCache).AddToCompositeDisposable(Disposables);
            _groupProjection = new GroupSelectionProjection(_fixturePresenterCache, FixtureManagerGroupsCompat);
            _groupProjection.AddToCompositeDisposable(Disposables);
        }
    }
    /// <summary>
    /// These command properties have private setters over backing fields. They are null until
    /// something in this class assigns them.
    /// </summary>
    public ReactiveCommand<Tuple<Guid, int, string, string, string>, Unit> AddToFavouriteCommand { get => _addToFavouriteCommand; private set => _addToFavouriteCommand = value; }
    public ReactiveCommand<RALBENOR.Data.Preferences, Unit> ApplyPreferencesCommand { get => _preferencesApplyCommand; private set => _preferencesApplyCommand = value; }
    public ReactiveCommand<string, Unit> RemoveFromFavouriteCommand { get => _removeFromFavouriteCommand; private set => _removeFromFavouriteCommand = value; }
    public ReactiveCommand<Unit, Unit> InitializeFootswitchCommand { get => _initializeFootswitchCommand; private set => _initializeFootswitchCommand = value; }
    public ReactiveCommand<bool, Unit> MidiLearnCommand { get => _midiLearnCommand; private set => _midiLearnCommand = value; }
    public ReactiveCommand<Unit, Unit> ShowPatchCommand { get => _showPatchCommand; private set => _showPatchCommand = value; }
    public ICommand SelectTabCommand { get => _selectTabByTypeCommand; private set => _selectTabByTypeCommand = value; }
    public ReactiveCommand<Unit, Unit> OpenDevicesIfRequiredCommand { get => _openDevicesIfRequiredCommand; private set => _openDevicesIfRequiredCommand = value; }
    public ReactiveCommand<int, Unit> OpenPreferences { get => _openPreferences; private set => _openPreferences = value; }
    public ReactiveCommand<Unit, bool> DeleteOscillation { get => _deleteOscillation; private set => _deleteOscillation = value; }
    public ReactiveCommand<Unit, bool> PlayOscillation { get => _playOscillation; private set => _playOscillation = value; }
    public ReactiveCommand<Unit, bool> StopOscillation { get => _stopOscillation; private set => _stopOscillation = value; }
    public ReactiveCommand<Unit, Unit> StopAllOscillation { get => _stopAllOscillation; private set => _stopAllOscillation = value; }
    public ICommand SelectBankFromBreadcrumbCommand { get => _selectBankFromBreadcrumbCommand; private set => _selectBankFromBreadcrumbCommand = value; }
    public ICommand SelectProgramFromBreadcrumbCommand { get => _selectProgramFromBreadcrumbCommand; private set => _selectProgramFromBreadcrumbCommand = value; }
    public ICommand ReloadAutomationRoutesCommand => _reloadAutomationRoutesCommand;
    public ICommand LogLicensePolicyCommand => ve;
    /// <summary>
    /// Writes the current license tier as a string under the "LicenseTier" key of a
    /// "LogLicensePolicy" log entry.
    /// </summary>
    private void logLicensePolicyCommand_Impl()
    {
        var tier = LicenseGate.CurrentTier;
        UiLogger.LogInfo("LogLicensePolicy", new Dictionary<string, string>
        {
            ["LicenseTier"] = tier.ToString(),
        });
    }
    /// <summary>
    /// Routes are rebuilt before UpdateAutomationRoutesStateCommand runs, so the state update sees
    /// the fresh set.
    /// </summary>
    private void reloadAutomationRoutesCommand_Impl()
    {
        AddAutomationRoutesForPrograms();
        CommandExecutor.ExecuteCommand(UpdateAutomationRoutesStateCommand);
    }
    /// <summary>
    /// Clears the program automation first, so repeated calls rebuild the routes rather than add
    /// duplicates. If ProgramViewModel is null, the routes are left cleared.
    /// </summary>
    public void AddAutomationRoutesForPrograms()
    {
        ClearProgramsAutomation();

        // ProgramViewModel is read once into a local, so the null check and the loops use the same
        // instance.
        var programViewModel = ProgramViewModel;
        if (programViewModel is not null)
        {
            foreach (var bankViewModel in programViewModel.Banks)
            {
                foreach (var programItem in bankViewModel.Programs)
                {
                    AddMidiControl(bankViewModel, programItem);
                }
            }
        }
    }
    public ReactiveCommand<Unit, Unit> SetOutputDeviceLoggerToOutputServiceCommand { get => _setOutputDeviceLoggerToOutputServiceCommand; private set => _setOutputDeviceLoggerToOutputServiceCommand = value; }
    public ReactiveCommand<Unit, Unit> IncreaseSpeedCommand { get => _increaseSpeedCommand; private set => _increaseSpeedCommand = value; }
    public ReactiveCommand<Unit, Unit> DecreaseSpeedCommand { get => _decreaseSpeedCommand; private set => _decreaseSpeedCommand = value; }
    public PalettesPanelViewModel Palettes => _palettesPanelViewModel;
    public GroupsPanelViewModel GroupsPanel => _groupsPanelViewModel;
    // The 3-D visualiser is out of the build.
    public ICommand MoveGroupCommand => _moveGroupCommand;
    /// <summary>
    /// Forwards to OnCreateGroupFromSelected, which takes the token first and the tip second.
    /// </summary>
    public async Task GroupNewAsync(string tip, System.Threading.CancellationToken cancellationToken)
    {
        await OnCreateGroupFromSelected(cancellationToken, tip);
    }

    /// <summary>
    /// Builds a group record with a new Guid and the fixture ids in the array's order. An empty
    /// array gives a group with no fixtures.
    /// </summary>
    public void AddGroup(string groupName, FixturePresenter[] fixtures)
    {
        var fixtureIds = fixtures.Select(fixture => fixture.FixtureId).ToList();

        // AsImmutableArray wraps the array from ToArray without copying it, and that array is
        // referenced only by the record.
        var group = new FixtureGroupRecord
        {
            Id = Guid.NewGuid(),
            Name = groupName,
            FixtureIds = ImmutableCollectionsMarshal.AsImmutableArray(fixtureIds.ToArray())
        };

        // The bundle is queued through the command manager so it can be undone, but it is not
        // awaited: AddGroup returns before the group exists.
        Utils.Utils.FireAndForget(_commandManager.ExecuteAsync(new BundleUndoCommand(Services.Dispatcher, new MakeGroupBundle(group))));
    }
    public ReactiveCommand<Unit, Unit> GroupDeleteCommand { get => _groupDeleteCommand; private set => _groupDeleteCommand = value; }
    public ReactiveCommand<Unit, Unit> UnselectAllCommand { get => _unselectAllCommand; private set => _unselectAllCommand = value; }
    public ReactiveCommand<Unit, Unit> UndoCommand { get => _undoEditCommand; private set => _undoEditCommand = value; }
    public ReactiveCommand<Unit, Unit> RedoCommand { get => _redoEditCommand; private set => _redoEditCommand = value; }
    public ReactiveCommand<Unit, Unit> SelectAllFixturesCommand { get => _selectAllFixturesCommand; private set => _selectAllFixturesCommand = value; }
    public ReactiveCommand<Unit, Unit> EscapeCommand { get => _escapeCommand; private set => _escapeCommand = value; }
    public ReactiveCommand<Unit, Unit> MoveFadersUpCommand { get => _moveFadersUpCommand; private set => _moveFadersUpCommand = value; }
    public ReactiveCommand<Unit, Unit> MoveFadersDownCommand { get => _moveFadersDownCommand; private set => _moveFadersDownCommand = value; }
    public ICommand AddOneBeatCommand => _addOneBeatCommand;
    /// <summary>
    /// Adds one beat to the tempo, then records a MasterBpmTapped analytics event with the
    /// "masters" tag.
    /// </summary>
    private void addOneBeatCommand_Impl()
    {
        TempoCalculator.AddOneBeat();
        TrackEvent(AnalyticsEvents.MasterBpmTapped, "masters");
    }
    /// <summary>
    /// Returns the faders already gathered for oscillation, plus the given fader if it is not among
    /// them and CanBeAddedToOscillation allows it. For example, with A and B gathered and an
    /// eligible C, the result is A, B, C; with A passed in, it stays A, B. A null fader throws from
    /// Guard.
    /// </summary>
    public IEnumerable<IFaderViewModel> GetFadersForAddOrRemoveToOscillation(IFaderViewModel fader)
    {
        Guard.IsNotNull(fader, nameof(fader));

        var fadersToMove = new List<IFaderViewModel>();
        fadersToMove.AddRange(GetFadersForOscillation());

        if (!fadersToMove.Contains(fader) && CanBeAddedToOscillation(fader))
        {
            fadersToMove.Add(fader);
        }

        return fadersToMove;
    }
    public ICommand AddToSelectedOscillationCommand => _addToSelectedOscillationCommand;
    /// <summary>
    /// Passes the same gathered list to the selected oscillation. With no manager or no selection,
    /// nothing is added.
    /// </summary>
    private void addToSelectedOscillationCommand_Impl(IFaderViewModel a)
    {
        Guard.IsNotNull(a, "fader");

        var fadersToMove = new List<IFaderViewModel>();
        fadersToMove.AddRange(GetFadersForAddOrRemoveToOscillation(a));

        // A fader driven by a palette is never added itself, although the other faders gathered
        // with it still are.
        // The merge has no palette source (SourceType names only merge layers), so this check is cut.

        OscillationManager?.Selected?.AddFaders(fadersToMove);
    }
    public ICommand RemoveFromSelectedOscillationCommand => _removeFromSelectedOscillationCommand;
    /// <summary>
    /// Removes the gathered faders from every oscillator, not just the selected one. ToArray
    /// snapshots the list before the loop, and a null manager yields an empty array, so the loop
    /// does nothing.
    /// </summary>
    private void removeFromSelectedOscillationCommand_Impl(IFaderViewModel a)
    {
        Guard.IsNotNull(a, "fader");

        var fadersToMove = GetFadersForAddOrRemoveToOscillation(a);

        foreach (var o in OscillationManager?.Oscillators.ToArray() ?? Array.Empty<IOscillatorViewModel>())
        {
            o.RemoveFaders(fadersToMove);
        }
    }
    public ICommand AddOscillationToLibraryCommand => _addOscillationToLibraryCommand;
    private async Task addOscillationToLibraryCommand_Impl(CancellationToken a)
    {
        // The selected oscillation goes into the library under a name asked for in a dialog.
        if (OscillationManager?.Selected is { } selected)
        {
            // The cancellation token goes to the library add. With no selected oscillation,
            // nothing is added.
            await OscillationLibrary.AddAsync(selected, a);
        }
    }
    /// <summary>
    /// Runs once loading is complete. It creates the preferences view model and raises
    /// PropertyChanged so bindings pick it up, hooks the dialog manager, starts the deferred
    /// services, and creates the connection toasts last.
    /// </summary>
    public void CompleteDeferredInitialization()
    {
        _preferencesViewModelView = new RALBENOR.Dialogs.PreferencesModelView(Services, "Preferences", string.Empty, AudioControl, null, null);
        this.RaisePropertyChanged(nameof(PreferencesViewModel));
        // The dialog manager's open-at-device hook uses the same handler as a click on a
        // connection toast.
        Services.DialogManager.OpenPreferencesAtDevice = HandleDeviceEditRequested;
        StartDeferredServices();
        // The start's end: the DMX remote-control mappings come from the preferences once the saved
        // mappings have loaded (a load after them would replace them).
        _automationMappingsLoad.ContinueWith(OnStartupCompleted);
        // The DinPixie V2 / firmware types are out of the build (the device interrogation service and its firmware notification handler).
        // Connection toasts are wired only after loading is complete, and ShouldShowDeviceToast
        // decides whether each one appears.
        _deviceConnectedToasts = new RALBENOR.Services.DeviceConnectedToasts(OutputService.DeviceRegistry, Services.NotificationService, OnConnectedDeviceToastClicked, ShouldShowDeviceToast);
    }
    private void OnConnectedDeviceToastClicked(ResolvedDevice device)
    {
        // Clicking the toast opens the preferences at the device's page.
        HandleDeviceEditRequested(device);
    }
    /// <summary>
    /// IsScanning is read each time a device connects, so a device that arrives once a scan has
    /// finished raises a toast.
    /// </summary>
    private bool ShouldShowDeviceToast(ResolvedDevice device)
    {
        // Devices found by a running scan are shown in the scan's own list, so only hot-plugs outside a scan raise a toast.
        return !OutputService.DeviceRegistry.IsScanning;
    }
}
