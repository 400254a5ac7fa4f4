/*
 * Holds the preferences dialog's commands, audio trigger editing and disposal logic, plus its
 * source-generated reactive state. Each clipboard command is built by a private factory that also
 * binds the command's IsExecuting stream to an Executing property through an out-assigned helper
 * field, so a factory must run before its Executing property is read. Audio triggers live in
 * Preferences.AudioConfig: user triggers get rising indexes and cycling colours, while an auto
 * beat trigger with index -1 is kept at the head of the list to match the IsAutoBeatEnabled
 * toggle. Dispose unhooks handlers, flushes pending settings and reports analytics for settings
 * that differ from the values held in the _analytics fields.
 */
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Avalonia;
using Avalonia.Threading;
using RalvoVo.Contracts.Analytics;
using RALBENOR.Audio;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Models;
using RALBENOR.Data;
using RALBENOR.Dialogs;
using RALBENOR.Merge.AudioClock;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.Utils.Models;
using RALBENOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using Sentry;

namespace RALBENOR.Dialogs;

public sealed partial class PreferencesModelView : RalbenorBaseViewModel, IPreferencesModelView, IDebuggingOptionsViewModel {
    /// <summary>
    /// Separate from the base Disposables; Dispose releases it just before calling base.Dispose.
    /// </summary>
    private readonly CompositeDisposable _preferenceDisposable = [];

    public ReactiveCommand<Unit, Unit> ChangeLicenseCommand { get; set; }

    public ReactiveCommand<Unit, Unit> DeactivateMachineCommand { get; set; }

    /// <summary>
    /// Command for copying MIDI Service update subscription link to clipboard
    /// </summary>
    public ICommand MidiServiceUpdateSubscriptionCommand { get; private set; }

    /// <summary>
    /// Command for scanning devices.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ScanForDevices { get; set; }

    /// <summary>
    /// Produces the list of database versions offered for download.
    /// </summary>
    public ReactiveCommand<Unit, IEnumerable<DeviceDatabaseUpdateDescription>> ReloadDevicesDatabaseRemoteVersionsCommand { get; private set; }

    /// <summary>
    /// Input and output are the same description type, so a result can be handed straight on to
    /// ReplaceRalbenorDatabaseCommand.
    /// </summary>
    public ReactiveCommand<DeviceDatabaseUpdateDescription, DeviceDatabaseUpdateDescription> DownloadDeviceDatabaseVersionCommand { get; private set; }

    public ReactiveCommand<DeviceDatabaseUpdateDescription, DeviceDatabaseUpdateDescription> ReplaceRalbenorDatabaseCommand { get; private set; }

    public ReactiveCommand<IPreferencesModelView, IPreferencesModelView> UpdateCurrentRalbenorVersionCommand { get; private set; }

    // OpenProManagerDialogCommand (the device window of another version) is cut: device settings
    // open as the embedded DeviceDetailViewModel page.

    /// <summary>
    /// Command to save the app settings
    /// </summary>
    public ReactiveCommand<Unit, Unit> SaveAppSettingsCommand { get; private set; }

    /// <summary>
    /// Command for validating artnet configs for duplicated ports
    /// </summary>
    public ReactiveCommand<Unit, bool> ValidateArtNetConfigsCommand { get; private set; }

    /// <summary>
    /// Command to copy the hardware id to clipboard
    /// </summary>
    public ICommand CopyHardwareIdCommand { get; private set; }

    public ICommand CopyVoucherCodeCommand { get; private set; }

    /// <summary>
    /// Reading this before CopyHardwareIdCommandBack has run throws, because that method assigns
    /// the helper through its out parameter.
    /// </summary>
    public bool CopyHardwareIdCommandExecuting => _copyHardwareIdCommandExecuting.Value;

    private ObservableAsPropertyHelper<bool> _copyHardwareIdCommandExecuting;
    private ICommand CopyHardwareIdCommandBack() {

        // The lambda's parameter is the cancellation token that ReactiveCommand passes in,
        // forwarded to the clipboard call.
        ReactiveCommand<Unit, Unit> command = ReactiveCommand.CreateFromTask(async _ => {
            // A null hardware id is copied as an empty string, so the clipboard is still
            // overwritten.
            string? hardwareId = _hardwareIdProvider.GetHardwareId();

            // Providing a default empty string if hardwareId is null, assuming EnsureClipboardContext expects a string
            await _platformInteropProvider.CopyToClipboardAsync(hardwareId ?? string.Empty, _);
            UiLogger.LogDebug(FindLocalizedStringOrReturnTheKey("License_ClipboardCopied"));
        });
        this.LogExceptions(command);
        // The property subscription joins Disposables, so it ends when the base view model is
        // disposed.
        _ = command.IsExecuting.ToProperty(this, o => o.CopyHardwareIdCommandExecuting, out _copyHardwareIdCommandExecuting).AddToCompositeDisposable(Disposables);
        return command;
    }

