using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using CommunityToolkit.Diagnostics;
using DynamicData;
using RALBENOR.Audio;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Models;
using RALBENOR.Midi;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Output.MidiInput;
using RALBENOR.Output.ProManaged;
using ProManaged = RALBENOR.Output.ProManaged;
using RALBENOR.Services;
using RALBENOR.VstPlugin;
using RALBENOR.ViewModels.Dialogs;
using RALBENOR.ViewModels.Show;
using RALBENOR.Avalonia.ViewModels.Show;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RALBENOR.Data.DmxValueCalculator;
using RALBENOR.Data.FaderClassificators;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.Utils.Extensions;
using RALBENOR.Utils;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using CommandExecutor = RALBENOR.Utils.CommandExecutor;
using RALBENOR.Output.ProManaged.DinPixie;



namespace RALBENOR.ViewModels;

public partial class MainWindowViewModel : RalbenorBaseViewModel, IMainWindowViewModel, IPageNavigator, IShowSessionParticipant
{
    public void RemoveEmptyGroups()
    {
        // Snapshot taken with ToArray, so dispatching removals cannot change the sequence being
        // iterated.
        foreach (var group in GetEmptyGroups().ToArray())
        {
            if (group.Fixtures.Any())
            {
                Services.Dispatcher.Dispatch(new RemoveGroupMutation(group.Id));
            }
        }
    }
    public IEnumerable<IFixturesLogicalGroupViewModel> GetEmptyGroups()
    {
        // A lazy query. Callers that change the group collection while iterating must materialise
        // it first.
        return FixtureManagerGroups.Where(group => !group.Fixtures.Any());
    }

    private void SubscribeToPreferences()
    {            
        // Output is reconfigured on the UI thread whenever a config object is replaced.
        // WhenAnyValue also delivers the current value at once, so the initial config is applied
        // here too.
        Preferences.WhenAnyValue(p => p.AudioConfig).ObserveOn(RxApp.MainThreadScheduler).Subscribe(c => HandleAudioConfigState(c));
        Preferences.WhenAnyValue(p => p.MidiConfig).ObserveOn(RxApp.MainThreadScheduler).Subscribe(c => HandleMidiConfigSwap(c)).AddToCompositeDisposable(Disposables);
        // These two logging subscriptions have no ObserveOn and run on whichever thread raises the
        // property change.
        Preferences.WhenAnyValue(o => o.OutputDebugActive).Subscribe(isDebug => Log.Information(isDebug ? "Debug console active" : "Debug console inactive")).AddToCompositeDisposable(Disposables);
        Preferences.WhenAnyValue(o => o.OutputDebugFolder).Subscribe(debugFolderPath => Log.Information("Debug folder path is {debugFolderPath}", debugFolderPath)).AddToCompositeDisposable(Disposables);
        // A later change of either re-sets the output service's device logger (the start sets it
        // once in StartDeferredServices).
        Preferences.WhenAnyValue(o => o.OutputDebugActive).Skip(1).Subscribe(HandleLoggerConfigurationChanged).AddToCompositeDisposable(Disposables);
        Preferences.WhenAnyValue(o => o.OutputDebugFolder).Skip(1).Subscribe(HandleLoggerConfigurationWasRemoved).AddToCompositeDisposable(Disposables);
        // A band picked (the audio configuration's trigger) goes to the selected faders, unless it is a selected
        // fader's band being shown (_isLoadingSoundFromFader); the band shown comes back as the picked trigger, none when no trigger has it.
        this.WhenAnyValue(o => o.SelectedAudioTrigger).WhereNotNull().Where(t => t.Index != SoundBandIndex).Subscribe(t =>
        {
            SoundBandIndex = t.Index;
            if (!_isLoadingSoundFromFader) ApplyAudioToSelectedFaders(nameof(SoundBandIndex), t.Index);
        }).AddToCompositeDisposable(Disposables);
        this.WhenAnyValue(o => o.SoundBandIndex, o => o.Preferences.AudioConfig.Triggers).Where(s => s.Item2 is not null)
            .Subscribe(s => SelectedAudioTrigger = s.Item2.FirstOrDefault(t => t.Index == s.Item1)).AddToCompositeDisposable(Disposables);
    }

    public ICommand UpdateMidiSubscriptionsCommand { get; private set; }

