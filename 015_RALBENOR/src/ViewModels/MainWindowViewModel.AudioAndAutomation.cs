/*
 * Keeps the header sound sliders (level, attack, release, band) in step with the selected faders,
 * and writes slider edits back as one undoable batch of SetFaderAudioBinding records. Fader rows
 * are refreshed from the config store's ShowState whenever state, settings or route changes come
 * in. Selected automation knobs, buttons and faders become learn targets for the MIDI learn
 * service while AutomationLearning is on. Subscriptions are made in an early and a deferred phase
 * and are disposed with the view model's Disposables. Two flags guard reentrancy:
 * _isResettingAutomationButtons for bulk deselection and _isLoadingSoundFromFader for slider
 * loads.
 */
#region

using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Diagnostics;
using Splat;
using RALBENOR.Audio;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Midi;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Output;
using RALBENOR.Models;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;

#endregion

namespace RALBENOR.ViewModels;

public partial class MainWindowViewModel: RalbenorBaseViewModel, IMainWindowViewModel
{
    public void AddMidiControl(IBankViewModel bank, IProgramViewModel program) { }

    public void ClearProgramsAutomation() { }

    /// <summary>
    /// Registers a knob under its name. The name becomes the learn target's name, seeds its id
    /// through GuidHelper.FromString and picks its control path. Only knobs registered before
    /// SetupAutomationButtonsSelectionHandling runs get a selection subscription.
    /// </summary>
    public void AddMidiControl(string name, RalbenorKnob knob)
    {
        Guard.IsNotNull(name);
        Guard.IsNotNull(knob);
        _midiControls.Add(name, knob);
    }

    /// <summary>
    /// Joins the two names with an arrow, so bank "A" and program "Intro" give "A-&gt;Intro".
    /// </summary>
    public string GetMidiControlName(IBankViewModel bank, IProgramViewModel program)
    {
        Guard.IsNotNull(bank);
        Guard.IsNotNull(program);
        return bank.Name + "->" + program.Name;
    }

    /// <summary>
    /// Sets one audio binding property on the selected faders of the loaded show
    /// and reports the change to analytics.
    /// </summary>
    public void ApplyAudioToSelectedFaders(string property, double value)
    {
        // Null when no show is loaded or it has no fader list. An empty selection still runs on,
        // changes nothing and is still reported to analytics.
        List<IFaderViewModel>? selected = ShowManager?.LoadedShow?.Faders?.Where(f => f.IsSelected).ToList();
        if (selected == null)
        {
            return;
        }

        // Counts selected faders without a virtual dimmer fixture whose audio mapping is blocked.
        // Only a positive SoundLevel counts them, because those are the faders the block check
        // below skips; setting the level to zero never skips. Example: 3 selected, 2 without a
        // dimmer of which 1 is blocked, value 40 gives 1.
        int skippedForOtherSelected =
            property == nameof(SoundLevel) && value > 0
                ? selected.Count(f => !f.VirtualDimmerFixtureId.HasValue && f.MapBlockedBy(LiveAutomationKind.Audio).IsBlocked)
                : 0;

        if (property == nameof(SoundLevel))
        {
            // The cast truncates toward zero, so a slider value of 40.7 is applied as 40.
            ApplySoundLevelToSelectedFaders(selected, property, (int)value);
            // When every selected fader was skipped, the header is reloaded from the faders, so
            // the sliders show their real levels instead of the rejected value. The
            // greater-than-zero test keeps an empty selection, where 0 equals 0, from triggering
            // this.
            if (skippedForOtherSelected > 0 && skippedForOtherSelected == selected.Count)
            {
                ReloadSoundLevelControlAction();
            }

            // With several faders selected and some skipped, the note is the localized skip
            // message formatted with the count. Otherwise it is the block reason of the single
            // selected fader, or null.
            AudioMapNote = selected.Count > 1 && skippedForOtherSelected > 0
                ? string.Format(Localization.FindLocalizedStringOrReturnTheKey("Audio_MapsSkipped"),
                    skippedForOtherSelected)
                : SelectedAudioMapBlockReason();
        }
        else if (property is nameof(SoundAttack) or nameof(SoundRelease) or nameof(SoundBandIndex))
        {
            // Attack, release and band take the same path but have no block check and no note
            // update. Any other property name changes nothing but is still tracked below.
            ApplySoundLevelToSelectedFaders(selected, property, (int)value);
        }

        // Sent for every call that gets past the null check, including calls that changed nothing.
        TrackEvent(AnalyticsEvents.AudioTriggerConfigured, "automation",
            new Dictionary<string, object?> { ["property"] = property, ["value"] = value },
            "audio:" + property);
    }

