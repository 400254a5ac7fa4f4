/*
 * Sets up the preferences view model's reactive wiring. The debug-output flag is copied into the
 * app settings and the logger. Six footswitch actions, one per gesture on channels 0 and 1, write
 * a timestamped localized message to the UI. Footswitch and MIDI timing values are throttled
 * before they reach the settings and the MIDI click converters. The output device table comes from
 * a left join of device configs and runtime states, and the page's commands are created here.
 * Every subscription and the table are added to Disposables, so they live exactly as long as that
 * composite.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using RALBENOR.Data;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Output;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.Models;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Extensions;
using RALBENOR.Utils.Models;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Dialogs.Preferences;
using RalvoVo.Contracts;
using ReactiveUI;

namespace RALBENOR.Dialogs;

public sealed partial class PreferencesModelView : RalbenorBaseViewModel, IPreferencesModelView, IDebuggingOptionsViewModel
{
    /// <summary>
    /// WhenAnyValue emits the current value as soon as it is subscribed, so both subscriptions
    /// write AppSettings and the logger flag at once and again on every change. The first runs
    /// through the main thread scheduler; the second runs synchronously on whichever thread raised
    /// the property change.
    /// </summary>
    private void BuildOutputTable()
    {
        this.WhenAnyValue(o => o.OutputDebugActive)
            .Where(_ => true)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x =>
            {
                AppSettings.OutputDebugActive = x;
                UiLogger.LogDeviceInteropEnabled = x;
                UiLogger.LogDeviceInteropEnabled = x;
            })
            .AddToCompositeDisposable(Disposables);

        this.WhenAnyValue(o => o.OutputDebugActive)
            .Subscribe(OnOutputDebugActiveChanged)
            .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Copies the debug-output flag into the persisted settings and into the logger's device
    /// interop switch, so both follow the checkbox.
    /// </summary>
    private void OnOutputDebugActiveChanged(bool x)
    {
        AppSettings.OutputDebugActive = x;
        UiLogger.LogDeviceInteropEnabled = x;
        UiLogger.LogDeviceInteropEnabled = x;
        // The output hub's own logger (RalbenorOutput.OutputHub) is nowhere in this version.
    }

    /// <summary>
    /// Resolves the key through localization, which falls back to the key itself. It then prefixes
    /// the text with the current UTC time converted to local time, down to milliseconds, in
    /// year.month.day hours:minutes:seconds.fff form followed by a space.
    /// </summary>
    private string GetFootswitchActionMessage(string clickFootswitchToTestMessage)
    {
        var internalMessage = FindLocalizedStringOrReturnTheKey(clickFootswitchToTestMessage);
        var now = TimingProvider.GetNowUtc().ToLocalTime();
        return $"{now:yyyy.MM.dd HH:mm:ss.fff} {internalMessage}";
    }

    /// <summary>
    /// The six actions registered with the footswitch service, one per gesture (single, double,
    /// click-and-hold) on each of the two channels, held as fields of the view model.
    /// </summary>
    private IFootswitchAction _actionSingleClickA;
    private IFootswitchAction _actionDoubleClickA;
    private IFootswitchAction _actionClickAndHoldA;
    private IFootswitchAction _actionSingleClickB;
    private IFootswitchAction _actionDoubleClickB;
    private IFootswitchAction _actionClickAndHoldB;

    private void BuildInputCommands()
    {
        // Channel indices 0 and 1 identify footswitch A and B (the per-channel config view model,
        // FootswitchConfigViewModel, is another version's and stays out of the build).
        var aDeviceId = 0;
        // The message and its timestamp are built on the thread that runs the action, before
        // marshalling. The time shown is therefore when the press was handled, not when the UI
        // thread got to the assignment. The action's cancellation token is passed on to the UI
        // dispatch.
        _actionSingleClickA = new FootswitchFuncAction(_ =>
        {
            var message = GetFootswitchActionMessage(ClickOnFootswitchKey);
            return TimingProvider.ExecuteInUIThreadAsync(() => FootswitchAMessage = message, _);
        });
        // Channel index 0 is footswitch A; the double-click and click-and-hold actions below
        // register on the same index.
        OutputService.FootswitchService.AddSingleClickAction(aDeviceId, _actionSingleClickA);

        _actionDoubleClickA = new FootswitchFuncAction(_ =>
        {
            var message = GetFootswitchActionMessage(ClickOnFootswitchKey);
            return TimingProvider.ExecuteInUIThreadAsync(() => FootswitchAMessage = message, _);
        });
        OutputService.FootswitchService.AddDoubleClickAction(aDeviceId, _actionDoubleClickA);
        _actionClickAndHoldA = new FootswitchFuncAction(_ =>
        {
            var message = GetFootswitchActionMessage(ClickOnFootswitchKey);
            return TimingProvider.ExecuteInUIThreadAsync(() => FootswitchAMessage = message, _);
        });

        OutputService.FootswitchService.AddClickAndHoldAction(aDeviceId, _actionClickAndHoldA);

        // Channel 1 mirrors channel A but writes FootswitchBMessage. All three gestures show the
        // same localized text, so a tester sees each press only through the changing timestamp.
        var bDeviceId = 1;
        _actionSingleClickB = new FootswitchFuncAction(_ =>
            {
                var message = GetFootswitchActionMessage(ClickOnFootswitchKey);
                return TimingProvider.ExecuteInUIThreadAsync(() => FootswitchBMessage = message, _);
            }
        );
        OutputService.FootswitchService.AddSingleClickAction(bDeviceId, _actionSingleClickB);
        _actionDoubleClickB = new FootswitchFuncAction(_ =>
                {
                    var message = GetFootswitchActionMessage(ClickOnFootswitchKey);
                    return TimingProvider.ExecuteInUIThreadAsync(() => FootswitchBMessage = message, _);
                }
        );
        OutputService.FootswitchService.AddDoubleClickAction(bDeviceId, _actionDoubleClickB);
        _actionClickAndHoldB = new FootswitchFuncAction(_ =>
            {
                var message = GetFootswitchActionMessage(ClickOnFootswitchKey);
                return TimingProvider.ExecuteInUIThreadAsync(() => FootswitchBMessage = message, _);
            }
        );

        OutputService.FootswitchService.AddClickAndHoldAction(bDeviceId, _actionClickAndHoldB);
    }

    /// <summary>
    /// Each timing passes through only after it has stayed unchanged for UserInteractionThrottle on
    /// the time scheduler. DistinctUntilChanged then drops a settled value equal to the last one:
    /// dragging a slider from 200 to 250 and back to 200 inside one window emits 200 again, which
    /// is discarded.
    /// </summary>
    private void BuildTimingsObservers()
    {
        // The per-channel footswitch config view models (FootswitchConfigViewModel, another
        // version's vocabulary) stay out of the build, so only the shared timings are watched.

        this.WhenAnyValue(o => o.FootswitchClickAndHoldTimeMs)
            .Throttle(AppConstraints.UserInteractionThrottle, Services.Schedulers.Time)
            .DistinctUntilChanged()
            .Subscribe(_ => UpdateAppSettingsJoystickValues())
            .AddToCompositeDisposable(Disposables);

        // Both footswitch timings trigger the same update; the emitted value is discarded, so the
        // handler does not depend on which of the two changed.
        this.WhenAnyValue(o => o.FootswitchDoubleClickTimeMs)
            .Throttle(AppConstraints.UserInteractionThrottle, Services.Schedulers.Time)
            .DistinctUntilChanged()
            .Subscribe(_ => UpdateAppSettingsJoystickValues())
            .AddToCompositeDisposable(Disposables);

        this.WhenAnyValue(o => o.MidiDoubleClickTimeMs)
            .Throttle(AppConstraints.UserInteractionThrottle, Services.Schedulers.Time)
            .DistinctUntilChanged()
            .Subscribe(_ =>
            {
                // The value is saved to the settings first and then pushed as a TimeSpan into each
                // fixture manager group's MIDI click converter. ToArray snapshots the groups, so
                // the loop does not enumerate a collection that may change meanwhile. A group
                // added afterwards receives no value from this subscriber until the next change.
                AppSettings.MidiDoubleClickTimeMs = MidiDoubleClickTimeMs;
                foreach (var group in Services.MainWindowViewModel.FixtureManagerGroups.ToArray())
                    group.MidiEventValueToClickConverter.DoubleClickTime =
                        TimeSpan.FromMilliseconds(MidiDoubleClickTimeMs);
            })
            .AddToCompositeDisposable(Disposables);

        this.WhenAnyValue(o => o.MidiClickAndHoldTimeMs)
            .Throttle(AppConstraints.UserInteractionThrottle, Services.Schedulers.Time)
            .DistinctUntilChanged()
            .Subscribe(_ =>
            {
                // Same flow as the double-click time: persist first, then apply to every current
                // group's converter as a TimeSpan.
                AppSettings.MidiClickAndHoldTimeMs = MidiClickAndHoldTimeMs;
                foreach (var group in Services.MainWindowViewModel.FixtureManagerGroups.ToArray())
                    group.MidiEventValueToClickConverter.ClickAndHoldTime =
                        TimeSpan.FromMilliseconds(MidiClickAndHoldTimeMs);
            })
            .AddToCompositeDisposable(Disposables);
    }

    private void BuildDevicePatchStateObserver()
    {
        // Persists only after the patch store has been quiet for 250 ms. A burst of state changes
        // therefore causes one save, carrying the last state, and the save runs on the main
        // thread.
        Services.DevicePatchStore.StateChanged
            .Throttle(TimeSpan.FromMilliseconds(250), Services.Schedulers.Time)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(PersistAfterDevicesChange)
            .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// The left join keys configs and runtime states by the string device id. Every config yields a
    /// row whether or not a runtime state exists; a runtime state with no config yields none. Bind
    /// fills _devicesViewModel on the main thread, and the empty Subscribe starts the pipeline,
    /// since Bind acts only while subscribed.
    /// </summary>
    private void SetupOutputTable()
    {
        // Derive table rows directly from the DevicePatchStore.
        Services.DevicePatchStore.DeviceConfigs
            .LeftJoin<DeviceConfigState, string, DeviceRuntimeState, string, OutputConfig>(
                Services.DevicePatchStore.RuntimeStates,
                static rt => rt.DeviceId,
                (key, config, runtimeOpt) => MapOutputConfigFromState(key, config, runtimeOpt))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out _devicesViewModel)
            .Subscribe()
            .AddToCompositeDisposable(Disposables);

        // The table receives the bound rows, the scanning flag as an observable, and the
        // localizer. It is added to Disposables so that it is released together with the view
        // model's subscriptions.
        OutputTable = new OutputDeviceTableViewModel(
            _devicesViewModel,
            this.WhenAnyValue(o => o.IsScaningForDevices),
            FindLocalizedStringOrReturnTheKey);
        OutputTable.AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Assigned only in SetupOutputTable within this code, so it is null until that method has run.
    /// </summary>
    public OutputDeviceTableViewModel OutputTable
    {
        get => _outputDeviceTableViewModel;
        private set => _outputDeviceTableViewModel = value;
    }

    /// <summary>
    /// Two enum members can localize to the same text, for instance through the key fallback.
    /// Appending "x" until the name is unique keeps Dictionary.Add from throwing: a second "Pedal"
    /// becomes "Pedalx", a third "Pedalxx". The map converts a picked display name back to its enum
    /// value.
    /// </summary>
    private void BuildFootswitchTypes()
    {
        var footswitchTypesLocalizedNamesValues = new Dictionary<string, FootswitchType>();
        foreach (var footswitchType in Enum.GetValues<FootswitchType>())
        {
            var localizedName = FindLocalizedStringOrReturnTheKey(footswitchType.ToString());
            while (footswitchTypesLocalizedNamesValues.ContainsKey(localizedName))
                localizedName += "x";
            footswitchTypesLocalizedNamesValues.Add(localizedName, footswitchType);
        }
        availableFootswitchTypes = footswitchTypesLocalizedNamesValues;

        // The UI list exposes the same keys as the lookup map, so every entry shown can be
        // translated back.
        var footswitchTypes = new ObservableCollection<string>(availableFootswitchTypes.Keys);
        FootswitchTypes = new ReadOnlyObservableCollection<string>(footswitchTypes);

        // Action types use the same uniqueness scheme, but only the lookup map is stored here; no
        // display list is built for them.
        var actionTypesLocalizedNamesValues = new Dictionary<string, ActionType>();
        foreach (var actionType in Enum.GetValues<ActionType>())
        {
            var localizedName = FindLocalizedStringOrReturnTheKey(actionType.ToString());
            while (actionTypesLocalizedNamesValues.ContainsKey(localizedName))
                localizedName += "x";
            actionTypesLocalizedNamesValues.Add(localizedName, actionType);
        }
        availableActionTypes = actionTypesLocalizedNamesValues;

        // Initial text shown before any press, without a timestamp, since
        // GetFootswitchActionMessage is not used here.
        FootswitchAMessage = FindLocalizedStringOrReturnTheKey(ClickOnFootswitchKey);
        FootswitchBMessage = FindLocalizedStringOrReturnTheKey(ClickOnFootswitchKey);
    }

    private void BuildParametersFromAppSettings()
    {
        OutputDebugActive = AppSettings.OutputDebugActive;


        OutputDebugFolder = AppSettings.OutputDebugFolder;

        // A null or empty saved folder falls back to a fixed subfolder of the user's temp path.
        if (string.IsNullOrEmpty(OutputDebugFolder))
            OutputDebugFolder = Path.Combine(Path.GetTempPath(), "RalbenorOutputDebug");

        // Slider bounds of 1 to 1000 ms are set before the saved values. The saved values are
        // assigned as they are; this method does not clamp them to the range.
        ClickAndHoldTimeMsMin = 1;
        ClickAndHoldTimeMsMax = 1000;
        FootswitchClickAndHoldTimeMs = AppSettings.FootswitchClickAndHoldTimeMs;


        DoubleClickTimeMsMin = 1;
        DoubleClickTimeMsMax = 1000;
        FootswitchDoubleClickTimeMs = AppSettings.FootswitchDoubleClickTimeMs;

        MidiDoubleClickTimeMs = AppSettings.MidiDoubleClickTimeMs;
        MidiClickAndHoldTimeMs = AppSettings.MidiClickAndHoldTimeMs;

        // FootswitchA/B (FootswitchConfigViewModel over AppSettings.FootswitchA/B) are not built:
        // that view model is another version's footswitch vocabulary and stays out of the build.
    }

    /// <summary>
    /// Order matters. The reload command must exist before it is executed at the end.
    /// ScanForDevices and MidiServiceUpdateSubscriptionCommand are created before the validation
    /// command, whose subscribers execute them.
    /// </summary>
    private void BuildCommnads()
    {
        BuildStartScanningForDevicesCommand();

        // The property-changed notification runs even when no clock exists, so bindings re-read
        // the clock values either way.
        RealignAudioClockCommand = ReactiveCommand.Create(
            () =>
            {
                // The audio tempo clock re-aligns itself on request; without a clock there is
                // nothing to realign.
                _audioTempoClock?.RequestRealign();
                RaiseAudioClockPropertiesChanged();
            });

        ChangeLicenseCommand = BuildReactiveCommand(OnChangeLicenseRequested);
        DeactivateMachineCommand = BuildReactiveCommand(OnDeactivateMachineRequested);

        BuildBrowseForOutputDebugFolderCommand();
        BuildMidiServiceUpdateSubscriptionCommand();
        NavigateToDeviceDetailCommand = ReactiveCommand.Create<OutputConfig>(NavigateToDeviceDetail);
        ToggleDeviceEnabledCommand = ReactiveCommand.Create<OutputConfig>(ExecuteSaveDeviceConfig);
        NavigateBackFromDeviceDetailCommand = ReactiveCommand.Create(NavigateBackFromDeviceDetail);

        SelectAccountPageCommand = ReactiveCommand.Create(SelectAccountPage);

        DismissLicenseBannerCommand = ReactiveCommand.Create(DismissLicenseBanner);
        ToggleChangeDetailsCommand = ReactiveCommand.Create(ToggleChangeDetails);
        NavigateToChangeLicenseCommand = ReactiveCommand.Create(NavigateToChangeLicense);
        NavigateBackFromLicenseSubPageCommand = ReactiveCommand.Create(NavigateBackFromLicenseSubPage);
        SubmitChangeLicenseCommand = ReactiveCommand.Create(ChangeLicenseCommandImplementation);
        // The cancellation token from BuildReactiveCommand is discarded; the licence check itself
        // is not cancellable from here.
        CheckLicenseCommand = BuildReactiveCommand(_ => CheckLicenseAndNotifyAsync());

        BuildSaveAppSettingsCommand();
        BuildReloadDevicesDatabaseRemoteVersionsCommand();
        BuildDeviceDatabaseUpdateCommands();
        BuildUpdateCurrentRalbenorVersionCommand();
        BuildValidateArtNetConfigsCommand();

        // Remote versions are loaded once as soon as the commands exist; the result flows into
        // DeviceDatabaseUpdateDescriptions through the ToProperty binding, and a failure is
        // logged through the command's ThrownExceptions.
        ReloadDevicesDatabaseRemoteVersionsCommand.Execute().Subscribe(_ => { }, _ => { })
            .AddToCompositeDisposable(Disposables);
    }

    private void OnChangeLicenseRequested()
    {
        NavigateToChangeLicense();
    }

    /// <summary>
    /// Passes the command's cancellation token straight through to the voucher deactivation.
    /// </summary>
    private async Task OnDeactivateMachineRequested(CancellationToken cancellationToken)
    {
        await DeactivateVoucherAsync(cancellationToken);
    }

    public async Task DeactivateLicenseAsync(CancellationToken cancellationToken)
    {
        // Deactivation goes through the licence service (ExecuteDialogAsync); it is awaited before
        // switching to the Account page, so that page opens after the account state has changed.
        await ExecuteDialogAsync(cancellationToken);
        // The page switch is marshalled to the UI thread, because the awaited dialog may resume on
        // another thread.
        await TimingProvider.ExecuteInUIThreadAsync(SelectAccountPage, cancellationToken);
    }

    private void BuildMidiServiceUpdateSubscriptionCommand()
    {
        var midiServiceUpdateSubscriptionCommand = ReactiveCommand.Create(() =>
        {
        });
        LogExceptions(midiServiceUpdateSubscriptionCommand);
        MidiServiceUpdateSubscriptionCommand = midiServiceUpdateSubscriptionCommand;
    }

    private void BuildStartScanningForDevicesCommand()
    {
        // IsExecuting, projected into IsScaningForDevices, is true while the scan task runs.
        // OutputTable observes this flag.
        ScanForDevices = ReactiveCommand.CreateFromTask(ScanForDevicesCommandImplementationAsync);
        LogExceptions(ScanForDevices);
        ScanForDevices.IsExecuting.ToProperty(this, o => o.IsScaningForDevices, out _loaderIsScaning);
    }

    private void BuildBrowseForOutputDebugFolderCommand()
    {
        // A cancelled or blank dialog result is filtered out, so the current folder stays
        // unchanged. A chosen path is applied on the main thread.
        BrowseForOutputDebugFolderCommand = ReactiveCommand.CreateFromTask<string>(BrowseFolderDialog);
        BrowseForOutputDebugFolderCommand
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x => OutputDebugFolder = x)
            .AddToCompositeDisposable(Disposables);
    }

    private void BuildSaveAppSettingsCommand()
    {
        // Save runs synchronously inside the command. A failure is routed to ThrownExceptions and
        // logged, instead of being thrown to the caller.
        SaveAppSettingsCommand = ReactiveCommand.Create(AppSettings.Save);
        SaveAppSettingsCommand.ThrownExceptions
            .Subscribe(ex => { UiLogger.LogInfo($"Error on {nameof(SaveAppSettingsCommand)}"); UiLogger.LogException(ex); })
            .AddToCompositeDisposable(Disposables);
    }

    private void BuildReloadDevicesDatabaseRemoteVersionsCommand()
    {
        // A breadcrumb is recorded before the command is created, marking the start of the remote
        // version setup.
        Breadcrumbs.Drop("Config", "SetupRemoteDbVersions.Start", null);
        ReloadDevicesDatabaseRemoteVersionsCommand =
            ReactiveCommand.CreateFromObservable(ReloadDevicesDatabaseRemoteVersions);
        ReloadDevicesDatabaseRemoteVersionsCommand
            .IsExecuting
            .ToProperty(this, x => x.IsReloadingDevicesDatabaseRemoteVersions, out _deviceDatabaseUpdateLoader2);
        // Each result of the command replaces DeviceDatabaseUpdateDescriptions. While it runs,
        // IsReloadingDevicesDatabaseRemoteVersions is true.
        ReloadDevicesDatabaseRemoteVersionsCommand
            .ToProperty(this, x=>x.DeviceDatabaseUpdateDescriptions, out _deviceDatabaseUpdateDescriptionsLoader2);
        ReloadDevicesDatabaseRemoteVersionsCommand.ThrownExceptions
            .Subscribe(ex => { UiLogger.LogInfo($"Error on {nameof(ReloadDevicesDatabaseRemoteVersionsCommand)}"); UiLogger.LogException(ex); })
            .AddToCompositeDisposable(Disposables);
    }

    private void BuildDeviceDatabaseUpdateCommands()
    {
        ReplaceRalbenorDatabaseCommand = ReactiveCommand.CreateFromObservable<DeviceDatabaseUpdateDescription, DeviceDatabaseUpdateDescription>(ReplaceRalbenorDatabase);
        // Both database commands write IsDeviceDatabaseUpdating through the same backing field;
        // the binding made last, below, follows both commands.
        ReplaceRalbenorDatabaseCommand
            .IsExecuting
            .ToProperty(this, x => x.IsDeviceDatabaseUpdating, out _isDeviceDatabaseUpdatingLoader2);
        ReplaceRalbenorDatabaseCommand.ThrownExceptions
            .Subscribe(ex => { UiLogger.LogInfo($"Error on {nameof(ReplaceRalbenorDatabaseCommand)}"); UiLogger.LogException(ex); })
            .AddToCompositeDisposable(Disposables);
        // After every successful replacement, the remote version list is reloaded. The task is
        // discarded, so the handler does not wait for the reload to finish.
        ReplaceRalbenorDatabaseCommand.SubscribeOn(RxApp.MainThreadScheduler)
            .Subscribe(item => _ = ReloadDevicesDatabaseRemoteVersionsCommand.Execute().ToTask())
            .AddToCompositeDisposable(Disposables);

        DownloadDeviceDatabaseVersionCommand =
            ReactiveCommand.CreateFromObservable<DeviceDatabaseUpdateDescription, DeviceDatabaseUpdateDescription>(
                DownloadAndReplaceDeviceDatabaseVersion);
        // The flag is true while either command runs: downloading false and replacing true gives
        // true, and only both false gives false.
        DownloadDeviceDatabaseVersionCommand
            .IsExecuting
            .CombineLatest(ReplaceRalbenorDatabaseCommand.IsExecuting, (downloading, replacing) => downloading || replacing)
            .ToProperty(this, x => x.IsDeviceDatabaseUpdating, out _isDeviceDatabaseUpdatingLoader2);
        DownloadDeviceDatabaseVersionCommand.ThrownExceptions
            .Subscribe(ex => { UiLogger.LogInfo($"Error on {nameof(DownloadDeviceDatabaseVersionCommand)}"); UiLogger.LogException(ex); })
            .AddToCompositeDisposable(Disposables);
        // Each description that is downloaded and applied is recorded through
        // SetLastDownloadedDatabase.
        DownloadDeviceDatabaseVersionCommand
            .Subscribe(SetLastDownloadedDatabase).AddToCompositeDisposable(Disposables);
    }

    private void BuildUpdateCurrentRalbenorVersionCommand()
    {
        // ImportConfig takes and returns the view model interface, and the command delivers its
        // result on the main thread scheduler.
        UpdateCurrentRalbenorVersionCommand = ReactiveCommand.CreateFromObservable<
                IPreferencesModelView, IPreferencesModelView
            >(ImportConfig,
            outputScheduler: RxApp.MainThreadScheduler);
    }

    private void BuildValidateArtNetConfigsCommand()
    {
        // Can-execute is sampled once, when the command is built. A validator assigned later does
        // not enable the command.
        ValidateArtNetConfigsCommand = ReactiveCommand.Create(ValidateAndUpdateOutputConfig,
            Observable.Return(_outputConfigsValidator is not null));
        ValidateArtNetConfigsCommand.ThrownExceptions
            .Subscribe(ex => { UiLogger.LogInfo($"Error on {nameof(ValidateArtNetConfigsCommand)}"); UiLogger.LogException(ex); })
            .AddToCompositeDisposable(Disposables);
        // Only a true validation result goes further: it starts a device rescan without waiting
        // for it, and the next subscription re-runs the MIDI subscription command. A false result
        // does nothing more.
        ValidateArtNetConfigsCommand
            .Where(x => x)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x => { _ = ScanForDevices.Execute().ToTask(); }).AddToCompositeDisposable(Disposables);
        ValidateArtNetConfigsCommand
            .Where(x => x)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x => { CommandExecutor.ExecuteCommand(MidiServiceUpdateSubscriptionCommand); }).AddToCompositeDisposable(Disposables);
    }
}
