/*
 * Event-handler half of the main window view model: callbacks fed by service streams, timers and
 * UI commands. Most handlers turn an event into property-change notifications, so that bindings
 * re-read derived properties such as pill text, tooltips, segment opacity and dirty counts. Others
 * forward to the mode service (toggle, discard, clear, review), the command executor or
 * preferences navigation. Fixture store diffs are reduced to group ids and applied on the Avalonia
 * UI thread. Startup completion restores remote-control mappings before starting the remote
 * control server.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Rx;
using RALBENOR.Data.Services;
using RALBENOR.Output;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace RALBENOR.ViewModels;

public partial class MainWindowViewModel : RalbenorBaseViewModel, IMainWindowViewModel, IPageNavigator, IShowSessionParticipant
{
  private static readonly TimeSpan LiveJumpNoticeDuration = TimeSpan.FromSeconds(5);

  /// <summary>
  /// Pausing subtracts the time shown so far from the remaining notice time and stops the
  /// countdown. Resuming starts a new countdown.
  /// </summary>
  private void PauseOrResumeMidiNotice(bool isPaused)
  {
    // With no notice on screen there is no countdown to pause or resume, so the stored remaining
    // time stays as it is.
    if (!IsMidiTurnedOnNoticeShown) {
      return;
    }
    if (isPaused) {
      // Example: 10 s remaining and a pause 4 s after the countdown started leaves 6 s.
      _midiNoticeRemaining -= Services.Schedulers.Time.Now - _midiNoticeStartedAt;
      // Replacing the held disposable with Disposable.Empty drops the running countdown
      // subscription, so the elapsed handler does not dismiss the notice while paused.
      _midiNoticeCountdown.Disposable = Disposable.Empty;
      return;
    }
    StartNoticeCountdown();
  }

  private void NotifyRefusedMaps(IReadOnlyList<RefusedMap> refusedMaps)
  {
    var config = _configStore.Current;
    // DescribeRefusedMap can yield null; OfType<string> drops those entries and Distinct merges
    // refused maps that are described by the same text.
    var names = refusedMaps.Select(map => DescribeRefusedMap(config, map)).OfType<string>().Distinct().ToList();
    // If no refused map produced a description, no warning is raised.
    if (names.Count == 0) {
      return;
    }
    // The title is looked up by key, and the key itself is shown if it is not found. All names go
    // into one warning, separated by single spaces.
    Services.NotificationService.Notify(
      Localization.FindLocalizedStringOrReturnTheKey("SettingsVstPluginsTitle"),
      string.Join(" ", names),
      NotificationLevel.Warning);
  }

  private void OnMidiTurnedOnNoticeTimerElapsed(long _)
  {
    DismissNotice();
  }

  private void OnSavedPillTimerElapsed(long _)
  {
    IsSavedPillVisible = false;
  }

  /// <summary>
  /// From Live this enters edit mode, carrying over edits when CarryOverEdits is set. From any
  /// other mode it awaits the mode service's exit request.
  /// </summary>
  private async Task ToggleEditModeAsync()
  {
    if (ModeService.CurrentMode == RalbenorMode.Live) {
      ModeService.EnterEditMode(CarryOverEdits);
      return;
    }
    await ModeService.RequestExitAsync().ConfigureAwait(false);
  }

  /// <summary>
  /// Takes Unit so it can serve as a predicate over Unit streams. The result reflects the
  /// persistence service's dirty flag, not the mode.
  /// </summary>
  private bool HasUnsavedChanges(Unit _)
  {
    return _showPersistenceService.IsAnyDirty;
  }

  private void DismissSaveFailedPill()
  {
    IsSaveFailedPillVisible = false;
  }

  private void OnSaveShortcutChanged(string _)
  {
    this.RaisePropertyChanged(nameof(SaveButtonTooltip));
  }

  /// <summary>
  /// Unlike the toggle, this never leaves edit mode: outside Live it does nothing.
  /// </summary>
  private void EnterEditMode()
  {
    if (ModeService.CurrentMode == RalbenorMode.Live) {
      ModeService.EnterEditMode(CarryOverEdits);
    }
  }

  private void ToggleBlind()
  {
    IsBlind = !IsBlind;
  }

  private void DiscardAll()
  {
    ModeService.Discard(null);
  }

  private void DismissLiveJumpNotice()
  {
    IsLiveJumpNoticeVisible = false;
  }

  private void ShowLiveJumpNotice(Unit _)
  {
    IsLiveJumpNoticeVisible = true;
  }

  private async Task ReviewChangesAsync()
  {
    var choice = await ModeService.ReviewChangesAsync();
    // Only a positive review result shows the saved pill, and that result is passed to it; zero or
    // negative results leave the pill hidden.
    if (choice > 0) {
      ShowSavedPill(true, choice);
    }
  }

  private void SaveAndReturnToLive()
  {
    // Both save paths share SaveEdits and differ only in the flag passed to it.
    SaveEdits(false);
  }

  private void SaveAndExitToLive()
  {
    SaveEdits(true);
  }

  private void ClearFaderState()
  {
    var selectedIds = ((ISelectionView)_fixturePresenterCache)?.SelectedFixtureIds;
    // An empty selection is turned into null, so Clear receives either a non-empty id list or null
    // and never an empty list.
    var ids = selectedIds != null && selectedIds.Count > 0 ? selectedIds : null;
    ModeService.Clear(ids);
  }

  private void OnModeChanged(RalbenorMode mode)
  {
    // A mode switch changes every property raised here, so each one is raised for bindings to
    // re-read.
    this.RaisePropertyChanged(nameof(IsInEditMode));
    this.RaisePropertyChanged(nameof(IsInLiveMode));
    this.RaisePropertyChanged(nameof(IsUnsavedPillVisible));
    this.RaisePropertyChanged(nameof(IsBlind));
    this.RaisePropertyChanged(nameof(DirtyProgramCount));
    this.RaisePropertyChanged(nameof(HasDirtyPrograms));
    this.RaisePropertyChanged(nameof(LiveSegmentOpacity));
    this.RaisePropertyChanged(nameof(EditSegmentOpacity));
    this.RaisePropertyChanged(nameof(LiveSegmentAutomationName));
    this.RaisePropertyChanged(nameof(EditSegmentAutomationName));
    this.RaisePropertyChanged(nameof(UnsavedPillText));
    this.RaisePropertyChanged(nameof(CanReviewChanges));
    this.RaisePropertyChanged(nameof(ClearButtonTooltipText));
    // Any mode change hides the live-jump notice.
    IsLiveJumpNoticeVisible = false;
    // CarryOverEdits is cleared on reaching Live, so it affects only the next edit-mode entry.
    if (mode == RalbenorMode.Live && CarryOverEdits) {
      CarryOverEdits = false;
    }
  }

  private void OnCarryQueueChanged(Unit _)
  {
    this.RaisePropertyChanged(nameof(DirtyProgramCount));
    this.RaisePropertyChanged(nameof(HasDirtyPrograms));
    this.RaisePropertyChanged(nameof(UnsavedPillText));
    this.RaisePropertyChanged(nameof(CanReviewChanges));
  }

  private void OnLocalizationChanged(IReadOnlyDictionary<string, string> _)
  {
    this.RaisePropertyChanged(nameof(UnsavedPillText));
    this.RaisePropertyChanged(nameof(ClearButtonTooltipText));
    this.RaisePropertyChanged(nameof(ClearButtonLabel));
    this.RaisePropertyChanged(nameof(FadersSwitchTooltip));
    this.RaisePropertyChanged(nameof(VisualiserSwitchTooltip));
    this.RaisePropertyChanged(nameof(SaveButtonTooltip));
    this.RaisePropertyChanged(nameof(SavedPillTooltip));
    this.RaisePropertyChanged(nameof(SaveFailedTooltip));
    this.RaisePropertyChanged(nameof(LiveSegmentAutomationName));
    this.RaisePropertyChanged(nameof(EditSegmentAutomationName));
    this.RaisePropertyChanged(nameof(LiveTooltip));
    this.RaisePropertyChanged(nameof(EditTooltip));
    this.RaisePropertyChanged(nameof(BlindTooltip));
    OscillationSpeedIndex = OscillationSpeedIndex;
  }

  private void OnWorkingReverted(WorkingRevert _)
  {
    // A revert changes the working state, so the faders are reloaded from the show state.
    RefreshFadersFromShowState();
  }

  private void OnDirtyProgramsChanged(Unit _)
  {
    this.RaisePropertyChanged(nameof(IsAnyDirty));
    this.RaisePropertyChanged(nameof(IsUnsavedPillVisible));
    this.RaisePropertyChanged(nameof(UnsavedPillText));
    this.RaisePropertyChanged(nameof(CanReviewChanges));
  }

  private void OnSelectionChanged(FixtureSelectionChangedEventArgs _)
  {
    this.RaisePropertyChanged(nameof(SelectedFixtureCount));
    this.RaisePropertyChanged(nameof(IsSingleFixtureSelected));
    this.RaisePropertyChanged(nameof(ClearButtonLabel));
  }

  private void UnsubscribeFixturePresenterCache()
  {
    // Must be paired with the SelectionChanged subscription; without it the cache keeps calling
    // this view model after it is detached.
    _fixturePresenterCache.SelectionChanged -= OnSelectionChanged;
  }

  private IEnumerable<IFixturesLogicalGroupViewModel> FixtureManagerGroupsCompat()
  {
    // Joins the manager groups with the groups of LED-mapping entries that have points. A null
    // page or list adds nothing, and Distinct removes groups found in both.
    return FixtureManagerGroups.Concat(LedMappingPageViewModel?.FixtureLogicalGroupsWithPoints?.Select(fg => fg.Group) ?? Array.Empty<IFixturesLogicalGroupViewModel>()).Distinct();
  }

  private void HandleDeviceEditRequested(DeviceConfigState configState, DeviceRuntimeState runtimeState, IOutputService? outputService)
  {
    // Both overloads build the same kind of OutputConfig from identity, address, type and method,
    // so preferences opens the same device detail whichever source the request came from.
    OpenDeviceDetailInPreferences(new OutputConfig {
      DeviceId = configState.DeviceId,
      DeviceName = configState.DisplayName,
      Address = configState.Address,
      Type = configState.Type,
      Method = configState.Method
    });
  }

  private void HandleFirmwareRequested(string host)
  {
    // Nothing happens when no preferences view is attached.
    _preferencesViewModelView?.NavigateToDeviceFirmware(host);
  }

  private void HandleDeviceEditRequested(ResolvedDevice device)
  {
    OpenDeviceDetailInPreferences(new OutputConfig {
      DeviceId = device.DeviceId,
      DeviceName = device.DisplayName,
      Address = device.Address,
      Type = device.DeviceType,
      Method = device.OutputMethod
    });
  }

  private bool HasFirmwareUpdateRunning(string hostKey)
  {
    // With no tracker or no record for the host, this counts as not running.
    // The DinPixie V2 / firmware types are out of the build: no DinPixie firmware update can run.
    return false;
  }

  private void OnAudioStateChanged(Unit _)
  {
    RefreshAudioState();
  }

  private void UpdateAudioMapNote()
  {
    AudioMapNote = SelectedAudioMapBlockReason();
  }

  private bool CanChangeFadersForAttributes(ShowState _)
  {
    // Each guard below refuses the change: the faders tab must be active, at least one fixture
    // must be selected, and no RGB interaction may be in progress. A null view model or RGB
    // manager counts as not interacting because of the == true comparison.
    if (TabSelectedIndex != (int)TabsType.Faders)
    {
      return false;
    }
    if (!FixturesViewModel.SelectedFixtures.Any())
    {
      return false;
    }
    if (FaderAttributeViewModel?.RgbManager?.IsInteracting == true)
    {
      return false;
    }
    // The fader view model has no RGB dropper any more, so no dropper can be tracking a colour.
    return true;
  }

  private void ChangeFadersForAttributes(ShowState _)
  {
    CommandExecutor.ExecuteCommand(ChangeFadersForAttributesViewModelCommand);
  }

  private void RefreshTabsFromRalbenorState(ShowState _)
  {
    this.RaisePropertyChanged(nameof(IsOscillatorEnabled));
    this.RaisePropertyChanged(nameof(IsAudioEnabled));
    this.RaisePropertyChanged(nameof(IsMidiEnabled));
    this.RaisePropertyChanged(nameof(IsVstEnabled));
  }

  private void RefreshOverrideTracking(Unit _)
  {
    this.RaisePropertyChanged(nameof(IsOscillatorLiveOverride));
    this.RaisePropertyChanged(nameof(IsAudioLiveOverride));
    this.RaisePropertyChanged(nameof(IsMidiLiveOverride));
    this.RaisePropertyChanged(nameof(IsVstLiveOverride));
  }

  private void SelectThirdTab()
  {
    // Index 2 is the third tab, counted from zero. The task is not awaited and cannot be
    // cancelled.
    Utils.Utils.FireAndForget(SelectTabAsync(2, CancellationToken.None));
  }

  private void OnOscillationFuncChanged(OscillationFunc func)
  {
    // Stores the enum as its int value and raises OscillationType only when that value differs.
    this.RaiseAndSetIfChanged(ref _oscillationType, (int)func, nameof(OscillationType));
  }

  private void HandleOnFixtureFunctionValueChanged(int obj)
  {
    CharacteriseFaders();
  }

  private void OnFixtureRepositoryChangeOnControlLoop(FixtureStoreDiff diff)
  {
    // Only group ids are copied into immutable arrays, so a change posted for later still sees the
    // contents taken from this diff.
    var change = new FixtureStoreChange {
      AddedGroups = diff.AddedGroups.Select(g => g.Id).ToImmutableArray(),
      RemovedGroups = diff.RemovedGroups.Select(g => g.Id).ToImmutableArray(),
      UpdatedGroups = diff.UpdatedGroups.Select(g => g.Id).ToImmutableArray(),
    };
    // On the UI thread the change is applied at once. Otherwise it is queued, and it runs after
    // this method has returned.
    if (Dispatcher.UIThread.CheckAccess()) {
      ApplyStoreGroupChange(change);
    }
    else {
      Dispatcher.UIThread.Post(() => ApplyStoreGroupChange(change));
    }
  }

  private void HandleAudioConfigState(AudioConfig audioConfig)
  {
    // Without an audio control the new config is not stored anywhere by this handler.
    if (AudioControl != null)
    {
      AudioControl.AudioConfig = audioConfig;
    }
  }

  private void HandleMidiConfigSwap(MidiConfig midiConfig)
  {
    // Without a MIDI service the new config is not stored anywhere by this handler.
    if (MidiService != null)
    {
      MidiService.MidiConfig = midiConfig;
    }
  }

  private void HandleLoggerConfigurationChanged(bool obj)
  {
    // Both logger events, a change or a removal, re-run the same command that reapplies the output
    // device logger.
    CommandExecutor.ExecuteCommand(SetOutputDeviceLoggerToOutputServiceCommand);
  }

  private void HandleLoggerConfigurationWasRemoved(string obj)
  {
    CommandExecutor.ExecuteCommand(SetOutputDeviceLoggerToOutputServiceCommand);
  }

  private void MidiLearnButtonCommand_Execute(bool isEnabled)
  {
    CommandExecutor.ExecuteCommand(MidiLearnCommand, isEnabled);
  }

  private Task RunOnBeatGridChecks(CancellationToken cancellationToken)
  {
    // The beat increment is handed to the background work service instead of running on the
    // calling thread.
    return Services.BackgroundWork.Run(() => TempoCalculator.AddOneBeat());
  }

  private FixturePresenter? FindPresenter(Guid id)
  {
    // An unknown id returns null instead of throwing.
    return _fixturePresenterCache.Presenters.GetValueOrDefault(id);
  }

  private void OnStartupCompleted(Task _)
  {
    // A failure while restoring mappings is logged and swallowed, so the server start below still
    // runs.
    try {
      App.ServiceProvider.GetRequiredService<RemoteControlStartupInitializer>().RestoreMappings();
    }
    catch (Exception ex) {
      ClaudeDebugLog.Write($"[RemoteCtrlInit] RestoreMappings threw {ex.GetType().Name}: {ex.Message}");
    }
    // Server initialisation is scheduled on the main-thread scheduler instead of running on the
    // thread that completed the startup task.
    Observable.Start(InitializeRemoteCtrlServer, RxApp.MainThreadScheduler);
  }

  private void OnRemoteControlServerRequested(Unit _)
  {
    // The same initialisation that runs at startup runs again whenever the server is requested.
    InitializeRemoteCtrlServer();
  }
}
