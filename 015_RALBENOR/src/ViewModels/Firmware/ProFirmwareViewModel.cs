/*
 * Drives the firmware-update dialog for one Pro device and rebuilds the panel's whole state from
 * scratch on every change. The installed version comes from the device patch store. The image
 * comes either from a file the user chose or from an embedded resource. Flash records an attempt,
 * sends the flash delegate's phase and percent callbacks onto the UI scheduler to move that
 * attempt forward, then rereads the version. BuildState then picks the panel state from the
 * attempt, the chosen file and whether the installed version matches an embedded image. Disposing
 * cancels any browse, read, flash or reread still running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.DependencyInjection;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Output.ProManaged;
using ReactiveUI;

namespace RALBENOR.ViewModels.Firmware;

/// <summary>
/// Firmware update of a Pro console, either from one of the images embedded in the
/// application or from a file chosen on disk.
/// </summary>
public sealed partial class ProFirmwareViewModel : RalbenorBaseViewModel
{
    /// <summary>
    /// Indices into Steps. FirmwareSteps compares them with FlashAttempt.Current, so their order is
    /// the order in which steps are shown and advanced.
    /// </summary>
    private const int PausingStepIndex = 0;
    private const int PreparingStepIndex = 1;
    private const int SwitchingStepIndex = 2;
    private const int InstallingStepIndex = 3;
    private const int ResumingStepIndex = 4;

    /// <summary>
    /// Localization keys, one per step. The pausing and installing captions are passed to LocFormat
    /// with the line name and the target as arguments.
    /// </summary>
    private static readonly string[] Steps =
    [
        "DmxUsbProFw_StepPausing",
        "DmxUsbProFw_StepPreparing",
        "DmxUsbProFw_StepSwitching",
        "DmxUsbProFw_StepInstalling",
        "DmxUsbProFw_StepResuming",
    ];

    private readonly ProFirmwareLine _line;
    private readonly string _deviceId;
    /// <summary>
    /// Takes the image bytes, a phase callback, a percent callback and a token. Flash wraps both
    /// callbacks so that their effects run on _ui.
    /// </summary>
    private readonly Func<byte[], Action<ProFirmwareUpdatePhase>, Action<int>, CancellationToken, Task> _flash;
    private readonly Func<CancellationToken, Task> _rereadVersion;
    private readonly IScheduler _ui;
    /// <summary>
    /// Its token goes to the browse, read, flash and reread calls, so closing the dialog stops
    /// them. Flash's catch filter also checks it to tell a close apart from a failure.
    /// </summary>
    private readonly CancellationTokenSource _closeCts = new();

    /// <summary>
    /// Firmware of the runtime state whose DeviceId equals _deviceId, or null when the store holds
    /// no such state.
    /// </summary>
    private FirmwareVersion? _deviceVersion;

    /// <summary>
    /// The file chosen on disk, by name and content. Cleared once an update succeeded.
    /// </summary>
    private (string Name, byte[] Bytes)? _chosen;

    /// <summary>The update in flight, or the last one if it failed.</summary>
    private FlashAttempt? _attempt;

    /// <summary>
    /// One run of the update, from target to outcome.
    /// </summary>
    private sealed class FlashAttempt(string target)
    {
        /// <summary>The version or file name the run installs.</summary>
        public string Target { get; } = target;

        /// <summary>The index of the step the run is on.</summary>
        public int Current { get; set; }

        /// <summary>The progress of the install step, in percent.</summary>
        public int Progress { get; set; }

        /// <summary>Whether the run has failed.</summary>
        public bool Failed { get; set; }
    }

    /// <summary>
    /// The source generator turns this into an IsUpdating property that raises change
    /// notifications. It is true from the start of Flash until its finally block.
    /// </summary>
    [ReactiveUI.SourceGenerators.Reactive]
    private bool _isUpdating;

    public ProFirmwareViewModel(
        ViewModelServices services,
        ProFirmwareLine line,
        string deviceId,
        Func<byte[], Action<ProFirmwareUpdatePhase>, Action<int>, CancellationToken, Task> flash,
        Func<CancellationToken, Task> rereadVersion,
        IScheduler? ui = null) : base(services)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(deviceId);
        ArgumentNullException.ThrowIfNull(flash);
        ArgumentNullException.ThrowIfNull(rereadVersion);

        _line = line;
        _deviceId = deviceId;
        _flash = flash;
        _rereadVersion = rereadVersion;
        // A scheduler can be passed in; otherwise callbacks and store changes are observed on the
        // ReactiveUI main-thread scheduler.
        _ui = ui ?? RxApp.MainThreadScheduler;

        // The panel calls back into Flash and SelectFirmware. It gets a list of options only when
        // the line offers a choice, otherwise null.
        Panel = new FirmwarePanelViewModel(
            services,
            new FirmwareDeviceProfile(line.Name, line.ArtFile, ".bin", line.ImportHintKey),
            Flash,
            SelectFirmware,
            line.OffersAChoice ? line.Images.Select(i => i.Option).ToList() : null,
            null);
        Panel.DisposeWith(Disposables);

        // The version is read once here. Later changes arrive through StateChanged on _ui, each
        // followed by a rebuild of the panel.
        _deviceVersion = CurrentVersion(services.DevicePatchStore.Current);

        services.DevicePatchStore.StateChanged
            .ObserveOn(_ui)
            .Subscribe(state =>
            {
                _deviceVersion = CurrentVersion(state);
                Apply();
            })
            .DisposeWith(Disposables);

        // WhenAnyValue also emits the current value on subscription, so this runs once during
        // construction and gives the panel its first state.
        this.WhenAnyValue(x => x.LocalizationStrings)
            .Subscribe(localizations =>
            {
                Panel.LocalizationStrings = localizations;
                Apply();
            })
            .DisposeWith(Disposables);
    }

    /// <summary>The dialog's picker and step set, handed to the host.</summary>
    public FirmwarePanelViewModel Panel { get; }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Cancelling before disposing lets awaited operations see the cancellation.
        _closeCts.Cancel();
        _closeCts.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// An exception from ChosenFile, such as a missing resource, escapes before any attempt exists.
    /// A cancellation caused by closing escapes after the finally block resets IsUpdating.
    /// </summary>
    private async Task Flash(FirmwareOption? option)
    {
        (byte[] bytes, string target) = ChosenFile(option);

        var attempt = new FlashAttempt(target);
        _attempt = attempt;
        IsUpdating = true;
        Apply();

        // Phases go through Advance, so a late or repeated phase never moves the step back.
        void ReportPhase(ProFirmwareUpdatePhase phase) =>
            _ui.Schedule(() => Advance(attempt, StepIndex(phase)));

        void ReportProgress(int percent) =>
            _ui.Schedule(() =>
            {
                attempt.Progress = percent;
                Apply();
            });

        try
        {
            try
            {
                // Stays awaiting until the delegate finishes. Meanwhile the callbacks keep
                // updating this attempt through _ui.
                await _flash(bytes, ReportPhase, ReportProgress, _closeCts.Token);

                // The device has reset to boot the new firmware: drop the file and
                // read the installed version back.
                Advance(attempt, ResumingStepIndex);
                // Clearing the attempt makes BuildState fall back to comparing versions. The
                // Resuming step shown by Advance above stays visible until the reread finishes and
                // the finally block, or a store change, rebuilds the panel.
                _attempt = null;
                _chosen = null;

                await _rereadVersion(_closeCts.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !_closeCts.IsCancellationRequested)
            {
                // Reached for every exception except an OperationCanceledException raised after
                // the dialog closed. The attempt stays in _attempt, so the panel shows the Failed
                // state with its steps.
                UiLogger.LogInfo($"{_line.Name} firmware: the update stopped: {ex.Message}");
                attempt.Failed = true;
            }
        }
        finally
        {
            IsUpdating = false;
            Apply();
        }
    }

    /// <summary>
    /// Lets the user choose a firmware file on disk and offers it for the next update.
    /// </summary>
    private async Task SelectFirmware()
    {
        string? path = await Services.DialogManager
            .ShowBrowseFileDialogAsync(
                LocFormat("DmxUsbProFw_ChooseFile", _line.Name),
                ".bin",
                _closeCts.Token);
        // A null or empty path means the user dismissed the dialog; the current choice is kept.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        byte[] bytes = await Services.FilesystemProvider
            .ReadAllBytesAsync(path, _closeCts.Token);

        // A new file replaces any earlier choice and clears a failed attempt, so the panel offers
        // the file as an update.
        _chosen = (Path.GetFileName(path), bytes);
        _attempt = null;
        Apply();
    }

    /// <summary>
    /// The file and version to act on, preferring the chosen file and falling back
    /// to the embedded image of the selected option.
    /// </summary>
    private (byte[] Bytes, string Version) ChosenFile(FirmwareOption? option)
    {
        // A chosen file always wins over the option. Its file name serves as the version string.
        if (_chosen is { } chosen)
        {
            return (chosen.Bytes, chosen.Name);
        }

        // An unmatched option, including null, falls back to the first image. With no images, the
        // indexer throws.
        ProFirmwareImage image = _line.Images.FirstOrDefault(i => i.Option == option)
            ?? _line.Images[0];
        return (ReadEmbeddedImage(image.Resource), image.Option.Version);
    }

    /// <summary>
    /// Copies the whole manifest resource into memory. If it is missing, an
    /// InvalidOperationException is thrown.
    /// </summary>
    private static byte[] ReadEmbeddedImage(string resource)
    {
        using Stream stream = typeof(ProFirmwareViewModel).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("The firmware " + resource + " is not embedded.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private void Advance(FlashAttempt attempt, int stepIndex)
    {
        // Keeps the step monotonic. For example, with Current at 3, a late Preparing callback
        // (index 1) leaves it at 3.
        attempt.Current = Math.Max(attempt.Current, stepIndex);
        Apply();
    }

    /// <summary>
    /// Every phase other than these two maps to the install step. The pausing step is never
    /// reported by a phase; it is the attempt's starting value of 0.
    /// </summary>
    private static int StepIndex(ProFirmwareUpdatePhase phase) => phase switch
    {
        ProFirmwareUpdatePhase.Preparing => PreparingStepIndex,
        ProFirmwareUpdatePhase.EnteringUpdateMode => SwitchingStepIndex,
        _ => InstallingStepIndex,
    };

    private void Apply()
    {
        Panel.Apply(BuildState());
    }

    private FirmwarePanelState BuildState()
    {
        string? installedVersion = _deviceVersion is { } version ? DisplayVersion(version) : null;

        // Checks in priority order: the current or failed attempt, then a chosen file, then a
        // match with an embedded image, then a single-image line, then the choice prompt.
        if (_attempt is { } attempt)
        {
            if (!attempt.Failed)
            {
                return new FirmwarePanelState(
                    FirmwareRingState.Updating,
                    installedVersion,
                    attempt.Target,
                    null,
                    attempt.Progress,
                    FirmwareSteps(attempt),
                    null,
                    null,
                    false,
                    false,
                    null);
            }

            return new FirmwarePanelState(
                FirmwareRingState.Failed,
                installedVersion,
                attempt.Target,
                Loc("DmxUsbProFw_Failed"),
                0d,
                FirmwareSteps(attempt),
                null,
                null,
                true,
                true,
                null);
        }

        if (_chosen is { } chosen)
        {
            return new FirmwarePanelState(
                FirmwareRingState.UpdateAvailable,
                installedVersion,
                chosen.Name,
                LocFormat("DmxUsbProFw_FromFile", chosen.Name),
                0d,
                null,
                null,
                null,
                true,
                true,
                null);
        }

        // Compares Major.Minor strings, so an installed 1.2 counts as up to date only if some
        // image's version is exactly "1.2".
        if (_line.Images.Any(image => image.Option.Version == installedVersion))
        {
            return new FirmwarePanelState(
                FirmwareRingState.UpToDate,
                installedVersion,
                null,
                Loc(_line.OffersAChoice ? "DmxUsbProFw_ChooseBody" : "Firmware_NoUpdateNeeded"),
                0d,
                null,
                null,
                null,
                true,
                true,
                null);
        }

        // A single-image line whose installed version differs offers that image as the target.
        if (!_line.OffersAChoice)
        {
            return new FirmwarePanelState(
                FirmwareRingState.UpdateAvailable,
                installedVersion,
                _line.Images[0].Option.Version,
                Loc("Firmware_NewVersionReady"),
                0d,
                null,
                null,
                null,
                true,
                true,
                null);
        }

        // A line offering a choice, with no match, has no target until the user picks an option or
        // a file.
        return new FirmwarePanelState(
            FirmwareRingState.UpdateAvailable,
            installedVersion,
            null,
            Loc("DmxUsbProFw_ChooseBody"),
            0d,
            null,
            null,
            null,
            true,
            true,
            null);
    }

    /// <summary>
    /// The steps shown for one update, each marked done, running, failed or pending.
    /// </summary>
    private IReadOnlyList<FirmwareStep> FirmwareSteps(FlashAttempt attempt)
    {
        return Steps.Select((captionKey, index) =>
        {
            string caption = index switch
            {
                PausingStepIndex => LocFormat(captionKey, _line.Name),
                InstallingStepIndex => LocFormat(captionKey, attempt.Target),
                _ => Loc(captionKey),
            };

            // With Current 3, steps 0–2 are Done, step 3 is Current, and step 4 is Pending. If the
            // attempt failed, step 3 is Failed instead.
            FirmwareStepStatus status = index < attempt.Current
                ? FirmwareStepStatus.Done
                : index > attempt.Current
                    ? FirmwareStepStatus.Pending
                    : attempt.Failed
                        ? FirmwareStepStatus.Failed
                        : FirmwareStepStatus.Current;

            // The percentage appears only on the install step, and only while the run is on that
            // step and has not failed.
            string? detail = index == InstallingStepIndex
                && attempt.Current == InstallingStepIndex
                && !attempt.Failed
                ? $"{attempt.Progress}%"
                : null;

            return new FirmwareStep(caption, status, detail);
        }).ToList();
    }

    private FirmwareVersion? CurrentVersion(DevicePatchState state) =>
        state.RuntimeStates
            .FirstOrDefault(Matches)?.Firmware;

    private static string DisplayVersion(FirmwareVersion version) =>
        $"{version.Major}.{version.Minor}";

    /// <summary>
    /// Falls back to the key itself when no strings are loaded or the value is missing or empty.
    /// </summary>
    private string Loc(string key) =>
        LocalizationStrings is { } strings && strings.TryGetValue(key, out string? value) && !string.IsNullOrEmpty(value)
            ? value
            : key;

    private string LocFormat(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Loc(key), args);

    private bool Matches(DeviceRuntimeState runtime)
    {
        return runtime.DeviceId == _deviceId;
    }
}