    public bool CopyVoucherCodeCommandExecuting => _copyVoucherCodeCommandExecuting.Value;

    private ObservableAsPropertyHelper<bool> _copyVoucherCodeCommandExecuting;

    private ICommand CopyVoucherCodeCommandBack() {
        ReactiveCommand<Unit, Unit> command = ReactiveCommand.CreateFromTask(async _ => {
            // Reads the generated ChangeLicenseVoucher property, which wraps the
            // _changeLicenseVoucher field below.
            string? licenseCode = ChangeLicenseVoucher;
            await _platformInteropProvider.CopyToClipboardAsync(licenseCode ?? string.Empty, _);
            UiLogger.LogDebug(FindLocalizedStringOrReturnTheKey("License_ClipboardCopied"));
        });

        _ = command.IsExecuting.ToProperty(this, o => o.CopyVoucherCodeCommandExecuting, out _copyVoucherCodeCommandExecuting).AddToCompositeDisposable(Disposables);
        return command;
    }

    /// <summary>
    /// Command to copy Offline Hardware Id to clipboard
    /// </summary>
    public ICommand CopyOfflineHardwareIdCommand { get; private set; }

    public bool CopyOfflineHardwareIdCommandExecuting => _copyOfflineHardwareIdCommandExecuting.Value;

    private ObservableAsPropertyHelper<bool> _copyOfflineHardwareIdCommandExecuting;
    private ICommand CopyOfflineHardwareIdCommandBack() {

        // The command's cancellation token is passed into CopyOfflineHardwareIdAsync.
        ReactiveCommand<Unit, Unit> command = ReactiveCommand.CreateFromTask(CopyOfflineHardwareIdAsync);
        this.LogExceptions(command);
        _ = command.IsExecuting.ToProperty(this, o => o.CopyOfflineHardwareIdCommandExecuting, out _copyOfflineHardwareIdCommandExecuting).AddToCompositeDisposable(Disposables);
        return command;
    }