    /// <summary>
    /// Records one SetFaderAudioBinding edit per changed fader (a single undo step
    /// for the batch) and refreshes the faders from the ShowState.
    /// </summary>
    private void ApplySoundLevelToSelectedFaders(List<IFaderViewModel> faders, string property, int value)
    {
        // Collects one record per fader whose value really changes, so the whole selection becomes
        // a single dispatched bundle.
        List<SetFaderAudioBinding> changes = new List<SetFaderAudioBinding>();
        foreach (IFaderViewModel fader in faders)
        {
            // Faders with a virtual dimmer fixture take the value directly on the view model. They
            // produce no record and skip the block check, so a batch made only of such faders
            // returns at the empty check without a dispatch or a refresh.
            if (fader.VirtualDimmerFixtureId.HasValue)
            {
                switch (property)
                {
                    case nameof(SoundLevel):
                        fader.SoundLevel = value;
                        break;

                    case nameof(SoundAttack):
                        fader.SoundAttack = value;
                        break;

                    case nameof(SoundRelease):
                        fader.SoundRelease = value;
                        break;

                    case nameof(SoundBandIndex):
                        fader.BandIndex = value;
                        break;
                }

                continue;
            }

            // The binding record carries all four values, so the current ones are copied and only
            // the edited one is replaced. Example: level 50 and attack 10, with attack edited to
            // 20, records level 50, attack 20 and the unchanged release and band.
            int currentLevel = fader.SoundLevel;
            int currentAttack = fader.SoundAttack;
            int currentRelease = fader.SoundRelease;
            int currentBand = fader.BandIndex;
            switch (property)
            {
                case nameof(SoundLevel):
                    // An unchanged value adds no record. A level above zero on a fader whose audio
                    // mapping is blocked is skipped too, while a level of zero always passes.
                    if (currentLevel == value)
                    {
                        continue;
                    }

                    if (value > 0 && fader.MapBlockedBy(LiveAutomationKind.Audio).IsBlocked)
                    {
                        continue;
                    }

                    currentLevel = value;
                    break;

                case nameof(SoundAttack):
                    if (currentAttack == value)
                    {
                        continue;
                    }

                    currentAttack = value;
                    break;

                case nameof(SoundRelease):
                    if (currentRelease == value)
                    {
                        continue;
                    }

                    currentRelease = value;
                    break;

                case nameof(SoundBandIndex):
                    if (currentBand == value)
                    {
                        continue;
                    }

                    currentBand = value;
                    break;
            }

            changes.Add(new SetFaderAudioBinding(
                fader.Id,
                currentLevel,
                currentAttack,
                currentRelease,
                currentBand));
        }

        if (changes.Count == 0)
        {
            return;
        }

        IUndoableDispatch undoable = Services.UndoableDispatch;
        // The key joins the sorted ids of every fader passed in, not only the changed ones, plus
        // the property. The same selection and property therefore give the same key whatever order
        // the faders arrive in.
        EditGestureKey gestureKey = EditGestureKey.For(undoable,
            string.Join(",",
                faders.Select(f => f.Id).OrderBy(g => g)), property);
        // One bundle labelled "Audio " plus the property name goes through the undoable dispatch
        // for the whole batch.
        AudioMapEditBundle.Set("Audio " + property, changes, gestureKey)
            .SendAsUndoable(undoable, Services.Dispatcher);

        // The rows are reloaded after the dispatch, from the store's current state and fixture
        // list. A missing store passes a null state.
        ShowState? appState = _configStore?.Current;
        FaderRefresh.FromShowState(faders, appState, _fixtureStore.Current.Fixtures);
    }

