/*
 * Connects the main window view model to MIDI and to a loaded show. It rebuilds the MIDI provider
 * and service from preferences, keeps the fader panel, automation route lists and oscillation
 * controls in step with the current selection, and decides which panel fills the main area. When a
 * show session attaches, per-show UI state is reset and every subscription is tied to the
 * session's CompositeDisposable, so all of them end with the session. FixtureManagerGroups mirrors
 * the fixture store's groups: it is built from the store on attach and then patched from each
 * group diff. Each group model gets its event handlers attached when it is added and detached
 * before it is removed and disposed, and after every change the list is reordered to match the
 * store and the learn targets are registered again.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Alias;
using DynamicData.Binding;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Avalonia.Views;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Rx;
using RALBENOR.Data.Services;
using RALBENOR.Diagnostics;
using RALBENOR.Enums;
using RALBENOR.Midi;
using RALBENOR.Models;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Mutations.Show;
using RALBENOR.Output;
using RALBENOR.Output.MidiInput;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Rendering;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Devices;
using RALBENOR.ViewModels.Show;
using RALBENOR.VstPlugin;
using RalvoVo.Contracts.Analytics;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using Sentry;
using Splat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Timers;
using System.Windows.Input;
using Timer = System.Timers.Timer;

namespace RALBENOR.ViewModels;

public partial class MainWindowViewModel : RalbenorBaseViewModel,
  IMainWindowViewModel,
  INotifyPropertyChanged,
  IPageNavigator,
  IShowSessionParticipant
{
    /// <summary>
    /// Rebuilds the whole MIDI chain from the selected provider type and the stored MIDI config,
    /// and does nothing unless both preferences and a selected provider exist. The steps run in
    /// order: release the old instances, build the provider, create the service, publish the
    /// service, wire the toasts and the input, then refresh subscriptions.
    /// </summary>
    private void SetMidiService()
    {
        LocalizedValue<MidiProviderType>
        selectedMidiProvider = PreferencesViewModel.SettingsViewModel.SelectedMidiProvider;
        Preferences? oldPreferences = this.Preferences;
        if (oldPreferences != null && selectedMidiProvider != null)
        {
            MidiProviderType selectedMidiProvider1 = selectedMidiProvider.InitialValue;
            MidiConfig midiConfig = oldPreferences.MidiConfig;
            this.UiLogger.LogInfo(
              $"MIDI: {nameof (MainWindowViewModel)}->ChangeMidiService. Config: {midiConfig.SelectedInputName}. Type: {selectedMidiProvider1}");

            // The previous provider and toast watcher are disposed before their fields are
            // overwritten, so the old instances are released rather than orphaned.
            _midiDeviceProvider?.Dispose();
            _midiPlugInToasts?.Dispose();
            MidiDeviceProvider newProvider = new(OutputService, new OutputDeviceClassificator(),
              Services.DevicePatchStore,
              App.ServiceProvider.GetRequiredService<IMidiDeviceWatcher>());
            _midiDeviceProvider = newProvider;
            var midiService = Services.MidiServiceFactory.Create(selectedMidiProvider1, midiConfig, newProvider);
            PreferencesViewModel.MidiService = midiService;
            MidiService = midiService;

            // The toast callback resyncs fixtures from the presenter cache, and that call returns
            // early unless the cache version has moved.
            _midiPlugInToasts = new MidiPlugInToasts(midiService, Services.NotificationService,
              () => SyncFixturesFromCache());

            var midiInput = App.ServiceProvider.GetRequiredService<IMidiInputService>();
            // The input service is handed null when the created service does not implement
            // IMidiMessageSource.
            midiInput.SetSource(midiService as IMidiMessageSource);

            // Runs only after the new service has been assigned to both this view model and the
            // preferences view model.
            CommandExecutor.ExecuteCommand(UpdateMidiSubscriptionsCommand);
            this.UiLogger.LogInfo("MIDI: MidiService Initialized");
        }
    }

    public ICommand ChangeFadersForAttributesViewModelCommand { get; }

    /// <summary>
    /// Only acts while the fader tab is selected. Any other tab leaves the attribute faders as they
    /// are.
    /// </summary>
    private void ChangeFadersForAttributesViewModel()
    {
        {
            // Faders are only refreshed while the fader tab is selected.
            if (TabSelectedIndex == (int)TabsType.Faders)
            {
                IEnumerable<FixturePresenter> selectedFP = FixturesViewModel.SelectedFixtures;
                // The selection is read twice below, once for SelectMany and once for
                // ChangeFaders, so it is kept as a list and copied only when it is not one
                // already.
                IReadOnlyList<FixturePresenter> selectedFixtures = selectedFP as IReadOnlyList<FixturePresenter> ??
                                                                   selectedFP.ToList();
                // Refreshes fader values from the current config and fixture state before the
                // attribute panel receives the selection. A missing config store passes null as
                // the config.
                FaderRefresh.FromShowState(selectedFixtures.SelectMany(fp => fp.Faders),
                  _configStore?.Current, _fixtureStore.Current.Fixtures);
                FaderAttributeViewModel.ChangeFaders(selectedFixtures);
            }
        }
    }

    public ICommand SelectAutomationRoutesCommand { get; }

    private void SelectAutomationRoutes()
    {
        {
            // Guards against re-entry: clearing and refilling the selected lists can raise change
            // notifications that lead back here. The finally block clears the flag even when a
            // sync throws.
            if (_syncingAutomationSelection) return;
            IAutomationListService? service = AutomationListService;
            if (service == null) return;
            _syncingAutomationSelection = true;
            try
            {
                // With no selected faders the set is empty, so all three selected lists end up
                // cleared.
                var selectedFaderIds =
                FixturesViewModel?.SelectedFaders?.Select(f => f.Id).ToHashSet() ?? new HashSet<Guid>();

                SyncAutomationRoutes(service.SelectedAudioEntries, service.AudioMappings, selectedFaderIds);
                SyncAutomationRoutes(service.SelectedMidiEntries, service.MidiMappings, selectedFaderIds);
                SyncAutomationRoutes(service.SelectedVstEntries, service.VstMappings, selectedFaderIds);
            }
            finally { _syncingAutomationSelection = false; }
        }
    }

    /// <summary>
    /// Always clears dest, then copies, in source order, the group-kind entries whose target is
    /// selected. For example, with selected {A} and a source of group→A, group→B and a non-group
    /// entry→A, only the first is added.
    /// </summary>
    private static void SyncAutomationRoutes(
      ObservableCollection<IAutomationEntry> dest,
      ReadOnlyObservableCollection<IAutomationEntry> source,
      HashSet<Guid> targetIds)
    {
        dest.Clear();
        if (targetIds.Count == 0) return;
        foreach (IAutomationEntry e in source)
        {
            if (e.Kind == AutomatableKind.Group && targetIds.Contains(e.TargetId)) { dest.Add(e); }
        }
    }
    public ICommand SetControlsForAutomationLearningCommand { get; }

    private void SetControlsForAutomationLearning()
    {
        {
        }
    }

    /// <summary>
    /// Preferences are applied only when loaded, but the footswitch is initialised in either case.
    /// </summary>
    private void ApplyPreferences()
    {
        Preferences? preferences = this.Preferences;
        if (preferences != null)
        {
            CommandExecutor.ExecuteCommand(ApplyPreferencesCommand, preferences);
        }

        CommandExecutor.ExecuteCommand(InitializeFootswitchCommand);
    }

    /// <summary>
    /// Returns one disposable for four subscriptions, or an empty one for a null manager. Switch
    /// drops the previous oscillator's Func or Speed stream whenever Selected changes, so only the
    /// current oscillator reports. A null selection emits null, which clears SelectedWaveForm and
    /// skips OnOscillationFuncChanged. Skip(1) drops the value WhenAnyValue emits on subscribe, so
    /// only later flag changes reach the handler. That last subscription is not moved to the main
    /// thread.
    /// </summary>
    private IDisposable WireOscillationState(IOscillationManagerViewModel? manager)
    {
        if (manager == null)
            return Disposable.Empty;

        return new CompositeDisposable(
          manager.WhenAnyValue(o => o.Selected)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(SelectedOscillationChanged),
          manager.WhenAnyValue(o => o.Selected)
            .Select(osc => osc != null ? osc.WhenAnyValue(o => o.Func).Select(f => (OscillationFunc?)f) : Observable.Return<OscillationFunc?>(null))
            .Switch()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(wave => { SelectedWaveForm = wave?.ToString(); if (wave is { } func) OnOscillationFuncChanged(func); }),
          manager.WhenAnyValue(o => o.Selected)
            .Select(osc => osc != null ? osc.WhenAnyValue(o => o.Speed).Select(s => (double?)s) : Observable.Return<double?>(null))
            .Switch()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(SelectedOscillationSpeedChanged),
          manager.WhenAnyValue(o => o.OscillationChanged)
            .Skip(1)
            .Subscribe(changed => OnOscillationParamChanged(changed))
        );
    }

    /// <summary>
    /// Enables add and remove only while an oscillator is selected, and pulls its speed into the
    /// speed index right away.
    /// </summary>
    public void SelectedOscillationChanged(IOscillatorViewModel? selected)
    {
        CanAddOrRemoveToOscillation = selected != null;
        SelectedOscillationSpeedChanged(selected?.Speed);
    }
    /// <summary>
    /// Picks the first index in OscillationSpeedCalculated whose value is at least the speed. With
    /// [0.5, 1, 2], a speed of 1.5 gives index 2. A speed of 3, or a null speed, leaves
    /// OscillationSpeedIndex unchanged.
    /// </summary>
    private void SelectedOscillationSpeedChanged(double? speed)
    {
        if (speed.HasValue)
        {
            double value = speed.GetValueOrDefault();
            int index = AppConstraints.OscillationSpeedCalculated.FindIndex(0, x => x >= value);
            if (index != -1)
                OscillationSpeedIndex = index;
        }
    }

    /// <summary>
    /// Clears the manager's change flag so that the next true it reports is a new change.
    /// </summary>
    private void OnOscillationParamChanged(bool oscillationChanged)
    {
        var manager = OscillationManager;
        if (manager != null)
            manager.OscillationChanged = false;
        var programManager = ProgramViewModel;

        if (oscillationChanged && programManager != null)
        {
            var _ = programManager.SelectedBankChanging;
        }
    }

    public ICommand ShowFadersCommand
    {
        get;
        private set => field = value;
    }

    public ICommand ShowVisualiserCommand
    {
        get;
        private set => field = value;
    }
    /// <summary>
    /// Both tooltips format their localized text with the same shortcut, falling back to the key
    /// itself when no text is found.
    /// </summary>
    public string FadersSwitchTooltip => string.Format(Localization.FindLocalizedStringOrReturnTheKey("MainView_FadersTip"),
      ShortcutText);
    public string VisualiserSwitchTooltip => string.Format(Localization.FindLocalizedStringOrReturnTheKey("MainView_VisualiserTip"),
      ShortcutText);

    /// <summary>
    /// The shortcut is V with the platform's primary modifier plus Shift.
    /// </summary>
    private static string ShortcutText => PlatformShortcuts.Format(Key.V,
      PlatformShortcuts.Primary | KeyModifiers.Shift);
    public void SetFadersGridVisibility()
    {
        // The visibility of all four panels comes from a single decision, made from the current
        // tab, whether the cache holds any fixtures, the learning mode and the stored visualiser
        // preference.
        RALBENOR.Visualiser.MainAreaVisibility d = RALBENOR.Visualiser.MainAreaVisibility.Decide(
          onMain: TabSelectedIndex == (int)TabsType.Faders,
          hasFixtures: (_fixturePresenterCache?.Count ?? 0) > 0,
          automationLearning: AutomationLearning,
          visualiserWanted: AppSettings.ShowVisualiser);

        IsFadersGridVisible = d.Faders;
        IsVisualiserVisible = d.Visualiser;
        IsQuickStartGridVisible = d.QuickStart;
        IsMainViewSwitchVisible = d.SwitchShown;
        // Whether the visualiser can be shown depends only on whether fixtures exist, not on the
        // tab or the preference.
        CanShowVisualiser = RALBENOR.Visualiser.MainAreaVisibility.CanShowVisualiser(hasFixtures: (_fixturePresenterCache?.Count ?? 0) > 0);

        if (!d.Visualiser)
        {
            // The 3-D visualiser is out of the build.
        }
    }

    /// <summary>
    /// Returns the visibility as it stands after the recompute, which reflects the decision rather
    /// than the request.
    /// </summary>
    private bool ShowVisualiserAndStop()
    {
        this.SetVisualiserVisibility(true);
        return IsVisualiserVisible;
    }

    /// <summary>
    /// Flips the stored preference rather than the current visibility.
    /// </summary>
    public void ToggleVisualiser()
    {
        this.SetVisualiserVisibility(!AppSettings.ShowVisualiser);
    }

    private void SetVisualiserVisibility(bool show)
    {
        // The setting is stored first because SetFadersGridVisibility reads
        // AppSettings.ShowVisualiser.
        AppSettings.ShowVisualiser = show;
        SetFadersGridVisibility();
    }

    // --- IShowSessionParticipant ---

    public ShowSessionPhase Phase { get { return ShowSessionPhase.Activate; } }

    /// <summary>
    /// Resets selection, palettes, groups and attribute faders, then attaches the loaded show if
    /// one exists. It then wires the oscillation and program subscriptions to the session lifetime
    /// and finally starts playback and analytics for the program manager.
    /// </summary>
    public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
    {
        // Per-show UI state is reset before the new show is attached, so nothing from the previous
        // show carries over.
        // The 3-D visualiser is out of the build.
        SelectedFader = null;
        Palettes?.StartFresh();
        GroupsPanel?.StartFresh();
        FaderAttributeViewModel.ChangeFaders([]);
        IShowViewModel? loadedShow = ShowManager?.LoadedShow;
        if (loadedShow is not null) { AttachShow(loadedShow, sessionLifetime); }
        // Each new oscillation manager's wiring replaces the previous one, which SerialDisposable
        // disposes. The holder itself ends with the session.
        SerialDisposable oscSubscription = new SerialDisposable().DisposeWith(sessionLifetime);
        this.WhenAnyValue(v => v.OscillationManager)
          .ObserveOn(RxApp.MainThreadScheduler)
          .Subscribe(osc =>
          {
              oscSubscription.Disposable = WireOscillationState(osc);
          })
          .DisposeWith(sessionLifetime);
        // The oscillation manager and the Fade readout read through the selected program, so a switch
        // of bank or program, or a new fade on the program, tells both again.
        this.WhenAnyValue(v => v.ProgramViewModel!.SelectedBank!.SelectedProgram, v => v.ProgramViewModel!.SelectedBank!.SelectedProgram!.FadeIn)
          .ObserveOn(RxApp.MainThreadScheduler)
          .Subscribe(_ => { this.RaisePropertyChanged(nameof(OscillationManager)); this.RaisePropertyChanged(nameof(SelectedProgramFadeIn)); })
          .DisposeWith(sessionLifetime);
        IBanksProgramsViewModel? programManager = ProgramViewModel;
        if (programManager != null)
        {
            // Not awaited, so Attach returns before playback initialisation completes.
            _ = InitializePlaybackManagerAsync(programManager, sessionLifetime);
            TrackShowLoadedAnalytics(programManager, ShowManager?.LoadedShow);
        }
    }

    /// <summary>
    /// Counts programs across every bank for the event. Any exception is swallowed so that
    /// analytics cannot interrupt attaching a show.
    /// </summary>
    private void TrackShowLoadedAnalytics(IBanksProgramsViewModel bpvm, IShowViewModel? loadedShow)
    {
        try
        {
            var analytics = App.ServiceProvider.GetRequiredService<IAnalyticsService>();
            int programCount = 0;
            foreach (var b in bpvm.Banks) programCount += b.Programs.Count;
            analytics.Track(AnalyticsEvents.ShowLoaded, new Dictionary<string, object>
            {
                ["fader_count"] = loadedShow?.Faders?.Count ?? 0,
                ["bank_count"] = bpvm.Banks.Count,
                ["program_count"] = programCount
            });

            // ProjectLoader (and its TrackProjectMetrics) exists in no file of the tree; that metric is not sent.
        }
        catch { }
    }
    private void AttachShow(IShowViewModel? loadedShow, CompositeDisposable sessionLifetime)
    {
        // Handlers are detached first, and the list is copied before Clear so the old models can
        // be disposed after they have left the collection.
        var fixtureGroups = FixtureManagerGroups;
        foreach (IFixturesLogicalGroupViewModel group in fixtureGroups)
        {
            DetachGroupEvents(group);
        }

        List<IFixturesLogicalGroupViewModel> oldGroups = fixtureGroups.ToList();
        fixtureGroups.Clear();
        foreach (IFixturesLogicalGroupViewModel group in oldGroups)
        {
            (group as IDisposable)?.Dispose();
        }

        if (loadedShow is not null)
        {
            if (_fixturePresenterCache is not null && _uiTickService is not null)
            {
                // Resetting the version to -1 makes the first frame after attach sync, as long as
                // the cache version is not itself -1.
                _lastRenderedPresenterListVersion = -1;
                _uiTickService.OnFrame(SyncFixturesFromCache).DisposeWith(sessionLifetime);
            }
            // The mapping file is looked up under the show's own folder and migrated only when it
            // exists and holds at least one control.
            string midiMappingPath = Path.Combine(AppConstraints.ShowsPath, loadedShow.Name, AppConstraints.MidiMappingPath);
            MidiControlState[]? midiControls = File.Exists(midiMappingPath) ? (_storageService as RALBENOR.Utils.StorageService)?.Deserialize<MidiControlState[]>(midiMappingPath) : null;
            if (midiControls is { Length: > 0 }) _globalAutomationService.MigrateLegacyMappings(midiControls);

            // Throttle turns a burst of fader count changes into one RemoveEmptyGroups call, made
            // after 25 ms without a change.
            loadedShow.WhenAnyValue(x => x.Faders.Count)
              .Throttle(TimeSpan.FromMilliseconds(25),
                Services.Schedulers.Time)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(_ => RemoveEmptyGroups())
              .DisposeWith(sessionLifetime);

            // Fills the list in the store's GetAllGroups order, with handlers attached before each
            // model is added.
            var existingGroups = _fixtureStore.GetAllGroups();
            ClaudeDebugLog.Write($"[AttachShow] Populating FixtureManagerGroups from store: {existingGroups.Count} groups");
            foreach (FixtureGroupRecord group in existingGroups)
            {
                ClaudeDebugLog.Write($"[AttachShow]   Adding group VM: Id={group.Id}, Name='{group.Name}', Fixtures={group.FixtureIds.Length}");
                var groupVm = new FixturesLogicalGroupViewModel(group);
                AttachGroupEvents(groupVm);
                FixtureManagerGroups.Add(groupVm);
            }
            ClaudeDebugLog.Write($"[AttachShow] FixtureManagerGroups.Count = {FixtureManagerGroups.Count}");

            _groupProjection?.RefreshAll();
            // Learn targets are registered only once the list has been filled, since the rebuild
            // walks FixtureManagerGroups.
            RebuildGroupLearnTargets();

            // Keep the group view models in sync with the store's group changes.
            _fixtureStore.StateChanged
              .WithDiff()
              .Where(diff => diff.AddedGroups.Count > 0
                          || diff.RemovedGroups.Count > 0
                          || diff.UpdatedGroups.Count > 0)
              .Subscribe(OnFixtureRepositoryChangeOnControlLoop)
              .DisposeWith(sessionLifetime);
        }

        // These reloads and the output setup below also run when no show is loaded.
        CommandExecutor.ExecuteCommand(ReloadAutomationRoutesCommand);
        CommandExecutor.ExecuteCommand(LedMappingPageViewModel.ReloadFixturesCommand);

        // With no show the registry receives an empty array.
        var outputConfigs = loadedShow?.OutputSettings ?? Enumerable.Empty<OutputConfig>();
        OutputConfig[] outputConfigsArray = outputConfigs.ToArray();
        OutputService?.DeviceRegistry.LoadSavedPreferences(outputConfigsArray);
        // The device scan is started without awaiting it.
        _ = OutputService?.ScanForDevicesAsync(CancellationToken.None);

        DevicesPageViewModel.UpdateRalbenorUniverses();

        // Reselects the current tab so its content refreshes for the new show.
        SelectTabAsync(TabSelectedIndex, CancellationToken.None).FireAndForget();
    }

    /// <summary>
    /// Called on every UI frame, so the version check keeps unchanged frames to a single
    /// comparison.
    /// </summary>
    private void SyncFixturesFromCache()
    {
        if (_fixturePresenterCache is null) return;
        long v = _fixturePresenterCache.Version;
        if (v == _lastRenderedPresenterListVersion) return;
        _lastRenderedPresenterListVersion = v;
        FixturePresenterSnapshot snap = _fixturePresenterCache.CurrentSnapshot;
        // Initialise presenters whose faders are materialised but whose UI is not yet set up.
        foreach (RALBENOR.ViewModels.Show.FixturePresenter fp in snap.Presenters.Values)
        {
            // Only presenters with materialised faders and no UI yet are initialised, so each
            // presenter is set up once.
            if (fp.AreFadersMaterialized && !fp.IsUiInitialized) FixturesViewModel.InitFixture(fp);
        }
        RemoveEmptyGroups();
        Breadcrumbs.Drop("UI", "MainWindow.SyncFixturesFromCache",
          $"total={snap.Presenters.Count} ver={v}");
    }

    /// <summary>
    /// Applies a store group change to the group view models.
    /// </summary>
    private void ApplyStoreGroupChange(FixtureStoreChange groups)
    {
        // Applies additions, removals and updates in that order, then restores the store's
        // ordering.
        ClaudeDebugLog.Write($"[SyncGroupVMs] Added={groups.AddedGroups.Length}, Removed={groups.RemovedGroups.Length}, Updated={groups.UpdatedGroups.Length}");

        var fixtureGroups = FixtureManagerGroups;

        // Additions: build a view model for any group id not already mirrored.
        if (!groups.AddedGroups.IsDefaultOrEmpty)
            foreach (Guid id in groups.AddedGroups)
                if (!fixtureGroups.Any(vm => vm.Id == id) && _fixtureStore.GetGroup(id) is { } rec)
                {
                    // Additions skip ids that are already mirrored and ids the store no longer
                    // returns.
                    var vm = new FixturesLogicalGroupViewModel(rec);
                    AttachGroupEvents(vm);
                    fixtureGroups.Add(vm);
                }

        // Removals: drop the view model and dispose it.
        if (!groups.RemovedGroups.IsDefaultOrEmpty)
            foreach (Guid id in groups.RemovedGroups)
            {
                // An id with no matching model is ignored. Handlers are detached before removal so
                // the disposed model no longer calls back into this view model.
                IFixturesLogicalGroupViewModel? vm = fixtureGroups.FirstOrDefault(g => g.Id == id);
                if (vm is null) continue;
                DetachGroupEvents(vm);
                fixtureGroups.Remove(vm);
                (vm as IDisposable)?.Dispose();
            }

        // Updates: re-read name + fixture membership from the store.
        if (!groups.UpdatedGroups.IsDefaultOrEmpty)
            foreach (Guid id in groups.UpdatedGroups)
            {
                FixtureGroupRecord? rec = _fixtureStore.GetGroup(id);
                IFixturesLogicalGroupViewModel? vm = fixtureGroups.FirstOrDefault(g => g.Id == id);
                // Updates apply only when both the record and the model exist, copying the name
                // and the fixture ids.
                if (rec is not null && vm is not null) { vm.Name = rec.Name; vm.Fixtures = rec.FixtureIds; }
            }

        // Reordering and relearning run after all three passes, because additions append at the
        // end and the learn target set may have changed.
        ReorderGroupViewModels(fixtureGroups);
        RebuildGroupLearnTargets();
        _groupProjection?.RefreshAll();
    }

    /// <summary>
    /// Makes one pass in store order, searching from targetIndex so models already placed are not
    /// searched again. For example, with a store order of [C, A, B] and models [A, B, C], C moves
    /// from index 2 to 0, giving [C, A, B], and A and B are already in place. Store groups without
    /// a model are skipped without advancing the target, and models the store lacks end up after
    /// the others.
    /// </summary>
    private void ReorderGroupViewModels(ObservableCollection<IFixturesLogicalGroupViewModel> fixtureGroups)
    {
        IReadOnlyCollection<FixtureGroupRecord> orderedGroups = _fixtureStore.GetAllGroups();
        int targetIndex = 0;
        foreach (FixtureGroupRecord group in orderedGroups)
        {
            int currentIndex = -1;
            for (int i = targetIndex; i < fixtureGroups.Count; i++)
            {
                if (fixtureGroups[i].Id == group.Id)
                {
                    currentIndex = i;
                    break;
                }
            }

            if (currentIndex < 0)
                continue;

            if (currentIndex != targetIndex)
                fixtureGroups.Move(currentIndex, targetIndex);

            targetIndex++;
        }
    }

    /// <summary>
    /// Only dispatches the mutation. The model list is not reordered here.
    /// </summary>
    public void MoveGroup(Guid groupId, int toIndex)
    {
        this.Services.Dispatcher.Dispatch(
            new MoveGroupMutation(groupId, toIndex));
    }

    private void AttachGroupEvents(IFixturesLogicalGroupViewModel group)
    {
        // Must be paired with DetachGroupEvents before a model is removed, or the model keeps
        // calling these handlers. Method-group delegates compare equal, so the matching -= removes
        // them.
        group.OnClick += ToggleGroupSelection;
        group.OnDoubleClick += SelectOnlyGroup;
        group.OnDelete += RemoveFixturesGroup;
        group.OnRenameCommitted += RenameGroup;
    }

    private void DetachGroupEvents(IFixturesLogicalGroupViewModel group)
    {
        group.OnClick -= ToggleGroupSelection;
        group.OnDoubleClick -= SelectOnlyGroup;
        group.OnDelete -= RemoveFixturesGroup;
        group.OnRenameCommitted -= RenameGroup;
    }

    private void RemoveFixturesGroup(IFixturesLogicalGroupViewModel settingElem)
    {
        // Passes the single group as a one-element batch to the confirmation flow.
        ConfirmGroupDelete([settingElem]);
    }

    /// <summary>
    /// Clears every registered group target and registers one per current model. The per-iteration
    /// local makes each callback toggle its own group.
    /// </summary>
    private void RebuildGroupLearnTargets()
    {
        var wiring = App.ServiceProvider.GetRequiredService<AutomationWiringService>();
        wiring.ClearGroupTargets();
        foreach (IFixturesLogicalGroupViewModel group in FixtureManagerGroups)
        {
            IFixturesLogicalGroupViewModel capturedGroup = group;
            wiring.RegisterGroup(group.LearnTargetId, () => ToggleGroupSelection(capturedGroup));
        }
    }

}