    /// <summary>
    /// Tears down and, if MIDI is permitted, rebuilds all MIDI-driven handlers. With no MIDI
    /// service nothing is subscribed, and _midiSubscriptions stays empty.
    /// </summary>
    private void UnsubscribeFromMidi()
    {
        // Always disposes the old handlers and makes a fresh set before wiring new ones. Calling
        // this again never leaves two handlers on the same event.
        _midiSubscriptions?.Dispose();
        _midiSubscriptions = new CompositeDisposable();
            
        var midiService = MidiService;
        if (midiService != null)
        {
            // Pushes the view model's learning flag into the MIDI service before the reverse
            // subscription below exists, so both sides start with the same value.
            midiService.MidiLearn = AutomationLearning;
            
            Log.Debug("Unsubscribe from MIDI events");

            // Licence gate: when MIDI isn't allowed for the current tier,
            // skip wiring any MIDI / VST / Program-Change handlers.
            // The "Unsubscribe" half above still runs so no stale
            // subscribers are left behind.
            var canUseMidi = Services.LicenseGate.CanUseMidi;
            // Reads the gate again on every resubscribe, so a licence change only takes effect the
            // next time this method runs.
            ClaudeDebugLog.Write($"  [GateCheck] CanUseMidi={canUseMidi} caller=MidiSubscribe");
            if (canUseMidi)
            {
                // Skip(1) drops the value WhenAnyValue emits at once on subscribe. Only later
                // changes made by the service flow back into AutomationLearning.
                midiService
                    .WhenAnyValue(v => v.MidiLearn)
                    .Skip(1)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(b => AutomationLearning = b)
                    .AddToCompositeDisposable(_midiSubscriptions);

                // Resolves the input service from the container on every call. Its messages are
                // marshalled to the UI thread because OnMidiEvent touches bound view-model state.
                App.ServiceProvider.GetRequiredService<IMidiInputService>().MessageReceived
                                .ObserveOn(RxApp.MainThreadScheduler)
                                .Subscribe(OnMidiEvent)
                                .AddToCompositeDisposable(_midiSubscriptions);

                // Repeated program numbers are collapsed, so OnVstProgramChange fires only when
                // the program actually changes.
                midiService.ProgramChanged
                           .SubscribeWithDistinctUntilChanged(OnVstProgramChange)
                           .AddToCompositeDisposable(_midiSubscriptions);

                Log.Debug("Subscribe to MIDI events");
            }
        }
    }
    
    public void CharacteriseFaders()
    {
        // Without a loaded show no fader gets a calculator. With a null presenter cache the loop
        // simply has nothing to do.
        if (ShowManager?.LoadedShow == null) return;
        var faderDmxValueCalculatorAssigner = new FaderDmxValueCalculatorAssigner(
            new FaderSelectorFabric(
                new FaderClassificatorFabric())
            );
        // The presenter values are copied with ToArray, so changes to the cache during assignment
        // do not affect the loop.
        foreach (var fixturePresenter in _fixturePresenterCache?.Presenters.Values.ToArray() ?? [])
        {
            faderDmxValueCalculatorAssigner.Assign(fixturePresenter.DisplayFaders);
        }
    }

    public override void Dispose()
    {
        // Disposes owned members in sequence. Members accessed without a null check must be
        // non-null when this runs.
        GC.SuppressFinalize(this);
        base.Dispose();
        VstConnector?.Dispose();
        FixturesViewModel.Dispose();
        _artNetDmxReceivePageViewModel?.Dispose();
        _fixtureLayoutService?.Dispose();
        (OutputService as IDisposable)?.Dispose();
        AudioControl?.Dispose();
        (_audioSubscriptions as IDisposable)?.Dispose();
        // The 3-D visualiser is out of the build.
        FaderAttributeViewModel.Dispose();
        _audioOutputSubscription?.Dispose();
        _panAndTiltSubscription?.Dispose();
        _denProtocolSubscription?.Dispose();
        _timerMessageSubscription?.Dispose();
        _scriptLogSubscription?.Dispose();
        _consoleLogSubscription?.Dispose();
        // The DinPixie V2 / firmware types are out of the build.
        OutputService?.OutputHub.Dispose();
        _automationListViewModelLogsSubscription?.Dispose();

        // Recordings + MIDI + session persistence are owned by injected services
        // (IRecordingClipperService / IMidiService / ISessionPersistenceService) and are
        // disposed once by the outer container at app shutdown.
    }
    