    private void FaderSettingsHandler(object? sender, EventArgs eventArgs)
    {
        // Reloads the rows and the header first. Then it raises change notifications for the
        // enabled and live-override flags of all four automation kinds, so bindings read them
        // again.
        RefreshFadersFromShowState();
        ReloadSoundLevelControlAction();
        this.RaisePropertyChanged(nameof(IsOscillatorEnabled));
        this.RaisePropertyChanged(nameof(IsAudioEnabled));
        this.RaisePropertyChanged(nameof(IsMidiEnabled));
        this.RaisePropertyChanged(nameof(IsVstEnabled));
        this.RaisePropertyChanged(nameof(IsOscillatorLiveOverride));
        this.RaisePropertyChanged(nameof(IsAudioLiveOverride));
        this.RaisePropertyChanged(nameof(IsMidiLiveOverride));
        this.RaisePropertyChanged(nameof(IsVstLiveOverride));
    }

    [MemberNotNull(nameof(AudioControl))]
    private void SetupAudioControl()
    {
        try
        {
            // If Preferences is null, or reading Services.AudioControl throws, the error is logged
            // and an AudioControl with a default AudioConfig is used. AudioControl is therefore
            // set on every path, as MemberNotNull declares.
            Guard.IsNotNull(Preferences);
            AudioControl = Services.AudioControl;
        }
        catch (Exception e)
        {
            UiLogger.LogException(e);
            AudioControl = new AudioControl(new AudioConfig());
        }
    }

    private void SubscribeForLicenseChanged(LicenseTier licenseTier)
    {
        // A license tier change re-runs the MIDI subscription update and the license policy log,
        // then notifies the devices page.
        CommandExecutor.ExecuteCommand(UpdateMidiSubscriptionsCommand);
        CommandExecutor.ExecuteCommand(LogLicensePolicyCommand);
        DevicesPageViewModel.LicenseChanged();
    }

    private void SubscribeForPropertiesEarly()
    {
        UiLogger.LogInfo("MainWindowViewModel->SubscribeForPropertiesEarly");
        // SetupAutomationButtonsSelectionHandling runs last and only subscribes to controls
        // already in the two dictionaries.
        SubscribeForAutomationLearning();
        SubscribeForLastMidiReceivedChanged();
        SubscribeForFixtureSelection();
        SetupAutomationButtonsSelectionHandling();
    }

    private void SubscribeForPropertiesDeferred()
    {
        UiLogger.LogInfo("MainWindowViewModel->SubscribeForPropertiesDeferred");
        SubscribeSelectedMidiProviderChanged();
    }

