/*
 * Handles the preferences view model's MIDI monitoring, device-database download progress, and
 * navigation between device, sub-device and license sub-pages. The MIDI input, program-change and
 * raw MIDI streams are observed on the main thread and held in one CompositeDisposable. Each
 * handler copies the newest event into display properties, and program changes are also kept in a
 * four-entry, newest-first history. Device navigation turns an OutputConfig into config and
 * runtime state from the DevicePatchStore and picks a page view model by device class. It keeps a
 * home page and an optional sub-page, and the sub-page is closed and disposed before its home
 * page. The remaining members expose settings, database-version, footswitch and audio-clock values
 * to the view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Data.Adapters;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.Merge.AudioClock;
using RALBENOR.Midi;
using RALBENOR.Models;
using RALBENOR.Merge;
using RALBENOR.Output;
using RALBENOR.Output.MidiInput;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.Models;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Controls.Merge;
using RALBENOR.ViewModels.Dialogs.Preferences;
using RALBENOR.ViewModels.DinPixieV2;
using RALBENOR.ViewModels.Ralbenor;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.Dialogs
{
    public sealed partial class PreferencesModelView : RalbenorBaseViewModel, IPreferencesModelView, IDebuggingOptionsViewModel
    {
        /// <summary>
        /// Holds every MIDI subscription made by InitializeAndObserveMidiEvents, so all of them can
        /// be dropped with a single Dispose.
        /// </summary>
        private CompositeDisposable _midiDisposables;

        // The MIDI input service is app-wide; it is resolved from the same container as the DMX
        // input service in the constructor.
        private IMidiInputService _midiInputService => App.ServiceProvider.GetRequiredService<IMidiInputService>();

        private void InitializeAndObserveMidiEvents()
        {
            // Disposing the previous set first means calling this method again replaces the
            // subscriptions instead of stacking them, which would run each handler once per call.
            _midiDisposables?.Dispose();
            _midiDisposables = new CompositeDisposable();

            // The handlers set properties the view reads, so every stream is moved onto
            // RxApp.MainThreadScheduler before Subscribe.
            _midiInputService.MessageReceived
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(MidiEvent)
                .AddToCompositeDisposable(_midiDisposables);

            // MidiService may be null. The null-conditional operator then skips the whole
            // ProgramChanged and RawMidiEvents chains, and only the input-service subscription is
            // made.
            IMidiService midiDiagnosticsService = MidiService;
            midiDiagnosticsService?.ProgramChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(ProgramChangeEvent)
                .AddToCompositeDisposable(_midiDisposables);

            midiDiagnosticsService?.RawMidiEvents
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnRawMidiEvent)
                .AddToCompositeDisposable(_midiDisposables);
        }

        /// <summary>
        /// Builds a localization key from the enum value followed by the enum type name. A member
        /// named Foo gives "FooMidiEventType"; an undefined value prints as its number. If no
        /// translation exists, the key itself is returned.
        /// </summary>
        public string GetMidiTypeName(MidiEventType midiEventType)
        {
            var programChangeTypeFullname = $"{midiEventType}{nameof(MidiEventType)}";
            return FindLocalizedStringOrReturnTheKey(programChangeTypeFullname);
        }


        /// <summary>
        /// Stamps the program change with local receive time, a localized type name and a
        /// human-readable value. It stores these as the "last" properties, then pushes the entry
        /// into the newest-first history held in _mappings.
        /// </summary>
        private void ProgramChangeEvent(ProgramChange progamChange)
        {
            var utcNow = TimingProvider.GetNowUtc();
            DateTimeOffset receivedAtLocal = TimingProvider.ConvertToLocalTime(utcNow);
            string eventTypeString = GetProgramChangeTypeName(progamChange.ProgramChangeType);
            // Convert.ToByte throws OverflowException if the converted index falls outside 0 to
            // 255.
            byte value = Convert.ToByte(MidiUtils.ConvertOffsetToHumanReadableIndex(progamChange.Value));
            var description = new MidiProgramChangeDescription(receivedAtLocal, eventTypeString, value);

            ProgramChangeLastReceivedAt = receivedAtLocal;
            ProgramChangeLastEventType = eventTypeString;
            ProgramChangeLastValue = value;

            // The history is newest-first, so it is reversed to oldest-first, appended, trimmed
            // from the front and reversed back. With [D,C,B,A] and new E: [A,B,C,D] becomes
            // [A,B,C,D,E], then [B,C,D,E], then [E,D,C,B].
            List<MidiProgramChangeDescription> items = _mappings.ToList();
            items.Reverse();
            items.Add(description);
            // Caps the history at four entries. Each call adds exactly one entry, so removing one
            // item is enough.
            if (items.Count > 4)
            {
                items.RemoveAt(0);
            }

            items.Reverse();
            _mappings.ReplaceRange(items);
        }

        private string GetProgramChangeTypeName(ProgramChangeType programChangeType)
        {
            string programChangeTypeFullname = GetProgramChangeTypeFullname(programChangeType);
            string localizedName = FindLocalizedStringOrReturnTheKey(programChangeTypeFullname);
            return localizedName;
        }

        /// <summary>
        /// The key puts the type name first, the opposite order of GetMidiTypeName. Enum.GetName
        /// returns null for an undefined value, so such a value yields just "ProgramChangeType".
        /// </summary>
        public static string GetProgramChangeTypeFullname(ProgramChangeType programChangeType)
        {
            string value = nameof(ProgramChangeType) + Enum.GetName(typeof(ProgramChangeType), programChangeType);
            return value;
        }


        /// <summary>
        /// Copies the newest MIDI input event into the display properties. The time is converted to
        /// local, and the channel is turned into a human-readable index.
        /// </summary>
        private void MidiEvent(MidiEventRalbenor midiEventRalbenor)
        {
            var utcNow = TimingProvider.GetNowUtc();
            MidiLastEventReceivedAt = TimingProvider.ConvertToLocalTime(utcNow);
            MidiLastEventType = GetMidiTypeName(midiEventRalbenor.Type);
            MidiLastEventChannel = MidiUtils.ConvertOffsetToHumanReadableIndex(midiEventRalbenor.Channel);
            MidiLastEventId = midiEventRalbenor.Id;
            MidiLastEventValue = midiEventRalbenor.Value;
        }

        /// <summary>
        /// Unlike the other two handlers, this keeps the receive time in UTC without converting it
        /// to local time.
        /// </summary>
        private void OnRawMidiEvent(string rawMessage)
        {
            var utcNow = TimingProvider.GetNowUtc();
            RawMidiLastEventReceivedAt = utcNow;
            RawMidiEvent = rawMessage;
        }



        public void OnPreferencesClose()
        {
        }


        /// <summary>
        /// These getters return the latest value pushed into each ObservableAsPropertyHelper field.
        /// </summary>
        public bool IsReloadingDevicesDatabaseRemoteVersions
        {
            get { return _deviceDatabaseUpdateLoader2.Value; }
        }

        public IEnumerable<DeviceDatabaseUpdateDescription> DeviceDatabaseUpdateDescriptions
        {
            get { return _deviceDatabaseUpdateDescriptionsLoader2.Value; }
        }

        public bool IsDeviceDatabaseUpdating
        {
            get { return _isDeviceDatabaseUpdatingLoader2.Value; }
        }

        public bool CanCheckDeviceDatabaseUpdate
        {
            get { return _canCheckDeviceDatabaseUpdate.Value; }
        }

        /// <summary>
        /// Shared by overlapping DeviceDatabaseDownloadProgress calls. lastEventTime marks the
        /// newest progress report, and the two guard values let a newer report stop an older call's
        /// countdown.
        /// </summary>
        private TimeSpan lastEventTime { get; set; }

        private int lastGuardIncrement;

        private int lastGuardDecrement;

        private ObservableAsPropertyHelper<bool> _deviceDatabaseUpdateLoader2;
        private ObservableAsPropertyHelper<IEnumerable<DeviceDatabaseUpdateDescription>> _deviceDatabaseUpdateDescriptionsLoader2;
        private ObservableAsPropertyHelper<bool> _isDeviceDatabaseUpdatingLoader2;
        private ObservableAsPropertyHelper<bool> _canCheckDeviceDatabaseUpdate;
        private ObservableAsPropertyHelper<bool> _loaderIsScaning;



        /// <summary>
        /// async void, so each progress report starts its own fire-and-forget run. A positive value
        /// that is not followed by another report within 20 seconds is treated as stalled, and the
        /// shown progress then counts down by 1 every 10 seconds.
        /// </summary>
        private async void DeviceDatabaseDownloadProgress(int integerValue)
        {
            DeviceDatabaseDownloadingProgress = integerValue;

            // Zero or negative values are only displayed; they start no stall check.
            if (integerValue > 0)
            {
                var timeNow = TimingProvider.GetNowUtc().TimeOfDay;
                this.lastEventTime = timeNow;
                this.lastGuardIncrement = DeviceDatabaseDownloadingProgress;
                // After the wait, the time stamp still matches only if no newer positive report
                // arrived. Example: 60 reported at 10:00:00 and nothing after it, so at 10:00:20
                // the countdown starts at 59.
                await Task.Delay(20 * 1000);
                // Compares TimeOfDay values, so two reports stamped with the same time of day
                // count as the same event.
                if (timeNow == this.lastEventTime)
                {
                    this.lastGuardDecrement = this.lastGuardIncrement;
                    // A newer positive report sets lastGuardIncrement to its own value. If that
                    // differs from the value this loop started with, the loop ends. Example: the
                    // countdown began at 60 and a report of 70 arrives, so 70 != 60 and the
                    // countdown stops.
                    while (DeviceDatabaseDownloadingProgress > 0 && this.lastGuardDecrement == lastGuardIncrement)
                    {
                        DeviceDatabaseDownloadingProgress -= 1;
                        await Task.Delay(10 * 1000);
                    }
                }
            }
        }

        private int _deviceDatabaseDownloadingProgress;
        public int DeviceDatabaseDownloadingProgress
        {
            get { return _deviceDatabaseDownloadingProgress; }
            set { this.RaiseAndSetIfChanged(ref _deviceDatabaseDownloadingProgress, value); }
        }

        public IAboutControlViewModel AboutViewModel
        {
            get { return _aboutControlViewModel; }
        }

        public IUpdatesViewModel UpdatesViewModel
        {
            get { return _updatesViewModel; }
        }

        public RemoteControlSettingsPageViewModel RemoteControlPage
        {
            get { return _remoteControlSettingsViewModel; }
        }



        private Task<string> BrowseFolderDialog(CancellationToken cancellationToken)
        {
            // Passes the cancellation token straight to the dialog manager, so cancelling it is
            // handled there.
            return Services.DialogManager.ShowBrowseFolderDialogAsync(cancellationToken);
        }

        /// <summary>
        /// Converts the current device patch into XML DTOs and returns the validator's verdict.
        /// Nothing is written back here.
        /// </summary>
        private bool ValidateAndUpdateOutputConfig()
        {
            var outputConfigs = OutputConfigXmlAdapter.ToXmlDtos(Services.DevicePatchStore.Current);
            bool deviceSetupIsValid = _outputConfigsValidator.Validate(outputConfigs);
            return deviceSetupIsValid;
        }

        private void UpdateAppSettingsJoystickValues()
        {
            // Saved settings and the live footswitch service are both updated, so new timings take
            // effect without a restart. (The per-channel configs come from FootswitchConfigViewModel,
            // which stays out of the build; AppSettings.FootswitchA/B keep their stored values.)

            AppSettings.FootswitchClickAndHoldTimeMs = FootswitchClickAndHoldTimeMs;
            OutputService.FootswitchService.FootswitchClickAndHoldTimeMs = FootswitchClickAndHoldTimeMs;
            AppSettings.FootswitchDoubleClickTimeMs = FootswitchDoubleClickTimeMs;
            OutputService.FootswitchService.FootswitchDoubleClickTimeMs = FootswitchDoubleClickTimeMs;
        }

        // GetCorrectDeviceTypeUpdateVersion (its inner per-device-type lookup is nowhere and
        // nothing calls it) is cut.

        private IObservable<DeviceDatabaseUpdateDescription> DownloadVersion(DeviceDatabaseUpdateDescription input)
        {
            // The target file name is resolved when DownloadVersion is called, before
            // Observable.StartAsync runs the download. A missing writable folder therefore throws
            // from this call rather than through the returned observable.
            var fullName = GetAvailableRalbenorDatabaseDownloadFullName();
            return Observable.StartAsync(ct => InnerDownloadVersion(input, ct, fullName));
        }

        /// <summary>
        /// Method throws exceptions if nothing was set
        /// </summary>
        public string GetAvailableRalbenorDatabaseDownloadFullName()
        {
            // First checks the database path built from the configured folder. Only if it is not
            // writable are the fallback folders tried.
            DbPathSettings testDbPathSettings = new DbPathSettings(AppSettings.FixturesDatabaseFolder, UiLogger);
            var finalDatabasePath = testDbPathSettings.DatabasePath;
            var canCreateCurrentDbFolder = CheckFolderAvailableToWrite(finalDatabasePath);
            if (canCreateCurrentDbFolder == false)
            {
                var dbFolders = testDbPathSettings.PossibleDbFolders;
                var writableFolderFound = false;
                // The first writable folder in PossibleDbFolders order wins and becomes
                // AppSettings.FixturesDatabaseFolder. The later ones are not checked.
                foreach (var dbFolder in dbFolders)
                {
                    if (CheckFolderAvailableToWrite(dbFolder))
                    {
                        AppSettings.FixturesDatabaseFolder = dbFolder;
                        writableFolderFound = true;
                        break;
                    }
                }

                if (writableFolderFound == false)
                {
                    throw new Exception("No available folder for database found");
                }
            }

            // Rebuilt from AppSettings so the logged path reflects a folder that may have just
            // changed.
            testDbPathSettings = new DbPathSettings(AppSettings.FixturesDatabaseFolder, UiLogger);
            finalDatabasePath = testDbPathSettings.DatabasePath;
            UiLogger.LogInfo("DB path: " + finalDatabasePath);

            // The returned name comes from AppSettings, not from finalDatabasePath, which is used
            // only for the log line.
            return AppSettings.GetRalbenorDatabaseDownloadFullName();
        }

        // InnerSaveDevicePatch (Preferences.UpsertDeviceById of another version; nothing calls it)
        // is cut: device edits go through the DevicePatchStore mutations (ExecuteSaveDeviceConfig).

        /// <summary>
        /// This method converts the OutputConfig to a device config and runtime state.
        /// Don't call this multiple times per config change, since each call will create new instances,
        /// causing duplicate config entires in the DevicePatchBuilder.
        /// </summary>
        private (DeviceConfigState uiDeviceConfig, DeviceRuntimeState uiDeviceRuntime) GetUiDeviceState(OutputConfig outputConfig)
        {
            // A device already in the patch is returned as stored, keyed by DeviceId. Only unknown
            // devices get fresh, unsaved state objects.
            var currentDevicePatch = Services.DevicePatchStore.Current;
            DeviceConfigState deviceConfig = currentDevicePatch.Devices.FirstOrDefault(x => x.DeviceId == outputConfig.DeviceId);
            if (deviceConfig != null)
            {
                // A stored device with no runtime entry gets a bare runtime state with only its
                // DeviceId set.
                DeviceRuntimeState deviceRuntimeState = currentDevicePatch.RuntimeStates.FirstOrDefault(x => x.DeviceId == outputConfig.DeviceId) ?? new DeviceRuntimeState()
                {
                    DeviceId = deviceConfig.DeviceId
                };
                return (deviceConfig, deviceRuntimeState);
            }

            // New devices get an id of the type's string form, a colon and the address, for
            // example "T:5" for type T at address 5.
            string newDeviceId = $"{outputConfig.Type}:{outputConfig.Address}";
            var deviceState = new DeviceConfigState()
            {
                DeviceId = newDeviceId,
                DisplayName = outputConfig.DeviceName,
                Address = outputConfig.Address,
                Type = outputConfig.Type,
                Method = outputConfig.Method
            };
            // A newly built runtime state is marked connected and copies IsEnabled from the output
            // config.
            var runttimeState = new DeviceRuntimeState()
            {
                DeviceId = newDeviceId,
                IsEnabled = outputConfig.IsEnabled,
                IsConnected = true
            };

            return (deviceState, runttimeState);
        }

        private IObservable<IPreferencesModelView> ImportConfig(IPreferencesModelView inputViewModel)
        {
            // Observable.Start runs InnerImportConfig on Rx's default scheduler, off the calling
            // thread, and emits its result once.
            return Observable.Start(() => InnerImportConfig(inputViewModel));
        }

        /// <summary>
        /// Marks the entry whose Version equals the installed database version and clears the flag
        /// on all others.
        /// </summary>
        private static void HighlightCurrentlyUsedDatabase(IEnumerable<DeviceDatabaseUpdateDescription> distinctList, string currentRalbenorDatabaseVersion)
        {
            // A null list or an empty version returns early and leaves every IsCurrent flag as it
            // was.
            if (distinctList == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(currentRalbenorDatabaseVersion))
            {
                return;
            }

            foreach (DeviceDatabaseUpdateDescription deviceDatabaseUpdateDescription in distinctList)
            {
                // Ordinal comparison is case-sensitive and exact, so "1.2" does not match "1.2.0".
                // Several entries with the same version are all marked current.
                if (currentRalbenorDatabaseVersion.Equals(deviceDatabaseUpdateDescription.Version, StringComparison.Ordinal))
                {
                    deviceDatabaseUpdateDescription.IsCurrent = true;
                }
                else
                {
                    deviceDatabaseUpdateDescription.IsCurrent = false;
                }
            }
        }

        public string CurrentRalbenorDatabaseVersion
        {
            // Queries the fixture service on every read, with breadcrumbs before and after. A null
            // from the service is returned as is, while an exception is logged and yields an empty
            // string.
            get
            {
                string currentRalbenorDatabaseVersion = default;
                try
                {
                    Breadcrumbs.Drop("Config", nameof(IFixtureService.GetDatabaseVersion) + ".Start");

                    currentRalbenorDatabaseVersion = _fixtureService.GetDatabaseVersion();
                    Breadcrumbs.Drop("Config", nameof(IFixtureService.GetDatabaseVersion) + ".End", currentRalbenorDatabaseVersion);
                    return currentRalbenorDatabaseVersion;
                }
                catch (Exception e)
                {
                    Breadcrumbs.Drop("Config", nameof(IFixtureService.GetDatabaseVersion) + ".Error", e.Message);
                    UiLogger.LogException(e);
                }

                return string.Empty;
            }
        }



        public IAppSettingsViewModel SettingsViewModel
        {
            get { return _appSettingsViewModel; }
        }

        public MergeSettingsViewModel MergeSettingsViewModel
        {
            // Created on first read and reused after that.
            get { return _mergeSettingsViewModel ??= new MergeSettingsViewModel(Services.MergeService, Preferences); }
        }

        public ReactiveCommand<OutputConfig, Unit> NavigateToDeviceDetailCommand { get; private set; }
        public ReactiveCommand<OutputConfig, Unit> ToggleDeviceEnabledCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> NavigateBackFromDeviceDetailCommand { get; private set; }

        /// <summary>
        /// Replaces the open device page. A sub-device whose parent is in the patch opens the
        /// parent's page titled with the parent's name and then opens itself as a sub-page. Any
        /// other device gets a page chosen by its class.
        /// </summary>
        private void NavigateToDeviceDetail(OutputConfig outputConfig)
        {
            // Closes and disposes the previous home and sub pages before any new page is built.
            ClearHomeDevice();

            (DeviceConfigState uiDeviceConfig, DeviceRuntimeState uiDeviceRuntime) = GetUiDeviceState(outputConfig);

            // A child whose ParentDeviceId matches no device in the patch falls through and is
            // handled like a top-level device.
            if (uiDeviceConfig.ParentDeviceId.Length > 0)
            {
                DevicePatchState patchState = Services.DevicePatchStore.Current;
                DeviceConfigState parentConfig = null;
                DeviceRuntimeState parentRuntime = null;
                foreach (DeviceConfigState candidate in patchState.Devices)
                {
                    if (candidate.DeviceId == uiDeviceConfig.ParentDeviceId)
                    {
                        parentConfig = candidate;
                        parentRuntime = patchState.RuntimeStates
                            .FirstOrDefault(r => r.DeviceId == candidate.DeviceId) ?? new DeviceRuntimeState { DeviceId = candidate.DeviceId };
                        break;
                    }
                }

                // The parent page gets the sub-device callback, so further sub-device choices made
                // inside it open through HandleNavigateToSubDevice.
                if (parentConfig != null)
                {
                    SelectedOutputDevice = outputConfig;
                    SubPageTitle = parentConfig.DisplayName;
                    DeviceDetailViewModel = new RalbenorHwDeviceDialogViewModel(Services, OutputService, parentConfig, parentRuntime)
                    {
                        NavigateToSubDevice = HandleNavigateToSubDevice
                    };
                    HandleNavigateToSubDevice(uiDeviceConfig, uiDeviceRuntime);
                    return;
                }
            }

            SelectedOutputDevice = outputConfig;
            SubPageTitle = outputConfig.DeviceName;

            // The first matching check wins. ODE and Octo are tested before the general
            // hardware-device check, so they get their own pages even if that check would also
            // match.
            if (_outputClassificator.IsEspDevice(outputConfig))
            {
                DeviceDetailViewModel = new EspDeviceViewModel(Services, OutputService, uiDeviceConfig, uiDeviceRuntime);
            }
            else if (_outputClassificator.IsRalbenorOdeDevice(outputConfig))
            {
                DeviceDetailViewModel = new RalbenorOdeSettingsPageViewModel(Services, uiDeviceConfig, uiDeviceRuntime);
            }
            else if (_outputClassificator.IsRalbenorOctoDevice(outputConfig))
            {
                DeviceDetailViewModel = new RalbenorOctoSettingsPageViewModel(Services, uiDeviceConfig, uiDeviceRuntime);
            }
            else if (_outputClassificator.IsDmxUsbProMk2(outputConfig))
            {
                // The Mk2 settings page is out of the build: its output-type byte values are not in the tree.
            }
            else if (_outputClassificator.IsPixieDriver(outputConfig))
            {
                // The DinPixie V2 UI is out of the build.
            }
            else if (_outputClassificator.IsRalbenorHwDevice(outputConfig))
            {
                RalbenorHwDeviceDialogViewModel parentDialog = new RalbenorHwDeviceDialogViewModel(Services, OutputService, uiDeviceConfig, uiDeviceRuntime)
                {
                    NavigateToSubDevice = HandleNavigateToSubDevice
                };
                DeviceDetailViewModel = parentDialog;
            }
            else if (_outputClassificator.IsProManagable(outputConfig))
            {
                DeviceDetailViewModel = new DmxUsbProDialogViewModel(Services, OutputService, uiDeviceConfig, uiDeviceRuntime);
            }
            else if (_outputClassificator.IsArtNetUnicastDevice(outputConfig))
            {
                DeviceDetailViewModel = new EspDeviceViewModel(Services, OutputService, uiDeviceConfig, uiDeviceRuntime);
            }
            else
            {
                // Unrecognized devices leave no detail page. The Mk2 and Pixie branches also leave
                // the page at null, as ClearHomeDevice already set it.
                DeviceDetailViewModel = null;
            }
        }

        public void NavigateToDeviceFirmware(string deviceId)
        {
            // Switches to the first tab even when the device id is unknown and nothing else
            // happens.
            TabSelectedIndex = 0;

            DeviceConfigState candidate = Services.DevicePatchStore.Current.Devices
                .FirstOrDefault(d => d.DeviceId == deviceId);
            if (candidate == null)
            {
                return;
            }

            // Builds an OutputConfig from the stored device's address, type, method and display
            // name, so it can go through the same navigation path as a device picked from the
            // list.
            var outputConfig = new OutputConfig
            {
                Address = candidate.Address,
                Type = candidate.Type,
                Method = candidate.Method,
                Name = candidate.DisplayName
            };
            NavigateToDeviceDetail(outputConfig);
        }

        /// <summary>
        /// Back works in two levels: an open sub-page closes first, and only the next Back closes
        /// the home page and clears the selection and title.
        /// </summary>
        private void NavigateBackFromDeviceDetail()
        {
            if (SubDeviceDetailViewModel != null)
            {
                ClearSubDevice();
                return;
            }

            ClearHomeDevice();
            SelectedOutputDevice = null;
            SubPageTitle = null;
        }

        /// <summary>
        /// The sub-page is cleared before its parent. The property is set to null before the page's
        /// window is closed and the page is disposed.
        /// </summary>
        private void ClearHomeDevice()
        {
            ClearSubDevice();
            object disposableDevice = DeviceDetailViewModel;
            DeviceDetailViewModel = null;
            CloseDevicePage(disposableDevice);
            (disposableDevice as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Same order as ClearHomeDevice: clear the property, close the window, reset the title,
        /// then dispose.
        /// </summary>
        private void ClearSubDevice()
        {
            object disposable = SubDeviceDetailViewModel;
            SubDeviceDetailViewModel = null;
            CloseDevicePage(disposable);

            SubDevicePageTitle = null;
            (disposable as IDisposable)?.Dispose();
        }

        /// <summary>A page left by Back (not by closing its window) closes its window.</summary>
        private void CloseDevicePage(object page)
        {
            // Pages that are not RalbenorBaseViewModel, including null, are skipped.
            if (page is RalbenorBaseViewModel viewModel)
                Services.DialogManager.CloseWindow(viewModel);
        }

        /// <summary>
        /// Only ODE and Octo devices get a sub-page. For other devices the sub-page stays null, but
        /// SubDevicePageTitle keeps the device name.
        /// </summary>
        private void HandleNavigateToSubDevice(DeviceConfigState device, DeviceRuntimeState runtime)
        {
            ClearSubDevice();
            SubDevicePageTitle = device.DisplayName;

            if (_outputClassificator.IsRalbenorOdeDevice(device))
            {
                SubDeviceDetailViewModel = new RalbenorOdeSettingsPageViewModel(Services, device, runtime);
            }
            else if (_outputClassificator.IsRalbenorOctoDevice(device))
            {
                SubDeviceDetailViewModel = new RalbenorOctoSettingsPageViewModel(Services, device, runtime);
            }
            else
            {
                SubDeviceDetailViewModel = null;
            }
        }



        // License management
        public ReactiveCommand<Unit, Unit> NavigateToChangeLicenseCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> NavigateBackFromLicenseSubPageCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SubmitChangeLicenseCommand { get; private set; }

        /// <summary>
        /// Pre-fills the change form with the current license email and id, replacing null with an
        /// empty string.
        /// </summary>
        private void NavigateToChangeLicense()
        {
            ChangeLicenseEmail = LicenseEmail ?? string.Empty;
            ChangeLicenseVoucher = LicenseId ?? string.Empty;
            SelectedLicenseSubPage = LicenseSubPage.ChangeLicense;
            SubPageTitle = Localization.FindLocalizedStringOrReturnTheKey("ChangeLicenseHeader");
        }

        /// <summary>
        /// Hides the license sub-page and clears the title it set.
        /// </summary>
        private void NavigateBackFromLicenseSubPage()
        {
            SelectedLicenseSubPage = LicenseSubPage.None;
            SubPageTitle = null;
        }

        // SubmitChangeLicense (another product's LicenseManagementService, RalbenorLicense and
        // migration result) is cut: the change form submits through ChangeLicenseCommandImplementation
        // over ILicenseService.


        private ReadOnlyObservableCollection<string> _footswitchTypes;
        public ReadOnlyObservableCollection<string> FootswitchTypes
        {
            get { return _footswitchTypes; }
            private set { _footswitchTypes = value; }
        }

        private int _doubleClickTimeMsMin;
        /// <summary>
        /// The footswitch limits have private setters that do not raise PropertyChanged, so a
        /// change after binding is not pushed to the view.
        /// </summary>
        public int DoubleClickTimeMsMin
        {
            get { return _doubleClickTimeMsMin; }
            private set { _doubleClickTimeMsMin = value; }
        }

        private int _doubleClickTimeMsMax;
        public int DoubleClickTimeMsMax
        {
            get { return _doubleClickTimeMsMax; }
            private set { _doubleClickTimeMsMax = value; }
        }

        private int _clickAndHoldTimeMsMin;
        public int ClickAndHoldTimeMsMin
        {
            get { return _clickAndHoldTimeMsMin; }
            private set { _clickAndHoldTimeMsMin = value; }
        }

        private int _clickAndHoldTimeMsMax;
        public int ClickAndHoldTimeMsMax
        {
            get { return _clickAndHoldTimeMsMax; }
            private set { _clickAndHoldTimeMsMax = value; }
        }

        public bool IsScaningForDevices
        {
            get { return _loaderIsScaning.Value; }
        }

        private ReadOnlyObservableCollection<MidiProgramChangeDescription> _midiProgramChangeDescriptions;
        public ReadOnlyObservableCollection<MidiProgramChangeDescription> MidiProgramChangeDescriptions
        {
            get { return _midiProgramChangeDescriptions; }
        }


        /// <summary>
        /// The frame-rate bounds are read-only and copied from AppConstraints when the view model
        /// is created.
        /// </summary>
        private int _fpsMin = AppConstraints.FpsMin;
        public int FpsMin
        {
            get { return _fpsMin; }
        }

        private int _fpsMax = AppConstraints.FpsMax;
        public int FpsMax
        {
            get { return _fpsMax; }
        }

        public IOutputService OutputService
        {
            get { return _outputService; }
            set { this.RaiseAndSetIfChanged(ref _outputService, value); }
        }

        private ReadOnlyObservableCollection<OutputConfig> _devicesViewModel;
        public ReadOnlyObservableCollection<OutputConfig> OutputConfigs
        {
            get { return _devicesViewModel; }
        }

        public AudioControl AudioControl
        {
            get { return _audioControl; }
            set { this.RaiseAndSetIfChanged(ref _audioControl, value); }
        }

        /// <summary>
        /// Read live from Preferences.AudioConfig each time, so the two properties below follow the
        /// setting without caching it.
        /// </summary>
        private bool IsAudioClockEnabled => Preferences.AudioConfig.IsAudioClockEnabled;

        /// <summary>
        /// A disabled clock always shows "off". An enabled clock shows its lock state, and a
        /// missing clock or any other state shows "searching".
        /// </summary>
        public string AudioClockStateText
        {
            get
            {
                if (!IsAudioClockEnabled)
                {
                    return FindLocalizedStringOrReturnTheKey("SettingsAudioClockOff");
                }

                return _audioTempoClock?.LockState switch
                {
                    AudioClockLockState.Locked => FindLocalizedStringOrReturnTheKey("SettingsAudioClockLocked"),
                    AudioClockLockState.Freewheeling => FindLocalizedStringOrReturnTheKey("SettingsAudioClockFreewheeling"),
                    _ => FindLocalizedStringOrReturnTheKey("SettingsAudioClockSearching")
                };
            }
        }

        public bool IsAudioClockEngaged
        {
            get
            {
                // False when the clock is disabled or missing, because a null LockState matches
                // neither pattern.
                return IsAudioClockEnabled &&
                       _audioTempoClock?.LockState is AudioClockLockState.Locked or AudioClockLockState.Freewheeling;
            }
        }

        public ReactiveCommand<Unit, Unit> RealignAudioClockCommand { get; private set; }

        private void OnAudioClockStateChanged(object sender, AudioClockLockState state)
        {
            // Posting queues the refresh on Avalonia's UI thread, whichever thread raised the
            // lock-state event.
            Dispatcher.UIThread.Post(RaiseAudioClockPropertiesChanged);
        }

        // OnCalnoRioAudioClockPropertyChanged (another product's CalnoRioAudioClock) is cut; the
        // clock's LockStateChanged event reaches OnAudioClockStateChanged.

        private string _licensePassword;
        /// <summary>
        /// Plain setter with no change notification; the value is only stored here.
        /// </summary>
        public string LicensePassword
        {
            get { return _licensePassword; }
            set { _licensePassword = value; }
        }


        public string HardwareId => _hardwareId;

        public ReactiveCommand<Unit, string> BrowseForOutputDebugFolderCommand { get; private set; }
    }
}