    [MemberNotNull(nameof(MidiLearnCommand))]
    private void InitializeMidiLearnCommand()
    {   
        MidiLearnCommand = ReactiveCommand.Create<bool>(EnableMidiLearnOption);
        LogExceptions(MidiLearnCommand);
    }

    [MemberNotNull(nameof(OpenDevicesIfRequiredCommand))]
    private void InitializeOpenDevicesIfRequiredCommand()
    {   
        OpenDevicesIfRequiredCommand = ReactiveCommand.Create(OpenDevicesIfRequiredCommandImplementation);
        LogExceptions(OpenDevicesIfRequiredCommand);
    }

    [MemberNotNull(nameof(SetOutputDeviceLoggerToOutputServiceCommand))]
    private void InitializeSetOutputDeviceLoggerToOutputServiceCommand()
    {
        SetOutputDeviceLoggerToOutputServiceCommand = ReactiveCommand.Create(SetOutputDeviceLoggerToOutputService);
        LogExceptions(SetOutputDeviceLoggerToOutputServiceCommand);
    }
    
    [MemberNotNull(nameof(SelectTabCommand))]
    private void InitializeSelectTabCommand()
    {
        // Exceptions from the command are logged by LogExceptions before it is exposed through
        // SelectTabCommand.
        var selectTab = ReactiveCommand.Create<TabsType>(SelectTabCommandImplementation);
        LogExceptions(selectTab);
        SelectTabCommand = selectTab;
    }

    public void OnShowProgramsChanged(IChangeSet<IProgramViewModel> changes)
    {
        CommandExecutor.ExecuteCommand(ReloadAutomationRoutesCommand);
    }

    // ReLinkAutomations (another version: IBanksProgramsViewModel.Routes, GenerationTypes, Route and
    // GetProgramFromRoute exist nowhere; nothing calls it) is left out.
    private void MapButtonName(string programName, IReadOnlyList<IFaderViewModel>? faders)
    {
        // Null or empty fader lists log nothing.
        if (faders is null || faders.Count <= 0) return;

        // At most five fader ids are logged, and a total count is appended beyond that. For
        // example, with 8 faders the line lists 5 ids followed by "... (8 total)".
        var fixtureIds = string.Join("; ", faders.Take(5).Select(f => f.Id));
        var suffix = faders.Count > 5 ? $"... ({faders.Count} total)" : "";
        var logMessages1 = $"MapButtonName: {programName}. Faders: {fixtureIds}{suffix}";
        UiLogger.LogInfo(logMessages1);
    }

    /// <summary>
    /// Persist the current mode's UI/operational state. Returns a Task so
    /// ExitButton and Dispose handlers can await completion before tearing down
    /// fixtures, audio, and VST — previously the disk write raced with disposal
    /// and state could be lost or written to a torn-down mode.
    /// </summary>
    public Task SaveForCloseAsync()
    {
        return ModeService.SaveAsync();
    }

    public ICommand UpdateAutomationRoutesStateCommand { get; private set; }
    private void UpdateRoutesLightColors()
    {
    }