    private void SubscribeForLastMidiReceivedChanged()
    {
        // Each captured mapping clears the control selection, refreshes the rows and reloads
        // routes on the main thread.
        _midiLearnService.MidiMappingCaptured.ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => UpdateAutomationRoutesAction())
            .DisposeWith(Disposables);
        // The MIDI tab's Clear follows each arm and disarm (learning turned on or off arms or disarms).
        _midiLearnService.IsLearningChanged.ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(HasArmedMidiTargetToClear)))
            .DisposeWith(Disposables);
    }

    private void UpdateAutomationRoutesAction()
    {
        // Deselecting first runs under the reentrancy flag, so the selection handlers stay quiet.
        // Routes are reloaded last, after the rows.
        ResetAutomationButtonsStates();
        RefreshFadersFromShowState();
        CommandExecutor.ExecuteCommand(ReloadAutomationRoutesCommand);
    }

    #region midi automation route state synchronization

    private void ResetAutomationButtonsStates()
    {
        // _isResettingAutomationButtons is a reentrancy flag. Clearing IsSelected raises the selection handlers, which return
        // early while it is set so a reset does not run SelectAutomationRoutesCommand or restart
        // learning for every control.
        if (_isResettingAutomationButtons)
        {
            return;
        }

        // The finally block clears the flag even if a setter throws. Otherwise every later
        // selection change would be ignored.
        _isResettingAutomationButtons = true;
        try
        {
            foreach (RalbenorKnob knob in _midiControls.Values)
            {
                // Null entries are skipped in both dictionaries.
                if (knob != null)
                {
                    knob.IsSelected = false;
                }
            }

            foreach (RalbenorButton button in _midiButtons.Values)
            {
                if (button != null)
                {
                    button.IsSelected = false;
                }
            }
        }
        finally
        {
            _isResettingAutomationButtons = false;
        }
    }

    /// <summary>
    /// Applies the reported fader states to the matching fader rows and reloads
    /// the sound header controls.
    /// </summary>
    private void OnFaderStatesUpdated(IReadOnlyList<FaderState> faderStates)
    {
        // Before the presenter cache exists, nothing happens, not even the header reload.
        if (_fixturePresenterCache == null)
        {
            return;
        }

        // Indexed by id, so a duplicate id keeps the last state. Rows with no matching state are
        // left as they are.
        Dictionary<Guid, FaderState> byId = new Dictionary<Guid, FaderState>(faderStates.Count);
        foreach (FaderState fader in faderStates)
        {
            byId[fader.Id] = fader;
        }

        foreach (IFaderViewModel row in _fixturePresenterCache.AllFaders)
        {
            if (byId.TryGetValue(row.Id, out FaderState? fader))
            {
                row.RefreshBindings(fader);
            }
        }

        ReloadSoundLevelControlAction();
    }

    /// <summary>
    /// Re-reads the changed faders from the current state, refreshes their rows and
    /// reloads the sound header controls.
    /// </summary>
    private void OnFaderStatesRefreshed(IReadOnlySet<Guid> changedIds)
    {
        if (_fixturePresenterCache == null)
        {
            return;
        }

        // State is read from the store rather than carried by the event. A row whose fader is
        // missing from the state is not rebound, but it is still notified.
        ShowState? state = _configStore?.Current;

        foreach (IFaderViewModel row in _fixturePresenterCache.AllFaders)
        {
            if (!changedIds.Contains(row.Id))
            {
                continue;
            }

            FaderState? fader = state?.GetFader(row.Id);
            if (fader != null)
            {
                row.RefreshBindings(fader);
            }

            row.NotifyEffectiveBindingsChanged();
        }

        ReloadSoundLevelControlAction();
    }

    public string? AudioMapNote
    {
        get => _audioMapNote;
        private set => this.RaiseAndSetIfChanged(ref _audioMapNote, value);
    }

    /// <summary>
    /// The audio mapping block reason of the single selected fader, or null.
    /// </summary>
    private string? SelectedAudioMapBlockReason()
        => SoleSelectedFader(FixturesViewModel?.SelectedFaders)
            ?.MapBlockedReason(LiveAutomationKind.Audio);

    /// <summary>Exactly one selected fader, or null; bounded - never materializes a selection.</summary>
    private static IFaderViewModel? SoleSelectedFader(IEnumerable<IFaderViewModel>? selected)
    {
        // Taking two is enough to tell one from many: three selected yield two picked and null,
        // and none selected yields null.
        List<IFaderViewModel>? picked = selected?.Take(2).ToList();
        return picked is { Count: 1 } ? picked[0] : null;
    }

    /// <summary>
    /// Follows the render state of the single selected fader so the audio map note
    /// is refreshed whenever that fader's render state is applied.
    /// </summary>
    private void SetSelectedSoundAutomation(IEnumerable<IFaderViewModel>? selected)
    {
        IFaderViewModel? fader = SoleSelectedFader(selected);
        // Zero or several selected faders clear the hook, which detaches the previous fader's
        // handler.
        if (fader == null)
        {
            _audioMapNoteFaderHook.Disposable = null;
            return;
        }

        // Assigning the new disposable to _audioMapNoteFaderHook disposes the previous one, so only one fader at a
        // time has RefreshAudioMapNote attached.
        fader.RenderStateApplied += RefreshAudioMapNote;
        // The lambda captures this fader, so disposal unhooks the same instance that was hooked.
        _audioMapNoteFaderHook.Disposable = Disposable.Create(() => fader.RenderStateApplied -= RefreshAudioMapNote);
    }

    /// <summary>Re-elaborate on the UI thread.</summary>
    private void RefreshAudioMapNote()
    {
        // Runs inline on the UI thread and posts otherwise, so the bound AudioMapNote is only set
        // on the UI thread.
        Dispatcher ui = Dispatcher.UIThread;
        if (ui.CheckAccess())
        {
            AudioMapNote = SelectedAudioMapBlockReason();
            return;
        }

        ui.Post(() => AudioMapNote = SelectedAudioMapBlockReason());
    }

    /// <summary>
    /// Loads the header sliders from the first selected fader of the loaded show.
    /// </summary>
    private void ReloadSoundLevelControlAction()
    {
        // Takes the first selected fader in the loaded show's list order. The note uses the single
        // selected fader from FixturesViewModel instead.
        IFaderViewModel? fader = ShowManager?.LoadedShow?.Faders?.FirstOrDefault(f => f.IsSelected);
        BindSoundHeaderIntake(fader);
    }

    /// <summary>
    /// Updates the audio map note and shows the given fader's sound values in the
    /// header sliders.
    /// </summary>
    private void BindSoundHeaderIntake(IFaderViewModel? fader)
    {
        // The note is updated before the null check, so it follows the selection even when no
        // fader is given.
        AudioMapNote = SelectedAudioMapBlockReason();

        if (fader == null)
        {
            return;
        }

        // _isLoadingSoundFromFader marks that the sliders are being loaded from a fader, so writes to the Sound
        // properties during the load can be told apart from user edits. Finally resets it even on
        // failure.
        _isLoadingSoundFromFader = true;
        try
        {
            // Level shows the effective level, while attack, release and band show the stored
            // values.
            SoundLevel = fader.EffectiveSoundLevel;
            SoundAttack = fader.SoundAttack;
            SoundRelease = fader.SoundRelease;
            SoundBandIndex = fader.BandIndex;
        }
        finally
        {
            _isLoadingSoundFromFader = false;
        }
    }

    private void RefreshFadersFromShowState()
    {
        IFixturePresenterCache? cache = _fixturePresenterCache;
        if (cache == null)
        {
            return;
        }

        ShowState? appState = _configStore?.Current;

        // Refreshes every fader row in the cache, not only the selected ones.
        FaderRefresh.FromShowState(cache.AllFaders, appState, _fixtureStore.Current.Fixtures);
    }

    private void SetupAutomationButtonsSelectionHandling()
    {
        // WhenAnyValue emits the current value on subscription, so each control's handler runs
        // once at setup and executes SelectAutomationRoutesCommand.
        foreach (KeyValuePair<string, RalbenorKnob> item in _midiControls)
        {
            // The type pattern also drops null entries.
            if (item.Value is not RalbenorKnob knob)
            {
                continue;
            }

            // A per-iteration copy of the key, captured by the handler.
            string key = item.Key;
            knob.WhenAnyValue(o => o.IsSelected)
                .Subscribe(v => HandleAutomationControlIsSelectedChanged(key, knob, v))
                .DisposeWith(Disposables);
        }

        foreach (KeyValuePair<string, RalbenorButton> item in _midiButtons)
        {
            if (item.Value is not RalbenorButton btn)
            {
                continue;
            }

            string key = item.Key;
            btn.WhenAnyValue(o => o.IsSelected)
                .Subscribe(v => HandleAutomationControlIsSelectedChanged(key, btn, v))
                .DisposeWith(Disposables);
        }
    }

    private void HandleAutomationControlIsSelectedChanged(string key, RalbenorButton button, bool value)
    {
        // Ignored during a bulk reset. Otherwise any selection change, on or off, reselects routes
        // and, while learning, restarts learning with the current set.
        if (_isResettingAutomationButtons)
        {
            return;
        }

        CommandExecutor.ExecuteCommand(SelectAutomationRoutesCommand);

        if (AutomationLearning)
        {
            ReinitializeAutomationLearning();
        }
    }

    private void HandleAutomationControlIsSelectedChanged(string key, RalbenorKnob knob, bool value)
    {
        // Same rule as the button overload.
        if (_isResettingAutomationButtons)
        {
            return;
        }

        CommandExecutor.ExecuteCommand(SelectAutomationRoutesCommand);

        if (AutomationLearning)
        {
            ReinitializeAutomationLearning();
        }
    }

    private void ReinitializeAutomationLearning()
    {
        IMidiLearnService learnService = _midiLearnService;
        LearnTarget[] knobs = GetSelectedAutomationControlsKnobs();
        LearnTarget[] buttons = GetSelectedAutomationControls();
        // Knob targets come before button targets.
        LearnTarget[] combined = knobs.Concat(buttons).ToArray();
        // An empty selection makes no BeginLearn call.
        if (combined.Length > 0)
        {
            learnService.BeginLearn(combined);
        }
    }

    private LearnTarget[] GetSelectedAutomationControls()
    {
        List<LearnTarget> items = new List<LearnTarget>();
        foreach (KeyValuePair<string, RalbenorButton> item in _midiButtons)
        {
            if (item.Value is not { IsSelected: true })
            {
                continue;
            }

            string name = item.Key;
            // The id comes from GuidHelper.FromString of the control name. Buttons use navigation
            // paths and knobs use control paths, both with global scope.
            items.Add(new LearnTarget(GuidHelper.FromString(name), name, GetNavigationPath(name),
                AutomationScope.Global, AutomatableKind.Button));
        }

        return items.ToArray();
    }

    private LearnTarget[] GetSelectedAutomationControlsKnobs()
    {
        List<LearnTarget> items = new List<LearnTarget>();
        foreach (KeyValuePair<string, RalbenorKnob> item in _midiControls)
        {
            if (item.Value is not { IsSelected: true })
            {
                continue;
            }

            string name = item.Key;
            items.Add(new LearnTarget(GuidHelper.FromString(name), name, GetControlPath(name),
                AutomationScope.Global, AutomatableKind.Knob));
        }

        return items.ToArray();
    }

    private static string GetNavigationPath(string name)
    {
        return NavigationAutomationTargets.PathFor(name);
    }

    private static string GetControlPath(string name)
    {
        // Known knob names map to a sub-path, for example "OscPhase" to "Controls/Oscillator". Any
        // other name, including SoundBandIndex and fader mapping names, falls back to "Controls".
        switch (name)
        {
            case "MasterLevel":
            case "MasterSpeed":
                return "Controls/Master";

            case nameof(SoundLevel):
            case nameof(SoundAttack):
            case nameof(SoundRelease):
                return "Controls/Audio";

            case "OscShape":
            case "OscChase":
            case "OscPhase":
            case "OscAmount":
                return "Controls/Oscillator";

            case "BankFade1":
                return "Controls/Banks";

            default:
                return "Controls";
        }
    }

    #region Learn

    private static LearnTarget[] GetSelectedFaders(IEnumerable<IFaderViewModel> faders)
    {
        // Fader targets use the fader's id and mapping name, with fader scope.
        return faders.Select(f => new LearnTarget(f.Id, f.MappingName,
            GetControlPath(f.MappingName),
            AutomationScope.Fader, AutomatableKind.Fader)).ToArray();
    }

    private void SubscribeSelectedMidiProviderChanged()
    {
        UiLogger.LogInfo("MainWindowViewModel->SubscribeSelectedMidiProviderChanged");
        // Every non-null provider, including the one current at subscription, runs
        // ChangeMidiServiceCommand. A null provider is ignored.
        PreferencesViewModel.SettingsViewModel.WhenAnyValue(o => o.SelectedMidiProvider).Subscribe(x =>
        {
            if (x != null)
            {
                CommandExecutor.ExecuteCommand(ChangeMidiServiceCommand);
            }
        }).DisposeWith(Disposables);
    }

    /// <summary>
    /// Subscribes to automation learning changes to enable or disable MIDI learning accordingly.
    /// </summary>
    private void SubscribeForAutomationLearning()
    {
        // The initial value is emitted too, so at setup the handler runs once with the current
        // AutomationLearning value.
        this.WhenAnyValue(o => o.AutomationLearning).Subscribe(SubscribeForAutomationLearning_OnAutomationLearningChanged)
            .DisposeWith(Disposables);
    }

    private void SubscribeForAutomationLearning_OnAutomationLearningChanged(bool x)
    {
        // MIDI learn on the service is only set when a service exists.
        IMidiService? midiService = MidiService;
        if (midiService != null)
        {
            midiService.MidiLearn = x;
        }

        SetFadersGridVisibility();

        FaderAttributeViewModel.SetMidiMappingActive(x);

        if (x)
        {
            // Learning starts with the selected faders only. Knobs and buttons join later through
            // ReinitializeAutomationLearning when their selection changes.
            LearnTarget[] targets = GetSelectedFaders(FixturesViewModel.SelectedFaders);
            _midiLearnService.BeginLearn(targets);
            CommandExecutor.ExecuteCommand(ReloadAutomationRoutesCommand);
            CommandExecutor.ExecuteCommand(SetControlsForAutomationLearningCommand);
        }
        else
        {
            // Turning learning off cancels the session, reloads routes and updates the route
            // state.
            _midiLearnService.CancelLearn();
            CommandExecutor.ExecuteCommand(ReloadAutomationRoutesCommand);
            CommandExecutor.ExecuteCommand(UpdateAutomationRoutesStateCommand);
        }
    }

    #endregion

    /// <summary>
    /// Subscribes to changes in selected fixtures to update fader selection accordingly.
    /// </summary>
    private void SubscribeForFixtureSelection()
    {
        FixturesViewModel
            .WhenAnyValue(o => o.SelectedFixtures)
            .Subscribe(SubscribeForFixtureSelection_OnSelectedFixturesChanged)
            .DisposeWith(Disposables);

        FixturesViewModel
            .WhenAnyValue(o => o.SelectedFaders)
            .Subscribe(SubscribeForFixtureSelection_OnSelectedFadersChanged)
            .DisposeWith(Disposables);

        // _audioMapNoteFaderHook is tied to the view model's lifetime so the last fader's RenderStateApplied handler
        // is removed on disposal.
        _audioMapNoteFaderHook.DisposeWith(Disposables);

        // Without a config store, none of the state subscriptions are made.
        if (_configStore != null)
        {
            // Throttle waits for 50 ms without changes on Services.Schedulers.Time and passes on
            // only the last state. The state is then filtered by CanChangeFadersForAttributes on
            // the main thread.
            _configStore.StateChanged
                .Throttle(TimeSpan.FromMilliseconds(50), Services.Schedulers.Time)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(CanChangeFadersForAttributes)
                .Subscribe(ChangeFadersForAttributes).DisposeWith(Disposables);

            // Tab refresh is not throttled and runs for every state change.
            _configStore.StateChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(RefreshTabsFromRalbenorState)
                .DisposeWith(Disposables);

            LiveOverride.Changes(_configStore, Services.ModeService)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(RefreshOverrideTracking)
                .DisposeWith(Disposables);
        }
    }

    private void SubscribeForFixtureSelection_OnSelectedFadersChanged(IEnumerable<IFaderViewModel> faders)
    {
        // While learning, each fader selection change starts learning again with the newly
        // selected faders.
        if (AutomationLearning)
        {
            LearnTarget[] targets = GetSelectedFaders(faders);
            _midiLearnService.BeginLearn(targets);
        }
        SetSelectedSoundAutomation(faders);
        // The header loads from the first fader of the new selection, while the note comes from
        // the sole selected fader.
        BindSoundHeaderIntake(faders?.FirstOrDefault());

        CommandExecutor.ExecuteCommand(SetControlsForAutomationLearningCommand);
        CommandExecutor.ExecuteCommand(SelectAutomationRoutesCommand);
    }

    private void SubscribeForFixtureSelection_OnSelectedFixturesChanged(IEnumerable<FixturePresenter>? fixtures)
    {
       // A fixture selection change only rebuilds the fader attributes view.
       CommandExecutor.ExecuteCommand(ChangeFadersForAttributesViewModelCommand);
    }

    public ICommand ChangeMidiServiceCommand => _changeMidiServiceCommand;

    #endregion
}