    private Task CopyOfflineHardwareIdAsync(CancellationToken cancellationToken) {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Holds a trigger's Index value, not its list position; RemoveTrigger resets it to -1 when the
    /// selected trigger is deleted.
    /// </summary>
    private int _selectedTriggerIndex;

    public int SelectedTriggerIndex {
        get => _selectedTriggerIndex;
        set => this.RaiseAndSetIfChanged(ref _selectedTriggerIndex, value);
    }

    private TriggerMode _spectrumViewMode;

    public TriggerMode SpectrumViewMode {
        get => _spectrumViewMode;
        set => this.RaiseAndSetIfChanged(ref _spectrumViewMode, value);
    }
    
    /// <summary>
    /// Created on first access and cached, so every binding shares one command instance.
    /// </summary>
    public ICommand AddTriggerCommand => _addTriggerCommand ?? (_addTriggerCommand = ReactiveCommand.Create(AddTrigger));
    private ICommand? _addTriggerCommand;

    /// <summary>
    /// The parameter is a trigger's Index; -1 is ignored by RemoveTrigger.
    /// </summary>
    public ICommand RemoveTriggerCommand => _removeTriggerCommand ?? (_removeTriggerCommand = ReactiveCommand.Create<int>(RemoveTrigger));
    private ICommand? _removeTriggerCommand;

    /// <summary>
    /// Eight colours, used in turn as triggers are added.
    /// </summary>
    private static readonly string[] TriggerColors = ["#9B59B6", "#1ABC9C", "#F39C12", "#E91E63", "#00BCD4", "#FF5722", "#8BC34A", "#FF9800"];

    private void AddTrigger() {
        // Does nothing until Preferences and its AudioConfig exist.
        AudioConfig? config = Preferences?.AudioConfig;
        if (config == null) return;
        // The count includes the auto beat trigger when present. Example: three triggers gives 3 %
        // 8 = 3, so the new trigger is "#E91E63"; a ninth wraps back to index 0.
        int colorIndex = config.Triggers.Count % TriggerColors.Length;
        AudioTrigger newTrigger = new AudioTrigger {
            Index = config.NextTriggerIndex,
            Name = $"Trigger {config.NextTriggerIndex}",
            FreqFrom = 200,
            FreqTo = 2000,
            Gain = 50,
            HexColor = TriggerColors[colorIndex]
        };
        // New triggers start at 200–2000 Hz with gain 50 and are appended after any auto beat
        // trigger.
        config.Triggers.Add(newTrigger);
        // Advancing the counter after each add means indexes freed by RemoveTrigger are not handed
        // out again by this method.
        config.NextTriggerIndex++;
        // Selects the new trigger so the editor shows it at once.
        SelectedTriggerIndex = newTrigger.Index;
    }

    private void RemoveTrigger(int index) {
        // An index of -1 returns at once, so the auto beat trigger (index -1) cannot be removed
        // here; only its toggle removes it.
        if (index == -1) return;
        AudioConfig? config = Preferences?.AudioConfig;
        if (config == null) return;
        // An unknown index is a no-op, as is a missing config.
        AudioTrigger? trigger = config.FindTriggerByIndex(index);
        if (trigger == null) return;
        // Clears the selection only when the removed trigger was selected; other selections keep
        // their index.
        config.Triggers.Remove(trigger);
        if (SelectedTriggerIndex == index)
            SelectedTriggerIndex = -1;
    }

    private void WireAudioConfig() {
        AudioConfig? config = Preferences?.AudioConfig;
        if (config == null) return;

        // Add or remove auto beat trigger based on toggle at startup
        AudioTrigger? autoBeat = config.FindTriggerByIndex(-1);
        // Reconciles the list with the saved toggle once at startup, so a stale or missing auto
        // beat entry is fixed before the user sees it.
        if (config.IsAutoBeatEnabled && autoBeat == null) {
            // Inserting at position 0 keeps the auto beat trigger first in the list.
            config.Triggers.Insert(0, CreateAutoBeatTrigger());
        } else if (!config.IsAutoBeatEnabled && autoBeat != null) {
            config.Triggers.Remove(autoBeat);
        }

        // Only toggle during use
        _ = config
            .WhenAnyValue(c => c.IsAutoBeatEnabled)
            .Skip(1)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(isEnabled => {
                // WhenAnyValue emits the current value on subscribe; Skip(1) drops it because the
                // block above already handled it. The existence checks prevent duplicate inserts
                // or removing an absent trigger.
                AudioTrigger? existing = config.FindTriggerByIndex(-1);
                if (isEnabled && existing == null) {
                    // The change is applied on RxApp.MainThreadScheduler, so the collection is
                    // modified on the UI scheduler.
                    config.Triggers.Insert(0, CreateAutoBeatTrigger());
                } else if (!isEnabled && existing != null) {
                    config.Triggers.Remove(existing);
                }
            })
            .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Index -1 is what FindTriggerByIndex(-1) looks for; the 60–150 Hz band in Beat mode sets it
    /// apart from user triggers.
    /// </summary>
    private static AudioTrigger CreateAutoBeatTrigger() {
        return new AudioTrigger {
            Index = -1,
            Name = "Auto Beat",
            FreqFrom = 60,
            FreqTo = 150,
            Gain = 50,
            HexColor = "#00C8DC",
            Mode = TriggerMode.Beat,
        };
    }



    // ── Analytics helpers ────────────────────────────────────────────────────

    private static void TrackLicenseEvent(AnalyticsEventDef eventDef, Dictionary<string, object>? extra = null) {
        // Analytics exceptions are caught and discarded, so a tracking failure cannot interrupt
        // the caller, including Dispose.
        try {
            // Every event carries page = "preferences"; keys in extra are copied after it and
            // overwrite any of the same name, "page" included.
            var meta = new Dictionary<string, object> { ["page"] = "preferences" };
            if (extra != null) {
                foreach (var kvp in extra) meta[kvp.Key] = kvp.Value;
            }
            // The analytics service is resolved from the static App.ServiceProvider on each call
            // rather than injected.
            App.ServiceProvider.GetRequiredService<IAnalyticsService>().Track(eventDef, meta);
        } catch { }
    }

    private string _analyticsLanguage = "";
    private string _analyticsUpdateChannel = "";
    private bool _analyticsAutoDownload;

    public override void Dispose() {
        // The MIDI subscription manager of another version is nowhere; the audio clock handler the
        // constructor attached is the one to unhook here.
        if (_audioTempoClock != null) {
            // Detaching the handler stops the clock from calling into this disposed view model and
            // keeping it alive.
            _audioTempoClock.LockStateChanged -= OnAudioClockStateChanged;
        }
        // Only detaches when Preferences and AudioConfig are still present.
        if (Preferences?.AudioConfig is { } ac) {
            ac.PropertyChanged -= OnAudioConfigPropertyChanged;
        }
        // The null check allows Dispose to run when the MIDI disposables were never created.
        _midiDisposables?.Dispose();
        // Pending settings are written through the app settings' own debounced save.
        AppSettings.FlushPendingSave();

        // Track settings changes on dialog close
        try {
            // A null Preferences counts as "", so if the stored language was non-empty, a change
            // event is still sent.
            string currentLang = Preferences?.SelectedLanguage ?? "";
            if (currentLang != _analyticsLanguage) {
                // Example: stored "en" and current "de" sends LanguageChanged with from "en" and
                // to "de"; equal values send nothing.
                TrackLicenseEvent(AnalyticsEvents.LanguageChanged, new Dictionary<string, object> {
                    ["from"] = _analyticsLanguage, ["to"] = currentLang
                });
            }

            // The update channel is compared as its ToString() text.
            string currentChannel = Preferences?.SelectedUpdateChannel.ToString() ?? "";
            if (currentChannel != _analyticsUpdateChannel) {
                TrackLicenseEvent(AnalyticsEvents.UpdateChannelChanged, new Dictionary<string, object> {
                    ["from"] = _analyticsUpdateChannel, ["to"] = currentChannel
                });
            }

            // Only the new value is sent, since a bool change implies the old one.
            bool currentAutoDownload = Preferences?.AutoDownloadUpdates ?? false;
            if (currentAutoDownload != _analyticsAutoDownload) {
                TrackLicenseEvent(AnalyticsEvents.AutoDownloadUpdatesToggled, new Dictionary<string, object> {
                    ["enabled"] = currentAutoDownload
                });
            }
        } catch { }

        // Released after analytics so Preferences is still readable above.
        _preferenceDisposable.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// [Reactive] makes the source generator add a public property that raises change
    /// notifications; the same applies to every field marked this way below.
    /// </summary>
    [Reactive]
    private bool _isAccountSelected;  // Default to showing the normal license page

    [Reactive]
    private bool _isLicenseServerUnreachable;

    [Reactive]
    private string _regionalStoreLink = string.Empty;

    [Reactive]
    private string _perpetualModeStatusText = string.Empty;

    [Reactive]
    private DeviceDatabaseUpdateDescription? _lastDownloadedDeviceDatabaseUpdateDescription;

    [Reactive]
    private string? _outputDebugFolder;

    [Reactive]
    private bool _outputDebugActive;

    /// <summary>
    /// A ushort counter of scans.
    /// </summary>
    [Reactive]
    private ushort _scanForDevicesExecutionCount;

    [Reactive]
    private string _subPageTitle = string.Empty; // Default value added

    [Reactive]
    private OutputConfig? _selectedOutputDevice;

    /// <summary>
    /// Holds the embedded device settings page shown in place of a separate window.
    /// </summary>
    [Reactive]
    private object _deviceDetailViewModel;

    [Reactive]
    private string _subDevicePageTitle = string.Empty;

    [Reactive]
    private object _subDeviceDetailViewModel;

    [Reactive]
    private LicenseSubPage _selectedLicenseSubPage;

    [Reactive]
    private string _changeLicenseEmail = string.Empty;

    [Reactive]
    private string _changeLicensePassword = string.Empty;
    /// <summary>
    /// Read by CopyVoucherCodeCommandBack when copying the voucher.
    /// </summary>
    [Reactive]
    private string _changeLicenseVoucher = string.Empty;

    // FootswitchA properties
    [Reactive]
    private bool _footswitchEnabled;

    [Reactive]
    private string _footswitchASelectedType = string.Empty;

    /// <summary>
    /// Footswitch A and B share one view model interface, so both are edited the same way.
    /// </summary>
    [Reactive]
    private IFootswitchConfigViewModel _footswitchA;

    // FootswitchB properties
    [Reactive]
    private IFootswitchConfigViewModel _footswitchB;

    // Footswitch global properties
    [Reactive]
    private int _footswitchDoubleClickTimeMs;

    [Reactive]
    private int _footswitchClickAndHoldTimeMs;

    // MIDI footswitch overrides
    [Reactive]
    private int _midiDoubleClickTimeMs;

    [Reactive]
    private int _midiClickAndHoldTimeMs;

    // FootswitchA properties
    [Reactive]
    private string _footswitchAMessage = string.Empty;

    [Reactive]
    private string _footswitchBMessage = string.Empty;

    /// <summary>
    /// Holds the text shown when ValidateArtNetConfigsCommand finds a problem.
    /// </summary>
    [Reactive]
    private string _messageArtNetConfigsInvalid = string.Empty;

    [Reactive]
    private string _title;
}
