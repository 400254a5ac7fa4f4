using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Avalonia.Threading;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Avalonia.Utils.Threading;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Merge;
using RALBENOR.Merge.AudioClock;
using RALBENOR.ViewModels.Show;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Models;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.ShowAuthoring;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace RALBENOR.ViewModels;

/// <summary>
/// Programs and banks view model
/// </summary>
public partial class BanksProgramsViewModel : RalbenorBaseViewModel, IBanksProgramsViewModel, IShowSessionParticipant
{
    /// <summary>
    /// Matches a numeric suffix in brackets at the very end of a name, for example "Intro(12)"
    /// captures "12". The lazy quantifier still takes every digit because of the end anchor.
    /// </summary>
    private const string ProgramNameRegex = @"\((\d+?)\)$";

    private readonly IStorageService storageService;
    private readonly IMainWindowViewModel mainWindowViewModel;
    private IShowViewModel? show;
    
    private readonly IConfigurationStore? configurationStore;
    private readonly IMutationDispatcher? mutationDispatcher;
    // Flag to prevent circular updates between ConfigStore and ViewModel
    private bool isApplyingConfigState;
    
    // Audio clock tempo display
    private readonly AudioClockTempoDisplay? _tempoDisplay;
    private readonly IAudioTempoClock? _audioTempoClock;
    private DispatcherTimer? _audioFlashTimer;

    private readonly IRalbenorAvaloniaFabric ralbenorAvaloniaFabric;
    private readonly ILedMappingAssistant ledMappingAssistant;
    private readonly IUiThreadScheduler uiThreadScheduler;

    private IRalbenorAvaloniaFabric AvaloniaFabric => ralbenorAvaloniaFabric;
    
    /// <summary>
    /// Observable tempo display for the audio clock, bound in the ShowTab banks view.
    /// </summary>
    public AudioClockTempoDisplay? TempoDisplay => _tempoDisplay;
    
    /// <summary>
    /// True when the selected bank's program is in a LiveOverride fade window.
    /// </summary>
    public bool IsSelectedProgramFadeLiveOverride
    {
        get
        {
            var config = configurationStore;
            if (config is null) return false;
            var mode = Services?.ModeService;
            if (mode is null) return false;
            var program = SelectedBank?.SelectedProgram;
            if (program is null) return false;
            // False whenever the store, the mode service or a selected program is missing.
            return LiveOverride.IsFadeTime(mode.CurrentMode, config.Current, config.Committed, program.Id);
        }
    }
    
    [Reactive] public partial bool CanNavigateShows { get; set; }
    
    [Reactive] public partial bool CanNavigateBanks { get; set; }
    
    [Reactive] public partial bool CanGoToPreviousProgram { get; set; }
    
    [Reactive] public partial bool CanGoToNextProgram { get; set; }

    public BanksProgramsViewModel(ViewModelServices services, IMainWindowViewModel mainWindowViewModel) : base(services)
    {
        this.mainWindowViewModel = mainWindowViewModel;
        storageService = services.StorageService;
        ralbenorAvaloniaFabric = services.RalbenorAvaloniaFabric;
        ledMappingAssistant = new LedMappingAssistant(Services, services.DataFabric);
        uiThreadScheduler = services.UiThreadScheduler;
        configurationStore = services.ConfigurationStore;
        mutationDispatcher = services.Dispatcher;

        if (configurationStore is not null)
        {
            var store = configurationStore;
            _audioTempoClock = Services.MergeInitializationService?.AudioTempoClock;
            var audioConfig = Services.AppSettings.Preferences.AudioConfig;
            var runningTempo = Services.MergeInitializationService?.RunningTempo;

            // The delegates are read on every refresh. The bpm falls back from the running tempo
            // to the store's MasterSpeed.
            var tempoDisplay = new AudioClockTempoDisplay(
                store,
                mutationDispatcher,
                _audioTempoClock,
                () => audioConfig.IsAudioClockEnabled,
                () => runningTempo?.Bpm ?? store.Current.MasterSpeed,
                () => Services.MergeInitializationService?.DawTempo?.Bpm);
            _tempoDisplay = tempoDisplay;

            if (Services.MergeInitializationService?.DawTempo is { } dawTempo)
            {
                dawTempo.Changed
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => tempoDisplay.Refresh())
                    .AddToCompositeDisposable(Disposables);
            }

            // Refreshes only when MasterSpeed actually changes, not on every store change.
            store.StateChanged
                .Select(s => s.MasterSpeed)
                .DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => tempoDisplay.Refresh())
                .DisposeWith(Disposables);