    /// <summary>
    /// Persist current per-fader video scenes to disk. Called from the same triggers
    /// as UI state save (faders CRUD, Dispose) to prevent file lock on shows/.
    /// Silent no-op if no show is loaded or videoService is null.
    /// The .emr file will copy videos to its bundle at save time.
    /// </summary>
    public void SaveVideoScenesToDisk()
    {
        var loadedShow = ShowManager?.LoadedShow;
        // Nothing is saved until both a show and a video service are present. Save errors are
        // logged and never reach the caller.
        if (loadedShow == null || _storageService is not RALBENOR.Utils.StorageService videoService)
            return;

        try
        {
            // Scenes are written under the shows folder, in a subfolder named after the show.
            var showFolder = Path.Combine(AppConstraints.ShowsPath, loadedShow.Name);
            var memento = ((IMemento<RALBENOR.Data.Fixtures.Show>)loadedShow).CreateMemento();
            videoService.SaveVideoScenes(memento, showFolder);
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }
    #region Automation List — Right-click "Remove" on Midi/Audio tabs

    public ICommand RemoveAutomationFromAllSelectedItemsCommand => _removeAutomationFromAllSelectedItemsCommand;

    /// <summary>
    /// RALBENOR-Professional: expose whether any Min or Max binding is currently
    /// armed. Drives the "Clear" button's IsEnabled via XAML binding so the
    /// button stays greyed out when there's nothing to clear, instead of
    /// relying on a tap-time disable check.
    /// </summary>
    public bool HasArmedMidiTargetToClear => AutomationLearning && _midiLearnService.HasArmedClearableTargets;

    /// <summary>
    /// RALBENOR-Professional: clears any armed Min / Max bindings on the
    /// MidiAutomationCoordinator. Wired to the "Clear" button in the Faders
    /// fourth-tab when learning is on. Manager handles every fader-property binding (Low/High +
    /// custom route Min/Max); chromatic-selector bindings (Gobos/Prism/
    /// Colors) are cleared by their own RemoveMidiMappingsCommand via the
    /// library's drag-drop armed-target path, separately.
    /// </summary>
    public ICommand ClearArmedMidiMappingCommand => _clearArmedMidiMappingCommand;

    /// <summary>
    /// RALBENOR-Professional: invoked from the Midi tab's "Remove" right-click
    /// menu. Goes through AutomationListService so it stays in lockstep with
    /// drag-drop and double-click MIDI binding — removes from the route's
    /// MidiGroup AND from Selected.MidiMacros in one move. See
    /// IAutomationListService.RemoveMidiMapping.
    /// </summary>
    public ICommand RemoveMidiMappingsCommand => _removeMidiMappingsCommand;
    public ICommand RemoveOscillationsCommand => _removeOscillationsCommand;
    public ICommand ClearMidiSelectionCommand => _clearMidiSelectionCommand;

    /// <summary>
    /// RALBENOR-Professional: invoked from the Audio tab's "Remove" right-click
    /// menu. Same route as RemoveMidiMappingsCommand, audio side. Removes
    /// from the route's AudioGroup AND from Selected.AudioMacros in one
    /// move. See IAutomationListService.RemoveAudioAutomation.
    /// </summary>
    public ICommand RemoveAudioMappingsCommand => _removeAudioMappingsCommand;

    public ICommand ClearAudioSelectionCommand => _clearAudioSelectionCommand;

    /// <summary>
    /// Invoked from the Audio tab's "Remove" right-click menu. Same SelectedItems
    /// overload shape as RemoveMidiMappingsCommand — every selected row gets gated.
    /// </summary>
    public ICommand RemoveVstMappingsCommand => _removeVstMappingsCommand;

    public ICommand ClearVstSelectionCommand => _clearVstSelectionCommand;

    public ICommand NavigateToAutomationTargetCommand => _navigateToAutomationTargetCommand;

    private void NavigateToAutomationTargetImpl(RALBENOR.Data.Services.IAutomationEntry? entry)
    {
        if (entry is null || _isSyncingSelectionFromList)
            return;

        // Re-entrancy guard. Setting IsSelected or IsHighlighted below can fire selection events
        // that route back here or into SyncFadersFromListImpl. The flag makes those nested calls
        // return early. The finally block resets it even if a lookup throws.
        _isSyncingSelectionFromList = true;
        try
        {
            // Previous highlights are cleared first, so only the navigated entry stays marked.
            // Entry kinds not listed in the switch end up with nothing highlighted.
            ClearAllFaderHighlights();

            switch (entry.Kind)
            {
                case AutomatableKind.Knob:
                    // Highlight the matching pan/tilt knob (yellow border)
                    if (_midiControls.TryGetValue(entry.Name, out var knob) && knob is not null)
                    {
                        knob.IsSelected = true;
                    }
                    break;

                case AutomatableKind.Button:
                    // Highlight the matching preset button (yellow border)
                    if (_midiButtons.TryGetValue(entry.Name, out var button) && button is not null)
                    {
                        button.IsSelected = true;
                    }
                    break;

                case AutomatableKind.Fader:
                    // Highlight the matching fader control on the Faders tab
                    var faderVm = ShowManager?.LoadedShow?.Faders.FirstOrDefault(f => f.Id == entry.TargetId);
                    if (faderVm is not null)
                    {
                        faderVm.IsHighlighted = true;
                    }
                    break;

                case AutomatableKind.Group:
                    // Highlight the matching fixture group (the FixtureListItemData displayed
                    // in the Faders / Fixtures tab fixture list)
                    var group = FixtureManagerGroups.FirstOrDefault(g => g.Id == entry.TargetId);
                    if (group is not null)
                    {
                        group.IsHighlighted = true;
                    }
                    break;
            }
        }
        finally
        {
            _isSyncingSelectionFromList = false;
        }
    }
    
    #endregion

    #region Shared Selection Tracker<->Fixture List Sync

    /// <summary>
    /// Reverse sync: handles selection from either tab (Midi / Audio).
    /// Highlights BOTH the per-fader FixtureListItemData AND any matching standalone
    /// knob (Pan/Tilt) or button (presets) — driven by entry.Kind.
    /// </summary>
    public ICommand SyncFadersFromListCommand => _syncFadersFromListCommand;

    private void SyncFadersFromListImpl(object? parameter)
    {
        if (_isSyncingSelectionFromList)
            return;

        _isSyncingSelectionFromList = true;
        try
        {
            // Highlights are cleared before the empty check. An empty or non-list parameter
            // therefore still removes every highlight, which is how deselecting all rows clears
            // the faders.
            ClearAllFaderHighlights();

            // Handle single item or ListBox's collection
            if (parameter is not System.Collections.IList selectedItems || selectedItems.Count == 0)
                return;

            foreach (var item in selectedItems)
            {
                // Rows that are not automation entries are skipped rather than treated as errors,
                // so mixed list contents are tolerated.
                if (item is not RALBENOR.Data.Services.IAutomationEntry entry)
                    continue;

                switch (entry.Kind)
                {
                    case AutomatableKind.Knob:
                        if (_midiControls.TryGetValue(entry.Name, out var knob) && knob is not null)
                        {
                            knob.IsSelected = true;
                        }
                        break;

                    case AutomatableKind.Button:
                        if (_midiButtons.TryGetValue(entry.Name, out var button) && button is not null)
                        {
                            button.IsSelected = true;
                        }
                        break;

                    case AutomatableKind.Fader:
                        var faderVm = ShowManager?.LoadedShow?.Faders.FirstOrDefault(f => f.Id == entry.TargetId);
                        if (faderVm is not null)
                        {
                            faderVm.IsHighlighted = true;
                        }
                        break;

                    case AutomatableKind.Group:
                        var group = FixtureManagerGroups.FirstOrDefault(g => g.Id == entry.TargetId);
                        if (group is not null)
                        {
                            group.IsHighlighted = true;
                        }
                        break;
                }
            }
        }
        finally
        {
            _isSyncingSelectionFromList = false;
        }
    }

    /// <summary>
    /// Navigates to the first selected MIDI mapping of the automation list.
    /// </summary>

    public ICommand FindSelectedMidiMappingCommand => _findSelectedMidiMappingCommand;

    private void FindSelectedMidiMapping_Executed()
    {
        // Source from automation list service.
        var automationService = AutomationListService;
        if (automationService is null)
            return;

        // Despite the local name, this takes the first selected mapping in list order. With no
        // selection, nothing happens.
        var lastMidi = automationService.MidiMappings.FirstOrDefault(m => m.IsSelected);

        if (lastMidi is not null)
        {
            NavigateToAutomationTargetImpl(lastMidi);
        }
    }
    
    private static List<Guid> TargetIdsOf(object? parameter, IEnumerable<RALBENOR.Data.Services.IAutomationEntry> fallbackCollection)
    {
        // A single entry yields just its id. Any collection, even an empty one, is used as given
        // and never falls back. Only null or other types fall back to the service's current
        // selection. Duplicate ids are removed, so selecting two rows of one target removes it
        // once.
        return parameter switch
        {
            RALBENOR.Data.Services.IAutomationEntry entry => new List<Guid> { entry.TargetId },
            System.Collections.IEnumerable items => items.OfType<RALBENOR.Data.Services.IAutomationEntry>().Select(m => m.TargetId).Distinct().ToList(),
            _ => fallbackCollection.Select(m => m.TargetId).Distinct().ToList()
        };
    }
    private void RemoveOscillations(object? parameter)
    {
        if (OscillationManager is not { } oscManager)     return;

        // A string parameter matches no case and ends up as an empty array. A non-generic IList
        // also yields nothing, because only IEnumerable<object> is matched.
        var entries = parameter switch
        {
            IOscillatorViewModel single           => new[] { single },
            IEnumerable<object> coll              => coll.OfType<IOscillatorViewModel>().ToArray(),
            _                                     => Array.Empty<IOscillatorViewModel>()
        };

        foreach (var entry in entries)
        {
            // Selected is cleared before Delete, so the manager never keeps a reference to a
            // deleted oscillator.
            if (ReferenceEquals(oscManager.Selected, entry))
            {
                oscManager.Selected = null;
            }

            oscManager.Delete(entry);
        }
    }
    private void RemoveMidiMappings(object? parameter)
    {
        // Route through automation list service (single mutation path).
        var automationService = AutomationListService;
        if (automationService is null)
            return;

        // An empty result returns before anything is mutated, so the selection and routes are left
        // untouched.
        var targetIds = TargetIdsOf(parameter, automationService.SelectedMidiEntries);
        if (targetIds.Count <= 0) return;
        automationService.RemoveMidiMapping(targetIds);
        // The selection is cleared after removal because its entries may refer to mappings that
        // are now gone. The routes refresh last so the UI reflects the removed mappings.
        automationService.SelectedMidiEntries.Clear();
        UpdateAutomationRoutesAction();
    }
    
    private void ClearMidiSelection()
    {
        // RALBENOR-VstPlugin: tab-local clear, leaves the other tabs alone (e.g. if
        // one tab fires Clear-Automation, the SelectionChanged wipe of the
        // other list would erase that tab's selection too).
        AutomationListService?.SelectedMidiEntries.Clear();
    } 
    private void RemoveAudioMappings(object? parameter)
    {
        // Removes from route + Selected.AudioMacros in one move.
        var automationService = AutomationListService;
        if (automationService is null)
            return;

        var targetIds = TargetIdsOf(parameter, automationService.SelectedAudioEntries);
        if (targetIds.Count <= 0) return;
        automationService.RemoveAudioAutomation(targetIds);
        automationService.SelectedAudioEntries.Clear();
        UpdateAutomationRoutesAction();
    }  
    
    private void ClearAudioSelection()
    {
        // RALBENOR-VstPlugin: tab-local clear, leaves the other tabs alone.
        AutomationListService?.SelectedAudioEntries.Clear();
    }

    // RemoveVstMappingsAsync (another version: IRalbenorVstEntry and the program VST service exist
    // nowhere) is left out; RemoveVstMappingsCommand runs OnVideoScreenSelectOneVideoEzouSyncClicked.

    private void ClearVstSelection()
    {
        // RALBENOR-VstPlugin: tab-local clear, leaves the other tabs alone.
        AutomationListService?.SelectedVstEntries.Clear();
    }
    private void ClearSelections()
    {
        // Clears FX selection on the selected faders, then deletes the selected oscillator and
        // strips oscillation from those faders. The route state refreshes only when an oscillation
        // manager exists.
        var selectedFaders = FixturesViewModel.SelectedFaders;
        ClearSelectionControlsOn(selectedFaders);

        var oscManager = OscillationManager;
        if (oscManager is not null)
        {
            oscManager.DeleteSelected();
            oscManager.RemoveAllOscillation(selectedFaders);
            CommandExecutor.ExecuteCommand(UpdateAutomationRoutesStateCommand);
        }
    }

    private void ClearAutomationSelectionAndLearning()
    {
        // Clear only armed targets, not entire SelectedMapping lists.
        _midiLearnService.ClearArmedMappings();
    }

    private static void ClearSelectionControlsOn(IEnumerable<IFaderViewModel>? faders)
    {
        // The fader view model has no FX-selection flag any more (its selection is the presenter cache's), so nothing is cleared here.
    }
    
    #endregion

    #region  Tabs
    
    private void SelectTabCommandImplementation(TabsType tabType)
    {
        var enumIndex = (int)tabType;
        // Selecting the tab that is already open toggles back to index 0. For example, if
        // TabSelectedIndex is 3 and tab 3 is chosen again, the new index is 0.
        var newIndex = TabSelectedIndex == enumIndex ? 0 : enumIndex;

        // Set TabSelectedIndex synchronously so the caller's subsequent
        // property change (e.g. _viewModelService.ActiveTabViewModel) is paired
        // with the right index.
        Utils.Utils.FireAndForget(
            SelectTabAsync(newIndex, CancellationToken.None));
    }

    /// <summary>
    /// Set <see cref="TabSelectedIndex"/> synchronously, fire the page:* analytics
    /// event and notify the LED mapping page and the fader views of the tab change.
    /// </summary>
    public Task SelectTabAsync(int newTabIndex, CancellationToken cancellationToken)
    {
        // Captured before the index changes, so the LED mapping page's enter and leave transition
        // can be detected below (its tab is 4, as the window's focus hooks read it). Re-selecting
        // it while already on it calls neither hook.
        var wasFxLooks = TabSelectedIndex == (int)TabsType.LedMapping;
        TabSelectedIndex = newTabIndex;
        // The page name comes from the enum member name in lower case. Renaming a TabsType member
        // changes the analytics page value.
        var screenName = ((TabsType)newTabIndex).ToString().ToLowerInvariant();
        _sentryContextManager.SetPage(screenName);
        try
        {
            App.ServiceProvider.GetRequiredService<RALBENOR.Services.IAnalyticsService>()
                .Track(RalvoVo.Contracts.Analytics.AnalyticsEvents.PageViewed,
                       new System.Collections.Generic.Dictionary<string, object> { ["page"] = screenName });
        }
        catch { /* analytics is best-effort */ }

        var isFxLooks = newTabIndex == (int)TabsType.LedMapping;
        if (wasFxLooks && !isFxLooks)
            LedMappingPageViewModel.OnPageDeactivated();
        else if (!wasFxLooks && isFxLooks)
            LedMappingPageViewModel.OnPageActivated();

        // The grid visibility update runs after TabSelectedIndex is set, so it reads the new
        // index.
        SetFadersGridVisibility();

        UpdateVisibleFaderTracker(newTabIndex);

        // Safety net: when landing on Faders tab (index 0), ensure the per-show attribute
        // collections are populated. Covers the window where ShowManager.LoadedShow is null
        // at MainWindowViewModel.LoadViewModel time (ShowManager is injected async via
        // MainShowManagerAsyncConsumer; on Show→Programs→Faders without app restart the
        // single synchronous call in _showManagerConsumer.AcceptManager doesn't reach it).
        if (newTabIndex == (int)TabsType.Faders)
            CommandExecutor.ExecuteCommand(ChangeFadersForAttributesViewModelCommand);

        // All work here is synchronous. The Task is returned only to fit an awaitable caller.
        return Task.CompletedTask;
    }
    public void UpdateVisibleFaderTracker(int tabIndex)
    {
        if (tabIndex != (int)TabsType.Faders)
        {
            // Visible-fader tracking is reset whenever the Faders tab is left, so stale visibility
            // is not kept while it is hidden.
            _visibleFaderTracker.ClearAll();
        }
    }

    #endregion
    
    #region OutputConfig

    // SaveOutputConfigsImplementationAsync (another version: its persistence objects, option
    // sets and HasProfessionalFeatures exist nowhere) is left out; SaveOutputConfigsCommand
    // runs SaveOutputConfigs, which writes the device patch into the loaded show.

    private void EnableMidiLearnOption(bool isEnabled)
    {
        // Turning learning on also enables MIDI and rebuilds the subscriptions first. Turning it
        // off leaves MIDI enabled.
        if (isEnabled && !IsMidiEnabled)
        {
            IsMidiEnabled = true;
            UnsubscribeFromMidi();
        }

        var loadedShow = ShowManager?.LoadedShow;
        // Without a loaded show, faders and knobs keep their current learn flag. Only the MIDI
        // enable above may have taken effect.
        if (loadedShow == null)
            return;

        foreach (var fader in loadedShow.Faders)
        {
            fader.MidiLearn = isEnabled;
        }

        // Null entries in the knob map are tolerated and skipped.
        foreach (var knob in _midiControls)
        {
            if (knob.Value != null)
            {
                knob.Value.MidiLearn = isEnabled;
            }
        }
    }

    private void OpenDevicesIfRequiredCommandImplementation()
    {
        // The device list opens on first launch or when the user has asked to see it at startup.
        // The first-launch flag is cleared afterwards, so the forced opening happens only once.
        if (AppSettings.IsFirstLaunch || AppSettings.ShowListOfDevicesAtStartup)
        {
            CommandExecutor.ExecuteCommand(OpenPreferences, 0);
        }

        if (AppSettings.IsFirstLaunch)
        {
            AppSettings.IsFirstLaunch = false;
        }
    }

    public ICommand SaveOutputConfigsCommand => _saveOutputConfigsCommand;

    #endregion
    
}