            var modeService = Services.ModeService;
            if (modeService is not null)
            {
                LiveOverride.Changes(store, modeService)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => tempoDisplay.Refresh())
                    .DisposeWith(Disposables);
            }

            // Periodic refresh while the audio clock is engaged
            _audioFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _audioFlashTimer.Tick += (_, _) => tempoDisplay.Refresh();
            Disposable.Create(() => _audioFlashTimer?.Stop()).DisposeWith(Disposables);

            tempoDisplay.WhenAnyValue(x => x.IsAudioEngaged)
                .Subscribe(engaged =>
                {
                    if (engaged)
                    {
                        _audioFlashTimer?.Start();
                        return;
                    }

                    _audioFlashTimer?.Stop();
                })
                .DisposeWith(Disposables);

            if (_audioTempoClock is { } audioTempoClock)
            {
                EventHandler<AudioClockLockState> lockStateHandler = (_, state) =>
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => tempoDisplay.OnLockStateChanged(state));
                audioTempoClock.LockStateChanged += lockStateHandler;
                // Unsubscribes on dispose so the clock does not keep this view model alive.
                Disposable.Create(() => audioTempoClock.LockStateChanged -= lockStateHandler).DisposeWith(Disposables);
            }

            Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    h => audioConfig.PropertyChanged += h,
                    h => audioConfig.PropertyChanged -= h)
                .Where(e => e.EventArgs.PropertyName == "IsAudioClockEnabled")
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => tempoDisplay.OnClockEnabledChanged())
                .DisposeWith(Disposables);
        }

        if (configurationStore is not null)
        {
            var modeService = Services.ModeService;
            if (modeService is not null)
            {
                // Live override changes and program changes of the selected bank both mean the
                // fade flag may have changed, so they share one notification.
                LiveOverride.Changes(configurationStore, modeService)
                    .Merge(SelectedBankObservables.ProgramChangesOfTheSelectedBank(this).Select(_ => Unit.Default))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => this.RaisePropertyChanged(nameof(IsSelectedProgramFadeLiveOverride)))
                    .DisposeWith(Disposables);
            }
        }

        var showManager = mainWindowViewModel.ShowManager;
        // Throws if the main window has no show manager, because most of this view model depends
        // on it.
        Guard.IsNotNull(showManager);
        ShowManager = showManager;
        ShowChangeViewModel = new ShowChangeViewModel(services, ShowManager);
        var unsavedShowPrompt = new UnsavedShowPrompt(
            ShowChangeViewModel,
            services.DialogManager,
            () => this.mainWindowViewModel.SaveForCloseAsync(),
            FindLocalizedStringOrReturnTheKey,
            UiLogger);
        ShowPreview = new ShowPreviewViewModel(services, ShowManager, unsavedShowPrompt);
        ShowPreview.DisposeWith(Disposables);
        ShowActions = new ShowActionsViewModel(services, ShowManager, ShowPreview, unsavedShowPrompt);
        ShowActions.DisposeWith(Disposables);

        ShowPreview.WhenAnyValue(sp => sp.PreviewedShow)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(SelectedShow)))
            .DisposeWith(Disposables);

        InitializeCommands();
        // The show commands are built after the bank and program commands and assigned here
        // because their fields are readonly.
        nextShowCommand = BuildReactiveCommand(NavigateNextShow);
        previousShowCommand = BuildReactiveCommand(NavigatePrevShow);
        InitializeShowAndBankNavigation();

        ShowManager.Register(this).DisposeWith(Disposables);
    }

    /// <summary>
    /// Banks collection - exposed directly as it's just a model collection with no UI state
    /// </summary>
    public ObservableCollection<IBankViewModel> Banks
    {
        get => _banks;
        set => this.RaiseAndSetIfChanged(ref _banks, value);
    }

    private ObservableCollection<IBankViewModel> _banks = [];

    /// <summary>
    /// Selected bank changing - internal state only
    /// </summary>
    public bool SelectedBankChanging
    {
        get => _selectedBankChanging;
        set => _selectedBankChanging = value;
    }
    
    private IDisposable selectedBankSubscription = Disposable.Empty;

    /// <summary>
    /// Selected bank - delegates to internal state
    /// </summary>
    public IBankViewModel? SelectedBank
    {
        get => _selectedBank;
        set => Open_Impl(value, null);
    }

    private bool _selectedBankChanging;
    private IBankViewModel? _selectedBank;

    public void Open(IBankViewModel? bank, IProgramViewModel? program)
    {
        // Skip reopening when the target bank is already selected; only the program selection is applied.
        if (!ReferenceEquals(bank, _selectedBank))
        {
            Open_Impl(bank, program);
        }
        else if (bank is not null)
        {
            bank.SelectedProgram = program;
        }
    }

    private void Open_Impl(IBankViewModel? bank, IProgramViewModel? program)
    {
        // A null bank, or the bank that is already selected, changes nothing. Setting SelectedBank
        // to null is therefore ignored.
        if (bank is not null && bank != _selectedBank)
        {
            // The old subscription is disposed before the selection moves, so the previous bank
            // can no longer write the status or full program name.
            SelectedBankChanging = true;
            selectedBankSubscription.Dispose();
            // The previous bank's program is stopped and its selection cleared before the new bank
            // is marked selected.
            _selectedBank?.StopSelectedProgram();
            if (_selectedBank is not null)
            {
                _selectedBank.Selected = false;
                _selectedBank.SelectedProgram = null;
            }

            bank.Selected = true;
            // WhenAnyValue emits the current value at once. WhereNotNull skips it until a program
            // is chosen below, and then the status updates.
            this.RaiseAndSetIfChanged(ref _selectedBank, bank, nameof(SelectedBank));

            selectedBankSubscription = bank
                .WhenAnyValue(x => x.SelectedProgram)
                .WhereNotNull()
                .Subscribe(m =>
                {
                    try
                    {
                        mainWindowViewModel.Status = m.Name ?? "";
                        mainWindowViewModel.ProgramFullName =
                            $"{mainWindowViewModel.ShowManager?.LoadedShow?.Name}|{bank.Name}|{m.Name}";
                    }
                    catch (NullReferenceException ex)
                    {
                        UiLogger.LogInfo($"[ProgramFullName] Skipped update due to null reference during name resolution: {ex.Message}");
                    }
                });

            // With no program given, the first program is used. An empty or null program list
            // leaves the selection null.
            var selected = program ?? bank.Programs?.FirstOrDefault();
            bank.SelectedProgram = selected;
            
            SelectedBankChanging = false;
            // Runs after SelectedBankChanging is reset, so the store is told about the switch only
            // once the view model is consistent.
            DispatchActiveBankSwitch(bank);
            
            _tempoDisplay?.Refresh();
        }
    }

    /// <summary>
    /// Dispatches a switch of the active bank when the given bank is not yet the active one.
    /// </summary>
    private void DispatchActiveBankSwitch(IBankViewModel bank)
    {
        if (isApplyingConfigState) return;
        if (configurationStore is null) return;

        try
        {
            // The view model index is matched against the store's bank list, so both must be in
            // the same order. A bank missing from either list causes no dispatch.
            var index = Banks.IndexOf(bank);
            if (index < 0) return;

            var banks = configurationStore.Current.Banks;
            if (index >= banks.Count) return;

            var bankId = banks[index].Id;
            if (configurationStore.Current.ActiveBankId == bankId) return;

            // A bank with no programs switches with Guid.Empty as its program id.
            var firstProgramId = banks[index].Programs.Count > 0 ? banks[index].Programs[0].Id : Guid.Empty;
            // Failures are logged and not rethrown, so a failed dispatch leaves the UI selection
            // in place.
            mutationDispatcher!.Dispatch(new SwitchActiveBank(bankId, firstProgramId));
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }

    /// <summary>
    /// Initializes navigation commands for shows and banks
    /// </summary>
    private void InitializeShowAndBankNavigation()
    {
        // Navigation commands with proper guards
        CanNavigateShows = ShowManager.Shows.Count > 1;
        
        if (ShowManager.Shows is INotifyCollectionChanged collectionChanged)
        {
            void OnShowsChanged(object? sender, NotifyCollectionChangedEventArgs args) => CanNavigateShows = ShowManager.Shows.Count > 1;

            collectionChanged.CollectionChanged += OnShowsChanged;

            Disposable.Create(() => collectionChanged.CollectionChanged -= OnShowsChanged).DisposeWith(Disposables);
        }

        // Dispose the banks collection subscription when Banks property changes or on disposal
        var bankSubscription = new SerialDisposable();
        bankSubscription.DisposeWith(Disposables);

        // Set up reactive bindings with proper disposal
        this.WhenAnyValue(x => x.Banks).Subscribe(banks => { 
            // Replacing the Banks collection disposes the handler on the old collection through
            // the SerialDisposable before the new one is attached.
            bankSubscription.Disposable = CreateCollectionChangedSubscription(banks, (value) => CanNavigateBanks = value);
        }).DisposeWith(Disposables);
    
        // Monitor the programs of the selected bank to update navigation commands
        var programsSubscription = new SerialDisposable();
        programsSubscription.DisposeWith(Disposables);
        
        this.WhenAnyValue(x => x.SelectedBank)
            .Subscribe(bank =>
            {
                // Follows the selected bank's own program list and detaches from the previous
                // bank's list when the selection changes.
                programsSubscription.Disposable = CreateCollectionChangedSubscription(bank?.Programs,
                    (value) => UpdateProgramCommands());
            })
            .DisposeWith(Disposables);

        // Looped is watched as well because it decides whether the ends of the list wrap.
        this.WhenAnyValue(x => x.SelectedBank!.SelectedProgram, x => x.SelectedBank!.Looped)
            .Subscribe(_ => UpdateProgramCommands())
            .DisposeWith(Disposables);
    }

    /// <summary>
    /// Updates program commands based on current state
    /// </summary>
    private void UpdateProgramCommands()
    {
        var currentBank = SelectedBank;
        var programs = currentBank?.Programs;
        var selectedProgram = currentBank?.SelectedProgram;
        // When no program is selected, the index is -1, which turns off both program navigation
        // commands.
        var currentIndex = programs?.IndexOf(selectedProgram!) ?? -1;
        
        bool canNavigate = programs is { Count: > 1 } && currentIndex >= 0;
        // For example, with 3 programs, no looping and index 0, previous is off and next is on.
        // Looping turns both on whenever there are at least two programs.
        CanGoToPreviousProgram = canNavigate && (currentBank!.Looped || currentIndex > 0);
        CanGoToNextProgram = canNavigate && (currentBank!.Looped || currentIndex < programs!.Count - 1);
    }
    
    /// <summary>
    /// Creates a subscription that executes a callback telling whether we have more than
    /// 1 item in the collection.
    /// </summary>
    /// <returns>An IDisposable for cleanup.</returns>
    private static IDisposable CreateCollectionChangedSubscription<T>(ObservableCollection<T>? items,
        Action<bool> callback)
    {
        if (items == null)
        {
            callback(false);
            return Disposable.Empty;
        }

        // The callback receives Count > 1 after every change, which is the "more than one item"
        // rule used for navigation.
        NotifyCollectionChangedEventHandler handler = (_, _) => callback.Invoke(items.Count > 1);
        items.CollectionChanged += handler;
        // Called once right away so the flag is correct before the first collection change.
        callback.Invoke(items.Count > 1);

        return Disposable.Create(() => items.CollectionChanged -= handler);
    }

    public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
    {
        show = session.Show;
        if (configurationStore is not null)
        {
            SyncBanksFromState(configurationStore.Current.Banks);

            // Uses the setter so Open_Impl runs: the bank is marked selected, the first program is
            // chosen, and the store is told.
            if (SelectedBank == null)
            {
                var firstBank = Banks.FirstOrDefault();
                if (firstBank != null)
                {
                    // Use the setter to ensure proper initialization
                    SelectedBank = firstBank;
                }
            }

            switch (SelectedBank)
            {
                case { } selectedBank:
                    // The session is given the selected bank's program switch completion to track.
                    session.Track(selectedBank.WhenProgramSwitchSettled());
                    break;
            }

            SyncBanksProgramsFromState(sessionLifetime);
        }

        // Detach runs when the session lifetime is disposed, after the session subscriptions added
        // above.
        Disposable.Create(Detach).DisposeWith(sessionLifetime);
    }

    public ShowSessionPhase Phase => ShowSessionPhase.BanksAndPrograms;

    private void Detach()
    {
        // The subscription is dropped first so that clearing the selection does not push names to
        // the main window.
        selectedBankSubscription.Dispose();
        selectedBankSubscription = Disposable.Empty;

        if (_selectedBank != null)
        {
            _selectedBank.Selected = false;
        }

        // The field is set directly because the SelectedBank setter ignores null.
        this.RaiseAndSetIfChanged(ref _selectedBank, null, nameof(SelectedBank));

        // Banks are copied out, then cleared, then disposed, so nothing bound to Banks sees a
        // disposed bank.
        var existingBanks = Banks.ToList();
        Banks.Clear();

        foreach (var bank in existingBanks)
        {
            bank.Dispose();
        }

        show = null;
    }

    /// <summary>
    /// Subscribes to ConfigStore.StateChanged for the session: the active bank and program
    /// selection is throttled and applied to the UI, and the bank list is resynced whenever
    /// the bank projection (id, name, order) changes.
    /// </summary>
    private void SyncBanksProgramsFromState(CompositeDisposable sessionLifetime)
    {
        if (configurationStore?.StateChanged == null) return;

        // Only the active ids and indices feed this path. DistinctUntilChanged drops repeats, and
        // the 16 ms throttle collapses a burst of changes. The selection applied on the UI thread is
        // the store's when the apply runs, so a queued apply never turns back a switch made since.
        configurationStore.StateChanged
            .Select(s => (
                s.ActiveBankId,
                s.ActiveProgramId,
                s.ActiveBankIndex,
                s.ActiveProgramIndex))
            .DistinctUntilChanged()
            .Throttle(TimeSpan.FromMilliseconds(16), Services.Schedulers.Time)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => ApplyConfigSelection(
                configurationStore.Current.ActiveBankId,
                configurationStore.Current.ActiveProgramId,
                configurationStore.Current.ActiveBankIndex,
                configurationStore.Current.ActiveProgramIndex))
            .DisposeWith(sessionLifetime);

        // The bank list is resynced only when a bank's id, name or order changes, not on every
        // state change such as a program edit.
        configurationStore.StateChanged
            .Select(BankProjectionKey.From)
            .DistinctUntilChanged(BankProjectionKey.Comparer.Instance)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => SyncBanksFromState(configurationStore.Current.Banks))
            .DisposeWith(sessionLifetime);
    }

    /// <summary>
    /// SyncBanksFromState - UPDATE BANKS FROM CONFIGURATION STORE
    /// 
    /// This method updates the Banks collection from the ConfigurationStore.
    /// It's called when the Banks collection structure changes (add/remove banks).
    /// </summary>
    private void SyncBanksFromState(IReadOnlyList<BankState> newState)
    {
        // Before Attach sets the show, a sync does nothing, because new bank view models need a
        // parent show.
        if (show is null) return;
        var targetIds = newState.Select(x => x.Id).ToHashSet();
        // Runs backwards so RemoveAt does not shift banks that have not been checked yet. Removed
        // banks are disposed before they leave the collection.
        for (var i = Banks.Count - 1; i >= 0; i--)
        {
            if (targetIds.Contains(Banks[i].Id)) continue;
            Banks[i].Dispose();
            Banks.RemoveAt(i);
        }
        // After this loop, Banks holds exactly the store's banks in the store's order. Missing
        // ones are inserted at their index, and misplaced ones are moved by remove and re-insert.
        for (var i = 0; i < newState.Count; i++)
        {
            var data = newState[i];
            var vm = Banks.FirstOrDefault(x => x.Id == data.Id);
            if (vm is null)
            {
                Banks.Insert(i, CreateBankViewModelFromState(data, show));
            }
            else
            {
                if (Banks.IndexOf(vm) != i)
                {
                    Banks.Remove(vm);
                    Banks.Insert(i, vm);
                }
                if (vm.Order != data.Order || vm.Name != data.Name)
                {
                    try
                    {
                        // Order and name coming from the store are written with the flag set, so
                        // the flag-guarded paths in this class do not treat them as user edits.
                        isApplyingConfigState = true;
                        if (vm.Order != data.Order) vm.Order = data.Order;
                        if (vm.Name != data.Name) vm.Name = data.Name;
                    }
                    finally
                    {
                        isApplyingConfigState = false;
                    }
                }
            }
        }
        foreach (var vm in Banks)
        {
            // Each bank gets the names of all other banks, rebuilt after every sync so that
            // renames, adds and removes are included.
            vm.LinkedValues = Banks.Where(otherBank => otherBank != vm).Select(otherBank => otherBank.Name).ToList();
        }
        var activeId = configurationStore?.Current.ActiveBankId ?? Guid.Empty;
        var active = Banks.FirstOrDefault(x => x.Id == activeId);
        // The UI selection follows the store's active bank. If the active id is not found, the
        // current selection is kept.
        if (active is not null && SelectedBank != active)
        {
            SelectedBank = active;
        }
    }

    /// <summary>
    /// Echo handler for StateChanged - applies the active bank and program selection to the UI.
    /// </summary>
    private void ApplyConfigSelection(Guid bankId, Guid programId, int bankIndex, int programIndex)
    {
        // Selection changes made while store values are being applied must not re-enter this
        // handler.
        if (isApplyingConfigState) return;
        var banks = Banks;
        if (banks is null || banks.Count == 0) return;

        try
        {
            // While the flag is set, DispatchActiveBankSwitch returns early. Without it, selecting
            // the bank here would dispatch a SwitchActiveBank back to the store and echo again.
            isApplyingConfigState = true;

            // The bank and program are resolved by index; the ids are only logged.
            if (bankIndex >= 0 && bankIndex < banks.Count)
            {
                var selectedBank = banks[bankIndex];
                if (!ReferenceEquals(SelectedBank, selectedBank))
                {
                    UiLogger.LogInfo($"ConfigStore sync: Changing bank from '{SelectedBank?.Name}' to '{selectedBank.Name}' (bankId={bankId})");
                    SelectedBank = selectedBank;
                }

                var programs = selectedBank.Programs;
                if (programs is not null && programIndex >= 0 && programIndex < programs.Count)
                {
                    var selectedProgram = programs[programIndex];
                    
                    // A switch chosen in the bank is still loading: the store names the program before it.
                    if (!ReferenceEquals(selectedBank.SelectedProgram, selectedProgram)
                        && selectedBank.WhenProgramSwitchSettled().IsCompleted)
                    {
                        UiLogger.LogInfo($"ConfigStore sync: Changing program from '{selectedBank.SelectedProgram?.Name}' to '{selectedProgram.Name}' (programId={programId})");
                        selectedBank.SelectedProgram = selectedProgram;
                    }
                }
            }
        }
        finally
        {
            isApplyingConfigState = false;
        }
    }
    
    private BankViewModel CreateBankViewModelFromState(BankState state, IShowViewModel parentShow)
    {
        var bank = new BankViewModel(state, UiLogger, parentShow, AvaloniaFabric, TimingProvider, this, ledMappingAssistant, uiThreadScheduler);

        // Wire mutation dispatcher
        bank.ConfigStore = configurationStore;
        bank.Dispatcher = mutationDispatcher;
        
        SetupBankValidation(bank);
        return bank;
    }

    private void SetupBankValidation(IBankViewModel bank)
    {
        bank.LinkedValues = Banks.Select(b => b.Name).ToList();
        bank.ValidationFunc = ValidateBankName;
        bank.ProgramValidationFunc = ValidateProgramName;
        return;

        bool ValidateBankName(string name)
        {
            // An unchanged name is accepted even if it would fail the checks below.
            if (name == bank.Name) // User is not changing the name
            {
                return true;
            }
            
            /* CHECK EXISTENCE */
            var existingBank = Banks.Where(a => a != bank).Select(a => a.Name).FirstOrDefault(an => FolderNames.Comparer.Equals(an, name));

            if (existingBank is not null)
            {
                // A bank with that name already exists
                DialogManager.ShowNotification(
                    FindLocalizedStringOrReturnTheKey("ShowNameNotAllowedTitle"),
                    string.Format(FindLocalizedStringOrReturnTheKey("BankNameTakenMessage"), existingBank));
                return false;
            }
            
            /* CHECK NAMESPACE COLLISIONS */
            if (!IsValidName(name) || !FolderNames.IsValid(name, out _))
            {
                // The name contains chars that are not allowed or is a reserved word
                DialogManager.ShowNotification(
                    FindLocalizedStringOrReturnTheKey("ShowNameNotAllowedTitle"),
                    string.Format(FindLocalizedStringOrReturnTheKey("BankNameNotAllowedMessage"), name));
                return false;
            }
            
            return true;
        }

        bool ValidateProgramName(IProgramViewModel program, string name)
        {
            if (name == program.Name) // User is not changing the name
                return true;

            /* CHECK EXISTENCE */
            var existingProgram = bank.Programs.Where(a => a != program).Select(a => a.Name)
                .FirstOrDefault(an => string.Equals(an, name, StringComparison.OrdinalIgnoreCase));

            if (existingProgram is not null)
            {
                // A program with that name already exists
                DialogManager.ShowNotification(
                    FindLocalizedStringOrReturnTheKey("ShowNameNotAllowedTitle"),
                    string.Format(FindLocalizedStringOrReturnTheKey("ProgramNameTakenMessage"), existingProgram,
                        bank.Name));
                return false;
            }

            if (IsValidName(name)) return true;
            
            // The name contains chars that are not allowed or is a reserved word
            DialogManager.ShowNotification(
                FindLocalizedStringOrReturnTheKey("ShowNameNotAllowedTitle"),
                string.Format(FindLocalizedStringOrReturnTheKey("ProgramNameNotAllowedMessage"), name));
            return false;

        }
    }

    [MemberNotNull(nameof(CreateNewBankCommand), nameof(DuplicateBankCommand), nameof(DeleteBankCommand), nameof(NextBankCommand), nameof(PrevBankCommand),
        nameof(FirstBankCommand), nameof(LastBankCommand), nameof(RandomBankCommand),
        nameof(CreateNewProgramCommand), nameof(DuplicateProgramCommand), nameof(DeleteProgramCommand), nameof(NextProgramCommand), nameof(PrevProgramCommand), 
        nameof(FirstProgramCommand), nameof(LastProgramCommand), nameof(RandomProgramCommand),
        nameof(CloseProgramManagerCommand))]
    private void InitializeCommands()
    {
        // Commands
        CreateNewBankCommand = BuildReactiveCommand(CreateNewBank, StructureEditable);
        DuplicateBankCommand = BuildReactiveCommand(DuplicateSelectedBank, StructureEditable);
        DeleteBankCommand = BuildReactiveCommand<Guid?>(RemoveBank, StructureEditable);
        NextBankCommand = BuildReactiveCommand(NavigateNextBank);
        PrevBankCommand = BuildReactiveCommand(NavigatePrevBank);
        FirstBankCommand = BuildReactiveCommand(NavigateFirstBank);
        LastBankCommand = BuildReactiveCommand(NavigateLastBank);
        RandomBankCommand = BuildReactiveCommand(NavigateRandomBank);
        
         CreateNewProgramCommand = BuildReactiveCommand(CreateNewProgram, StructureEditable);
        DuplicateProgramCommand = BuildReactiveCommand(DuplicateSelectedProgram, StructureEditable);
        DeleteProgramCommand = BuildReactiveCommand<Guid?>(RemoveProgram, StructureEditable);
        RenameBankCommand = BuildReactiveCommand(RenameSelectedBank);
        RenameProgramCommand = BuildReactiveCommand(RenameSelectedProgram);
        NextProgramCommand = BuildReactiveCommand(NavigateNextProgram);
        PrevProgramCommand = BuildReactiveCommand(NavigatePrevProgram);
        FirstProgramCommand = BuildReactiveCommand(NavigateFirstProgram);
        LastProgramCommand = BuildReactiveCommand(NavigateLastProgram);
        RandomProgramCommand = BuildReactiveCommand(NavigateRandomProgram);
        CloseProgramManagerCommand = BuildReactiveCommand(CloseProgramManager);
    }

    /// <summary>
    /// RemoveProgram
    /// </summary>
    /// <param name="programId">Program id</param>
    private void RemoveProgram(Guid? programId = null)
    {
        // An id that matches no program does nothing. Without an id, the selected bank's selected
        // program is used.
        var program = programId.HasValue
            ? Banks.SelectMany(b => b.Programs).FirstOrDefault(p => p.Id == programId.Value)
            : null;
        if (programId.HasValue && program == null) return;

        var selectedProgram = program ?? SelectedBank?.SelectedProgram;

        // The owning bank is found by containment. If none is found, the selected bank is used.
        var selectedBank = program != null
            ? Banks.FirstOrDefault(b => b.Programs.Contains(program)) ?? SelectedBank
            : SelectedBank;
        if (!Banks.Any() || selectedBank == null || selectedProgram == null || !selectedBank.Programs.Any()) return;
        
        // If there's only one program in the Bank, display a notification instead of allowing the user to delete it
        if (selectedBank.Programs.Count == 1)
        {
            // Deleting the last program is not allowed
            DialogManager.ShowNotification(
                FindLocalizedStringOrReturnTheKey("DeleteLastProgramTitle"),
                string.Format(FindLocalizedStringOrReturnTheKey("DeleteLastProgramMessage"),
                    selectedProgram.Name, selectedBank.Name));

            return;
        }
        
        // The id is captured before the dialog opens, so the confirmation acts on this program
        // even if the selection changes meanwhile.
        var selectedProgramId = selectedProgram.Id;
        DialogManager.ShowConfirmation(
            FindLocalizedStringOrReturnTheKey("DeleteProgramConfirmTitle"),
            (string.Format(FindLocalizedStringOrReturnTheKey("DeleteProgramConfirmMessage"), selectedProgram.Name,
                selectedBank.Name)),
            () =>
            {
                // Removal goes through the dispatcher. The bank list is updated when the store
                // notifies.
                Services.Dispatcher.Dispatch(new RemoveProgram(selectedProgramId));
                Analytics(AnalyticsEvents.ProgramDeleted, "programs");
            },
            () => { },
            null,
            "Delete",
            true);
    }
    
    /// <summary>
    /// RemoveBank
    /// </summary>
    private void RemoveBank(Guid? bankId = null)
    {
        var bank = bankId.HasValue ? Banks.FirstOrDefault(b => b.Id == bankId.Value) : null;
        if (bankId.HasValue && bank == null)
            return;

        var selectedBank = bank ?? SelectedBank;
        
        if (!Banks.Any() || selectedBank == null)
            return;
        
        // If there's only one bank, display a notification instead of allowing the user to delete it
        if (Banks.Count == 1)
        {
            // Deleting the last bank is not allowed
            DialogManager.ShowNotification(
                FindLocalizedStringOrReturnTheKey("DeleteLastBankTitle"),
                string.Format(FindLocalizedStringOrReturnTheKey("DeleteLastBankMessage"),
                    selectedBank.Name));

            return;
        }

        var bankToDelete = selectedBank;
        var id = bankToDelete!.Id;
        var programsCount = bankToDelete.Programs.Count;
        // A bank with exactly one program uses the singular message, which has no count
        // placeholder.
        var message = programsCount == 1 
            ? string.Format(FindLocalizedStringOrReturnTheKey("DeleteBankConfirmMessageOne"), bankToDelete.Name) 
            : string.Format(FindLocalizedStringOrReturnTheKey("DeleteBankConfirmMessage"), bankToDelete.Name, programsCount);
        
        DialogManager.ShowConfirmation(
            FindLocalizedStringOrReturnTheKey("DeleteBankConfirmTitle"),
            message,
            () => Services.Dispatcher.Dispatch(new RemoveBank(id)),
            () => { },
            null,
            "Delete",
            true);
    }

    /// <summary>
    /// CreateNewBank - adds a new bank holding one default program
    /// </summary>
    private void CreateNewBank()
    {
        Log.Debug("CreateNewBankCommand");
        if (show is null) return;

        // Create new program for the new bank using clean ProgramFactory
        var newProgramState = ProgramFactory.CreateInitialState(
            Services.ConfigurationStore,
            Services.FixtureStore,
            "Default");

        // Take parameters for the new bank from the selected bank, or use default values
        var selectedBank = SelectedBank;
        var currentBanks = Services.ConfigurationStore?.Current.Banks;
        // The new bank is placed after the highest existing order, for example orders 0, 2, 5 give
        // 6. An empty show starts at 0.
        var order = currentBanks is { Count: > 0 } ? currentBanks.Max(b => b.Order) + 1 : 0;
        
        // Create the new bank state
        var bankState = new BankState
        {
            Name = FolderNames.FirstFree(Banks.Select(x => x.Name), i => $"New Bank {i}", GetNextBankIndex()),
            Order = order,
            Autorun = selectedBank?.Autorun ?? 0,
            Looped = selectedBank?.Looped ?? false,
            Patching = selectedBank?.Patching ?? string.Empty,
            // Not a collection expression: it builds this list through Add, which returns a new
            // list, so the bank came out without its program.
            Programs = new(new[] { newProgramState })
        };

        // Use mutation to add bank
        Services.Dispatcher.Dispatch(new AddBank(bankState));
    }
    
    /// <summary>
    /// Duplicate the selected bank
    /// </summary>
     private void DuplicateSelectedBank()
    {
        var selectedBank = SelectedBank;
        if (selectedBank is null) return;

        // Find the source in the configuration state
        BankState? sourceBankState = this.Services.ConfigurationStore?
            .Current.Banks.FirstOrDefault(b => b.Id == selectedBank.Id);

        // The bank's own memento is used when the store has no bank with this id.
        if (sourceBankState is null)
        {
            // Fallback for a bank the configuration state can't resolve
            sourceBankState = selectedBank.CreateMemento();
        }

        // Fresh ids for the bank, each program and each canvas, so the copy shares no id with its
        // source. The copy is placed last by order.
        sourceBankState = sourceBankState with
        {
            Id = Guid.NewGuid(),
            Name = GetNextDuplicatedBankName(selectedBank.Name),
            Order = this.Services.ConfigurationStore?.Current.Banks is { Count: > 0 }
                ? this.Services.ConfigurationStore.Current.Banks.Max(b => b.Order) + 1
                : 0,
            Programs = new(
                sourceBankState.Programs.Select(p => p with
                {
                    Id = Guid.NewGuid(),
                    CanvasStates = new(
                        p.CanvasStates.Select(c => c with { Id = Guid.NewGuid() })
                    )
                })
            )
        };

        // Use mutation
        Services.Dispatcher.Dispatch(new AddBank(sourceBankState));
    }

    // Commands
    public ReactiveCommand<Unit, Unit> CreateNewBankCommand { get; set; }
    public ReactiveCommand<Unit, Unit> DuplicateBankCommand { get; set; }
    public ReactiveCommand<Guid?, Unit> DeleteBankCommand { get; set; }
    public ReactiveCommand<Unit, Unit> NextBankCommand { get; set; }
    public ReactiveCommand<Unit, Unit> PrevBankCommand { get; set; }
    public ReactiveCommand<Unit, Unit> FirstBankCommand { get; set; }
    public ReactiveCommand<Unit, Unit> LastBankCommand { get; set; }
    public ReactiveCommand<Unit, Unit> RandomBankCommand { get; set; }

    public ReactiveCommand<Unit, Unit> CreateNewProgramCommand { get; set; }
    public ReactiveCommand<Unit, Unit> DuplicateProgramCommand { get; set; }
    public ReactiveCommand<Guid?, Unit> DeleteProgramCommand { get; set; }
    public ReactiveCommand<Unit, Unit> RenameBankCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> RenameProgramCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> NextProgramCommand { get; set; }
    public ReactiveCommand<Unit, Unit> FirstProgramCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> LastProgramCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> RandomProgramCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> PrevProgramCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> CloseProgramManagerCommand { get; set; }
    
    public IShowViewModel? SelectedShow
    {
        get => ShowPreview.PreviewedShow;
        set
        {
            // Null is ignored, so the previewed show is never cleared through this property.
            if (value != null)
            {
                ShowPreview.PreviewedShow = value;
            }
        }
    }

    public IShowManager ShowManager { get; }
    public IShowChangeViewModel ShowChangeViewModel { get; }
    public ShowActionsViewModel ShowActions { get; }
    public ShowPreviewViewModel ShowPreview { get; }

    private readonly ICommand nextShowCommand;
    public ICommand NextShowCommand => nextShowCommand;
    
    private readonly ICommand previousShowCommand;
    public ICommand PreviousShowCommand => previousShowCommand;

    /// <summary>
    /// Select the next show
    /// </summary>
    private void NavigateNextShow()
    {
        var sm = mainWindowViewModel.ShowManager;
        if (sm == null) return;
        var current = ShowPreview.PreviewedShow;
        if (current == null) return;
        var shows = sm.Shows;
        var idx = shows.IndexOf(current);
        var nextIdx = idx + 1;
        // Wraps to the first show. A current show missing from the list gives index -1, so next
        // selects the first show.
        if (nextIdx >= shows.Count)
        {
            nextIdx = 0;
        }

        ShowPreview.PreviewedShow = shows[nextIdx];
    }

    /// <summary>
    /// Select the previous show
    /// </summary>
    private void NavigatePrevShow()
    {
        var sm = mainWindowViewModel.ShowManager;
        if (sm == null) return;
        var current = ShowPreview.PreviewedShow;
        if (current == null) return;
        var shows = sm.Shows;
        var idx = shows.IndexOf(current);
        var prevIdx = idx - 1;
        // Wraps to the last show. This also applies when the current show is not in the list.
        if (prevIdx < 0)
        {
            prevIdx = shows.Count - 1;
        }

        ShowPreview.PreviewedShow = shows[prevIdx];
    }

     /// <summary>
    /// Close the Program Manager by selecting the programs tab
    /// </summary>
    private void CloseProgramManager()
    {
        CommandExecutor.ExecuteCommand(mainWindowViewModel.SelectTabCommand, TabsType.Programs);
    }

    /// <summary>
    /// Random bank command
    /// </summary>
    private void NavigateRandomBank()
    {
        if (Banks is { Count: > 0 })
        {
            var r = new Random();
            // The upper bound is exclusive, so every bank can be chosen, including the current
            // one.
            var i = r.Next(0, Banks.Count);

            SelectedBank = Banks[i];
        }
    }

    private void NavigateLastBank()
    {
        // With no banks this gives null, which the setter ignores.
        SelectedBank = Banks?.LastOrDefault();
    }

    private void NavigateFirstBank()
    {
        SelectedBank = Banks?.FirstOrDefault();
    }

    private void NavigatePrevBank()
    {
        if (Banks is { Count: > 0 } && SelectedBank != null)
        {
            var current = Banks.IndexOf(SelectedBank);
            var newBankIndex = current - 1;
            
            // Loop to the end of the list if necessary
            if (newBankIndex < 0) newBankIndex = Banks.Count - 1;

            SelectedBank = Banks[newBankIndex];
            Analytics(AnalyticsEvents.BankChanged, "programs_and_banks", new Dictionary<string, object?> { ["via"] = "prev" });
        }
    }

    private void NavigateNextBank()
    {
        if (Banks is { Count: > 0 } && SelectedBank != null)
        {
            var current = Banks.IndexOf(SelectedBank);
            var newBankIndex = current + 1;
            
            // Loop to the beginning of the list if necessary
            if (newBankIndex >= Banks.Count) newBankIndex = 0;

            SelectedBank = Banks[newBankIndex];
            Analytics(AnalyticsEvents.BankChanged, "programs_and_banks", new Dictionary<string, object?> { ["via"] = "next" });
        }
    }

    private void RenameSelectedBank()
    {
        if (SelectedBank != null)
        {
            SelectedBank.IsRenaming = true;
        }
    }

    private void RenameSelectedProgram()
    {
        if (SelectedBank?.SelectedProgram != null)
        {
            SelectedBank.SelectedProgram.IsRenaming = true;
        }
    }

    /// <summary>
    /// Select the next program
    /// </summary>
    private void NavigateNextProgram()
    {
        if (SelectedBank?.SelectedProgram != null)
        {
            var currentIndex = SelectedBank.Programs.IndexOf(SelectedBank.SelectedProgram);

            // At the last program, next does nothing unless the bank loops. When it loops, the
            // wrap below goes to the first program.
            if (currentIndex == SelectedBank.Programs.Count - 1 && !SelectedBank.Looped)
                return;
            
            var nextIndex = currentIndex + 1;
            if (nextIndex >= SelectedBank.Programs.Count)
            {
                nextIndex = 0;
            }

            SelectedBank.SelectedProgram = SelectedBank.Programs[nextIndex];
            Analytics(AnalyticsEvents.ProgramChanged, "programs_and_banks", new Dictionary<string, object?> { ["via"] = "next" });
        }
    }

    /// <summary>
    /// Select the previous program
    /// </summary>
    private void NavigatePrevProgram()
    {
        if (SelectedBank?.SelectedProgram != null)
        {
            var currentIndex = SelectedBank.Programs.IndexOf(SelectedBank.SelectedProgram);

            // At the first program, previous does nothing unless the bank loops. When it loops, it
            // wraps to the last program.
            if (currentIndex == 0 && !SelectedBank.Looped)
                return;
            
            var prevIndex = currentIndex - 1;
            if (prevIndex < 0)
            {
                prevIndex = SelectedBank.Programs.Count - 1;
            }

            SelectedBank.SelectedProgram = SelectedBank.Programs[prevIndex];
            Analytics(AnalyticsEvents.ProgramChanged, "programs_and_banks", new Dictionary<string, object?> { ["via"] = "prev" });
        }
    }

    /// <summary>
    /// Select the first program
    /// </summary>
    private void NavigateFirstProgram()
    {
        if (SelectedBank != null)
        {
            SelectedBank.SelectedProgram = SelectedBank.Programs?.FirstOrDefault();
        }
    }

    /// <summary>
    /// Select the last program
    /// </summary>
    private void NavigateLastProgram()
    {
        if (SelectedBank != null)
        {
            SelectedBank.SelectedProgram = SelectedBank.Programs?.LastOrDefault();
        }
    }
    

    /// <summary>
    /// Random Program
    /// </summary>
    private void NavigateRandomProgram()
    {
        if (SelectedBank is { Programs: { Count: > 0 } })
        {
            var r = new Random();
            // The current program can be picked again.
            var i = r.Next(0, SelectedBank.Programs.Count);

            SelectedBank.SelectedProgram = SelectedBank.Programs[i];
        }
    }
    
    /// <summary>
    /// Adds a new program to the selected bank
    /// </summary>
    private void CreateNewProgram()
    {
        Log.Debug("CreateNewProgramCommand");
        var currentBank = SelectedBank;
        if (show is null || currentBank is null) return;

        // Create new program using clean ProgramFactory
        var newProgramState = ProgramFactory.CreateInitialState(
            configurationStore,
            Services.FixtureStore,
            "New Program " + this.GetNextProgramIndex());

        // The program is added through the bank, which owns its program list.
        currentBank.AddProgram(newProgramState);
        
        Analytics(AnalyticsEvents.ProgramCreated, "programs");
    }

    private void DuplicateSelectedProgram()
    {
        var store = this.Services.ConfigurationStore;
        var bank = this.SelectedBank;
        if (bank is null || show is null) return;
        if (bank.SelectedProgram is not { } selectedProg) return;
        // The store's active program is the one copied, and nothing is done when there is none.
        if (store?.Current.ActiveProgram is not {} current)
            return;
        this.Services.Dispatcher.Dispatch(
            new CopyProgram(
                current.Id,
                Guid.NewGuid(),
                this.GetNextDuplicatedProgramName(selectedProg.Name),
                this.SelectedBank!.Programs.Last().Order+1)
        );
        Analytics(AnalyticsEvents.ProgramDuplicated, "programs");
    }
    
    public string GetNextDuplicatedProgramName(string name)
    {
        var nonDupName = name.TrimEnd();
        // Regex.Split also returns the captured digits, so First() is only the text before a
        // trailing "(n)". For example, "Intro (2)" splits to "Intro " and is then trimmed to
        // "Intro".
        var baseName = Regex.Split(nonDupName, ProgramNameRegex).First();
        baseName = baseName.TrimEnd();
        var baseNameEscaped = Regex.Escape(baseName);
        var regex = baseNameEscaped + ProgramNameRegex;
        
        int[] ints = SelectedBank?.Programs
            .Select(n => Trim(n.Name))
            .Where(n => Regex.IsMatch(n, regex))
            .Select(n => int.Parse(Regex.Matches(n, regex).First().Groups[1].Value))
            .OrderBy(n => n).ToArray() ?? [];
            
        // The next number is the highest existing suffix plus one, so gaps are not reused. With
        // "Intro(1)" and "Intro(4)" in the bank, duplicating "Intro(1)" gives "Intro(5)". With no
        // numbered copy it gives "Intro(1)".
        return $"{baseName}({(ints.Any() ? ints.Last()+1 : 1)})";
    }
    
    /// <summary>The next free numbered copy of the name among the given bank names (the open show's banks when none are given).</summary>
    public string GetNextDuplicatedBankName(string name, IEnumerable<string>? bankNames = null)
    {
        var names = (bankNames ?? Banks.Select(x => x.Name)).ToList();
        var nonDupName = name.TrimEnd();
        var baseName = Regex.Split(nonDupName, ProgramNameRegex).First();
        var baseNameEscaped = Regex.Escape(baseName);
        var regex = baseNameEscaped + ProgramNameRegex;
        
        int[] ints = names
            .Select(Trim)
            .Where(n => Regex.IsMatch(n, regex))
            .Select(n => int.Parse(Regex.Matches(n, regex).First().Groups[1].Value))
            .OrderBy(n => n)
            .ToArray();
        
        // FirstFree starts at the highest suffix plus one and moves past any name already in use,
        // using the folder name comparison.
        return FolderNames.FirstFree(names, i => $"{baseName}({i})", ints.Any() ? ints.Last()+1 : 1);
    }

    private int GetNextBankIndex()
    {
        // The pattern is not anchored and ignores case, so "my new bank 7 copy" also counts as 7.
        // The next index is the highest match plus one.
        var numberedBankRegex = new Regex(@"New Bank (\d+)", RegexOptions.IgnoreCase);
        var numberedBanks = Banks
            .Where(bank => numberedBankRegex.IsMatch(bank.Name))
            .Select(bank => int.Parse(numberedBankRegex.Matches(bank.Name).First().Groups[1].Value))
            .OrderBy(n => n)
            .ToArray();

        return numberedBanks?.Any() == true ? numberedBanks.Last() + 1 : 1;
    }

    private int GetNextProgramIndex()
    {
        // Unlike the bank pattern, this one is case sensitive and reads only the selected bank's
        // programs. It gives 1 when no bank is selected or nothing matches.
        const string numberedProgramPattern = @"New Program (\d+)";
        var numberedPrograms = SelectedBank?.Programs
            .Where(prog => Regex.IsMatch(prog.Name, numberedProgramPattern))
            .Select(prog => int.Parse(Regex.Matches(prog.Name, numberedProgramPattern).First().Groups[1].Value))
            .OrderBy(n => n)
            .ToArray();
        
        return numberedPrograms?.Any() == true ? numberedPrograms.Last() + 1 : 1;
    }
    
    private static string Trim(string a) => a.TrimEnd();
    

    public static bool IsValidName(string name)
    {
        var isValid = false;
                
        // Check for null or empty name.
        if (!string.IsNullOrEmpty(name) && !name.StartsWith(' ') && !name.EndsWith(' '))
        {
            isValid = Regex.IsMatch(name, @"^[\s\w\d\~!@#\$%\^\&\(\)_\+=\-\[\]\{\};,\.'`]+$");
        }

        return isValid;
    }

    /// <summary>
    /// CanCopy method - checks if a bank can be copied to the target show
    /// </summary>
    /// <param name="targetShow">Target show (required)</param>
    /// <param name="bank">Bank to copy (required, cannot be deleted)</param>
    /// <returns>True if the bank can be copied</returns>
    public bool CanCopy(IShowViewModel targetShow, IBankViewModel bank)
    {
        Guard.IsNotNull(targetShow);
        Guard.IsNotNull(bank);
        
        var mySourceShow = bank.ParentShow;
        var result = false;

        if (targetShow != mySourceShow)
        {
            result = TargetHasEmptySlotsForFixturesFromSource(targetShow, mySourceShow);
        }

        return result;
    }
    
    /// <summary>
    /// TargetHasEmptySlotsForFixturesFromSource method - checks if target has required fixture capacity
    /// </summary>
    /// <param name="target">Target show</param>
    /// <param name="source">Source show</param>
    /// <returns>True if target has empty slots for copied fixtures</returns>
    public bool TargetHasEmptySlotsForFixturesFromSource(IShowViewModel target, IShowViewModel source)
    {
        Guard.IsNotNull(target);
        Guard.IsNotNull(source);
        
        var fixtures = Services.FixtureStore.GetAllFixtures();
        var isEmpty = true;
        var sourceFixtures = Enumerable.Empty<FixturePresenter>(); // source.Fixtures

        // Check if the target show has any overlaps of fixtures in the source show
        foreach (var fixture in sourceFixtures)
        {
            var fixtureMemento = fixture.CreateMemento();
            int? start = fixture.DmxAddress?.Start;
            int? end = fixture.DmxAddress?.End;
            if (start.HasValue && end.HasValue &&
                sourceFixtures.Any(f =>
                {
                    int? otherStart = f.DmxAddress?.Start;
                    int? otherEnd = f.DmxAddress?.End;
                    return otherStart.HasValue && otherEnd.HasValue &&
                           // Check if the start or end of this fixture is in the range of the other fixture
                           ((start >= otherStart && start <= otherEnd) ||
                            (end >= otherStart && end <= otherEnd)) &&
                           // Ignore the same fixture at identical DMX addresses
                           !((fixture.DatabaseId == f.DatabaseId) && (start == otherStart) && (end == otherEnd));
                })
                )
            {
                isEmpty = false; // The target cannot fit the source fixtures
                break;
            }
        }

        return isEmpty;
    }

    /// <summary>
    /// Copy a bank to the target show
    /// </summary>
    /// <param name="targetShow">The show to copy the Bank to</param>
    /// <param name="bank">The Bank to copy</param>
    public async Task CopyBankAsync(IShowViewModel targetShow, IBankViewModel bank, CancellationToken cancellationToken)
    {
        Guard.IsNotNull(targetShow);
        Guard.IsNotNull(bank);

        // Copying into the bank's own show is refused.
        if (!CanCopy(targetShow, bank)) return;
        
        // Donor state from the parent Show root.
        var sourceShowState = bank.ParentShow.CreateMemento();

        // Load the target show from disk
        ShowWithBanksState showWithBanks;
        try
        {
            // ConfigureAwait(true) resumes on the calling context, which the UI updates further
            // down need.
            showWithBanks = await this.storageService.LoadShowStateAsync(targetShow.Name, this.UiLogger, cancellationToken)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);

            await Services.DialogManager.ShowNotificationAsync(
                FindLocalizedStringOrReturnTheKey("Warning"),
                FindLocalizedStringOrReturnTheKey("CopyBankTargetShowUnreadable"),
                System.Threading.CancellationToken.None).ConfigureAwait(true);
            return;
        }

        // Merge fixtures from donor, avoiding duplicates
        var mergedFixtures = showWithBanks.Show.Fixtures.ToList();
        var donorFixtures = sourceShowState.Fixtures.ToList();
        
        // Add donor fixtures; duplicates (the same fixture id, the target's record kept) are removed below
        mergedFixtures.AddRange(donorFixtures);
        
        // Create updated show state with merged fixtures
        var updatedShow = showWithBanks.Show with
        {
            Fixtures = new(
                mergedFixtures.DistinctBy(f => f.Guid).OrderBy(f => f.DmxAddress?.Start ?? 0))
        };
        
        // Persist the updated show to disk
        this.storageService.SaveShow(updatedShow,
            showWithBanks.ShowAutomations,
            showWithBanks.UseSharedRigLayout,
            showWithBanks.RigLayout);

        // Apply merged show state to runtime so the content is visible on target switch.
        targetShow.SetMemento(updatedShow);

        // Create bank copy from the store, which holds the programs' current fader values (the bank's
        // memento keeps those its programs were loaded with), as the duplicate does
        var bankState = configurationStore?.Current.Banks.FirstOrDefault(b => b.Id == bank.Id)
            ?? bank.CreateMemento();

        // Handle name conflicts in target show
        if (showWithBanks.Banks.Any(b => b.Name == bankState.Name))
        {
            var newName = GetNextDuplicatedBankName(bankState.Name, showWithBanks.Banks.Select(b => b.Name));
            bankState = bankState with { Name = newName };
        }

        // The copy goes after the target's banks (it kept the source bank's place)
        bankState = bankState with { Order = showWithBanks.Banks.Count > 0 ? showWithBanks.Banks.Max(b => b.Order) + 1 : 0 };

        // Persist bank file to disk
        this.storageService.SaveBank(bankState, targetShow.Name);
        
        // Set the target show as active
        this.mainWindowViewModel.ShowManager?.Load(targetShow);

        // Select the copied bank
        var targetBankViewModel = Banks.FirstOrDefault(b => FolderNames.Comparer.Equals(b.Name, bankState.Name));
        if (targetBankViewModel != null)
        {
            SelectedBank = targetBankViewModel;
        }
    }

    /// <summary>
    /// Reorder a program within the active bank.
    /// Dispatches a mutation to the pipeline - ConfigurationStore will update and notify subscribers.
    /// </summary>
    public void ReorderProgramsInActiveBank(int fromIndex, int toIndex)
    {
        if (configurationStore == null) return;
        if (SelectedBank == null) return;

        // Indices are passed through unchanged, and the store applies the reorder.
        Services.Dispatcher.Dispatch(new ReorderProgramsInActiveBank(fromIndex, toIndex));
    }
    
    /// <summary>
    /// Reorder a bank within the show's ordered bank list.
    /// Dispatches a mutation to the pipeline - automatically flows through ConfigurationStore.
    /// </summary>
    public void ReorderBanksInShow(int fromIndex, int toIndex)
    {
        if (configurationStore == null) return;
        
        // An out-of-range index gives null, and nothing is dispatched.
        var existingBank = configurationStore.Current.Banks.ElementAtOrDefault(fromIndex);
        if (existingBank is null) return;
        Services.Dispatcher.Dispatch(new ReorderBanks(existingBank.Id, toIndex));
    }

    /// <summary>
    /// Called externally after the active show's on-disk content has been mutated; nothing to do here.
    /// </summary>
    public void NotifyShowUpdated()
    {
    }
    
    /// <summary>
    /// Fires a one-way analytics event on the composition singleton. Fire-and-forget, never throws.
    /// </summary>
    static void Analytics(RalvoVo.Contracts.Analytics.AnalyticsEventDef evt, string group, Dictionary<string, object?>? props = null)
    {
        // Any failure, including a missing analytics service, is swallowed so that analytics never
        // breaks a command.
        try
        {
            var p = new Dictionary<string, object?> { ["page"] = "main", ["group"] = group };
            // Caller properties are added after page and group, so they can override them.
            if (props != null) foreach (var kv in props) p[kv.Key] = kv.Value;
            App.Services.GetRequiredService<IAnalyticsService>().Track(evt, p);
        }
        catch { }
    }
}
