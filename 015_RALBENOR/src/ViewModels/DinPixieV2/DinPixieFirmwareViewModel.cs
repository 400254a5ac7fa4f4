/*
 * Drives the firmware page for one device, identified by its USB serial. It combines five sources
 * into bindable properties and a FirmwarePanelState: the unit found through the registry, the
 * current or last update from the update service, an offered image, a pending-restore record, and
 * a hardware probe. The offered image comes from a bundled resource, the feed, or a file the user
 * chose. Registry, update-service, unit and progress events are marshalled to the UI scheduler
 * and, like localization changes, end in RenderState, which recomputes every bound property from
 * the fields instead of patching them. Background reads check epochs or object references before
 * writing, so stale answers are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Models;
using RALBENOR.DependencyInjection;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Output.ProManaged.FirmwareConverters;
using RALBENOR.Utils.Devices.Firmwares;
using RALBENOR.ViewModels.Firmware;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// One DIN Pixie on the Firmware page: what is installed, what is offered, and the
/// buttons that fit it.
/// </summary>
public sealed partial class DinPixieFirmwareViewModel : RalbenorBaseViewModel
{
    /// <summary>
    /// Key under which the firmware feed is read and its files downloaded.
    /// </summary>
    internal const string NoticeId = "din-pixie";

    /// <summary>
    /// Used only to show the written size once the write step is past; with PageSize, Kilobytes
    /// gives 1536 * 512 / 1024 = 768.
    /// </summary>
    private const int ImagePages = 1536;
    private const int PageSize = 512;

    /// <summary>
    /// Accepts only major.minor with optional surrounding whitespace: ' 2.14 ' matches with groups
    /// 2 and 14, while '2.14.1' or 'v2.14' do not.
    /// </summary>
    private static readonly Regex VersionRegex = new(@"^\s*(\d+)\.(\d+)\s*$", RegexOptions.CultureInvariant);

    private readonly string _usbSerial;
    private readonly IDinPixieUnitRegistry _registry;
    private readonly IDinPixieFirmwareUpdates _updates;
    private readonly ResourceFirmwareDescription? _published;
    private readonly IFirmwareConverter _converter;
    /// <summary>
    /// Cancelled in Dispose; linked into dialogs and restores and passed to the probe, pending
    /// check and catalog load, so these stop with the page.
    /// </summary>
    private readonly CancellationTokenSource _pageLifetime = new();
    /// <summary>
    /// Assigning a new subscription disposes the old one, so only the current unit's Changed event
    /// is observed.
    /// </summary>
    private readonly SerialDisposable _unitChanges = new();
    /// <summary>
    /// Same for progress: only the current update's ProgressChanged is observed.
    /// </summary>
    private readonly SerialDisposable _stateChanges = new();

    /// <summary>
    /// Restore outcomes for the current update, at most one per kind (Show true for the show, false
    /// for settings); cleared whenever the update object changes.
    /// </summary>
    private readonly List<(DinPixieRestoreResult Result, bool Show)> _lastRestores = new();

    private IDinPixieUnit? _unit;
    private DinPixieFirmwareUpdate? _firmwareUpdate;
    private DinPixieFirmwareImage? _loadedImage;
    private string? _loadedFileName;
    /// <summary>
    /// Refusal of the last chosen file; RenderState passes it to DinPixieFirmwareText.Refusal,
    /// whose answer takes precedence over every other refusal.
    /// </summary>
    private DinPixieFirmwareImageRefusal _loadRefusal;
    /// <summary>
    /// The bundled image at first, replaced by a feed image once that downloads and checks out as
    /// the wanted version.
    /// </summary>
    private DinPixieFirmwareImage? _catalogedImage;
    private FirmwareFeedSnapshot? _firmwareFeed;
    /// <summary>
    /// Feed version whose configuration schema does not match the bundled one; shown as a note
    /// instead of being downloaded.
    /// </summary>
    private string? _olderLatest;

    // The last (input, output) pair wins, so an unchanged feed is not rebuilt on every render.
    private (
        FirmwareFeedSnapshot Snapshot,
        DinPixieFirmwareVersion? Running,
        IReadOnlyDictionary<string, string>? Strings,
        IReadOnlyList<FirmwareRelease> Releases
    )? _releasesCache;

    // Set while an update is being confirmed or a restore runs.
    private bool _isBusy;

    /// <summary>
    /// Unit the last probe was started for; ProbeAsync keeps its answer only while this is still
    /// the same reference, and RenderState trusts _hardware only for it.
    /// </summary>
    private IDinPixieUnit? _hardwareUnit;
    /// <summary>
    /// Null while the probe for _hardwareUnit is outstanding, which RenderState treats as probe
    /// pending.
    /// </summary>
    private DinPixieHardwareProbe? _hardware;

    /// <summary>
    /// The ReactiveUI source generator turns each [Reactive] field into a notifying property named
    /// in PascalCase without the underscore; RenderState writes all of them.
    /// </summary>
    [Reactive]
    private string _installedText = string.Empty;

    [Reactive]
    private string? _publishedText;

    [Reactive]
    private string? _fileText;

    [Reactive]
    private string? _refusalText;

    [Reactive]
    private string? _warningText;

    [Reactive]
    private string? _progressText;

    [Reactive]
    private double _progressPercent;

    /// <summary>
    /// True while an update runs or _isBusy is set; it gates the reset command, CanUpdate and every
    /// recovery and restore offer.
    /// </summary>
    [Reactive]
    private bool _isWorking;

    [Reactive]
    private DinPixieV2SaveResult? _result;

    [Reactive]
    private bool _canUpdate;

    /// <summary>
    /// Starts true and turns false only while RenderState finds the bootloader unit ruled out by
    /// its probe or by the last failure.
    /// </summary>
    [Reactive]
    private bool _isUpdateOffered = true;

    [Reactive]
    private bool _offersPowerCycleRetry;

    [Reactive]
    private bool _offersPaddingRetry;

    [Reactive]
    private bool _offersUpdateWithoutBackup;

    [Reactive]
    private bool _offersRestoreSettings;

    [Reactive]
    private bool _offersRestoreShow;

    [Reactive]
    private bool _canDismiss;

    [Reactive]
    private bool _offersKeepAsIs;

    /// <summary>
    /// Last answer of CheckPendingAsync; cleared while the unit is not V2, an update runs or the
    /// page is closing.
    /// </summary>
    private DinPixiePendingRestore? _pendingRestore;

    // Bumped on every pending-restore check, so only the latest answer is kept.
    private int _pendingEpoch;

    /// <summary>
    /// Unit already asked for a pending restore; reset to null when asking failed, so the unit's
    /// next change asks again.
    /// </summary>
    private IDinPixieUnit? _pendingCheckedUnit;
    /// <summary>
    /// Started in the constructor; a fault is logged by ObserveFault and does not reach the caller.
    /// </summary>
    private readonly Task _catalogLoad;
    private readonly FirmwarePanelViewModel _panel;
    private readonly ReactiveCommand<Unit, Unit> _retryPowerCommand;
    private readonly ReactiveCommand<Unit, Unit> _retryPaddingCommand;
    private readonly ReactiveCommand<Unit, Unit> _unsafeCommand;
    private readonly ReactiveCommand<Unit, Unit> _restoreSettingsCommand;
    private readonly ReactiveCommand<Unit, Unit> _resetCommand;
    private readonly ReactiveCommand<Unit, Unit> _restoreShowCommand;
    private readonly ReactiveCommand<Unit, Unit> _keepCommand;
    private readonly ReactiveCommand<Unit, Unit> _dismissCommand;
    /// <summary>
    /// 1 while a progress render waits on the UI scheduler; Interlocked.Exchange lets only the
    /// first of a burst of ProgressChanged events through, so at most one render is queued at a
    /// time.
    /// </summary>
    private int _progressRenderQueued;

    /// <param name="published"><c>null</c> when there is no bundled DIN Pixie firmware:
    /// the page then offers only what the feed or a chosen file provides.</param>
    public DinPixieFirmwareViewModel(
        ViewModelServices services,
        string usbSerial,
        IDinPixieUnitRegistry registry,
        IDinPixieFirmwareUpdates updates,
        ResourceFirmwareDescription? published
    )
        : base(services)
    {
        // The serial is the key for the registry lookup and the update-service calls, and the
        // filter for their change notices.
        ArgumentException.ThrowIfNullOrEmpty(usbSerial);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(updates);

        _usbSerial = usbSerial;
        _registry = registry;
        _updates = updates;
        _published = published;
        // One converter, tied to the timing provider, serves the bundled, feed and file image
        // checks.
        _converter = DinPixieFirmwareReleases.Converter(services.TimingProvider);

        // Disposed with the view model, so the last unit and progress subscriptions are released.
        _unitChanges.DisposeWith(Disposables);
        _stateChanges.DisposeWith(Disposables);

        // Created before the panel, because the panel's reset tool reads FactoryResetCommand,
        // which returns this field and would still be null otherwise.
        _resetCommand = BuildReactiveCommand(
            ResetAsync,
            this.WhenAnyValue(x => x.IsWorking).Select(x => !x)
        );
        // The panel calls back into UpdateAsync and ApplyFileAsync with the page lifetime token;
        // the argument it passes to the update callback is ignored.
        _panel = new FirmwarePanelViewModel(
            services,
            new FirmwareDeviceProfile(
                "DIN Pixie",
                "din-pixie-top-view.svg",
                ".bin",
                "DinPixieFw_ImportHint"
            ),
            _ => UpdateAsync(_pageLifetime.Token),
            () => ApplyFileAsync(_pageLifetime.Token),
            null,
            [
                new FirmwareTool(
                    "fa-solid fa-rotate-left",
                    "DinPixieFw_ResetTitle",
                    "DinPixieFw_ResetHint",
                    "DinPixieFw_Reset",
                    FactoryResetCommand,
                    "DinPixie.Firmware.FactoryReset"
                ),
            ]
        );
        Panel.DisposeWith(Disposables);
        // Each retry command is enabled by its offer flag, which RenderState sets only for a
        // settled result listing that recovery or status.
        _retryPowerCommand = BuildReactiveCommand(
            () => Retry(padding: false, withoutBackup: false),
            this.WhenAnyValue(x => x.OffersPowerCycleRetry)
        );
        _retryPaddingCommand = BuildReactiveCommand(
            () => Retry(padding: true, withoutBackup: false),
            this.WhenAnyValue(x => x.OffersPaddingRetry)
        );
        _unsafeCommand = BuildReactiveCommand(
            () => Retry(padding: false, withoutBackup: true),
            this.WhenAnyValue(x => x.OffersUpdateWithoutBackup)
        );
        // settings true restores settings only; false restores the show only, through the settings
        // and !settings pair in RestoreAsync.
        _restoreSettingsCommand = BuildReactiveCommand(
            token => RestoreAsync(settings: true, token),
            this.WhenAnyValue(x => x.OffersRestoreSettings)
        );
        _restoreShowCommand = BuildReactiveCommand(
            token => RestoreAsync(settings: false, token),
            this.WhenAnyValue(x => x.OffersRestoreShow)
        );
        _dismissCommand = BuildReactiveCommand(Dismiss, this.WhenAnyValue(x => x.CanDismiss));
        _keepCommand = BuildReactiveCommand(KeepAsIs, this.WhenAnyValue(x => x.OffersKeepAsIs));

        // Update notices for other devices are ignored here.
        Observable.FromEventPattern<string>(h => _updates.Changed += h,
                h => _updates.Changed -= h
            )
            .Where(e =>
                string.Equals(e.EventArgs, _usbSerial, StringComparison.OrdinalIgnoreCase)
            )
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RefreshFirmware(checkPending: true))
            .DisposeWith(Disposables);
        // Registry changes are not filtered by serial: Refresh looks the serial up again and, for
        // an unchanged unit, only re-runs its guarded checks and renders.
        Observable.FromEventPattern<string>(h => _registry.UnitChanged += h,
                h => _registry.UnitChanged -= h
            )
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => Refresh())
            .DisposeWith(Disposables);
        // Also pushes the current strings at subscription, so the panel has them from the start.
        this.WhenAnyValue(x => x.LocalizationStrings)
            .Subscribe(strings => Panel.LocalizationStrings = strings)
            .DisposeWith(Disposables);
        // Skip(1) drops the value WhenAnyValue emits on subscribing; the constructor renders
        // through Refresh and RefreshFirmware just below.
        this.WhenAnyValue(x => x.LocalizationStrings)
            .Skip(1)
            .Subscribe(_ => RenderState())
            .DisposeWith(Disposables);

        // Refresh sets _unit before RefreshFirmware picks up the latest update; the catalog load
        // starts last, after both are in place.
        Refresh();
        RefreshFirmware();
        _catalogLoad = LoadCatalogAsync(published);
        ObserveFault(CatalogLoad);
    }

    /// <summary>The bundled and feed firmware load; tests may await it.</summary>
    internal Task CatalogLoad => _catalogLoad;

    public FirmwarePanelViewModel Panel => _panel;

    public ReactiveCommand<Unit, Unit> RetryAfterPowerCycleCommand => _retryPowerCommand;

    public ReactiveCommand<Unit, Unit> RetryWithPaddingCommand => _retryPaddingCommand;

    public ReactiveCommand<Unit, Unit> UpdateWithoutBackupCommand => _unsafeCommand;

    public ReactiveCommand<Unit, Unit> RestoreSettingsCommand => _restoreSettingsCommand;

    public ReactiveCommand<Unit, Unit> FactoryResetCommand => _resetCommand;

    public ReactiveCommand<Unit, Unit> RestoreShowCommand => _restoreShowCommand;

    public ReactiveCommand<Unit, Unit> KeepAsIsCommand => _keepCommand;

    public ReactiveCommand<Unit, Unit> DismissCommand => _dismissCommand;

    public override void Dispose()
    {
        // Cancelled before base disposal, so dialogs and reads linked to the page stop, and the
        // page-closing checks in UpdateAsync, CheckPendingRestore and ReadHardware see it.
        _pageLifetime.Cancel();
        base.Dispose();
    }

    /// <summary>Checks a firmware file the user chose and offers it when it passes.</summary>
    public async Task LoadFileAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(bytes);

        // Image is null when the bytes are refused; Refusal and Detail then say why.
        var result = await DinPixieFirmwareImage.LoadAsync(bytes, _converter, cancellationToken);
        if (result.Image is null)
            UiLogger.LogInfo(
                $"DIN Pixie {_usbSerial}: firmware file {Path.GetFileName(path)} refused "
                    + $"({result.Refusal}): {result.Detail}"
            );

        // A refused file is still recorded by name, which clears any earlier loaded image, so
        // EffectiveImage offers nothing, not even the cataloged image, until another file passes.
        ApplyImage(Path.GetFileName(path), result.Image, result.Refusal);
    }

    /// <summary>A failed or unfinished update retries its own image; otherwise a chosen
    /// file wins over the cataloged one.</summary>
    private DinPixieFirmwareImage? EffectiveImage()
    {
        // Read once, so every check below sees the same update object.
        var update = _firmwareUpdate;
        // A finished update whose task did not complete successfully, or whose status is not
        // Succeeded, keeps its image on offer, so Update retries those same bytes even after
        // another file was chosen.
        if (
            update is { IsRunning: false }
            && (
                !update.Completion.IsCompletedSuccessfully
                || update.Completion.Result.Status != DinPixieFirmwareUpdateStatus.Succeeded
            )
        )
            return update.Image;

        // _loadedFileName decides, not _loadedImage: once any file is chosen, a refused one yields
        // null here rather than falling back to the cataloged image.
        return _loadedFileName is null ? _catalogedImage : _loadedImage;
    }

    private async Task ApplyFileAsync(CancellationToken cancellationToken)
    {
        // Closing the page cancels the dialog and the read.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _pageLifetime.Token
        );
        var token = lifetime.Token;
        var path = await Services.DialogManager.ShowBrowseFileDialogAsync(
            Text("DinPixieFw_ChooseFile"),
            ".bin",
            token
        );
        // A null or empty path means the dialog was closed without a choice.
        if (string.IsNullOrEmpty(path))
            return;

        var bytes = await Services.FilesystemProvider.ReadAllBytesAsync(path, token);
        await LoadFileAsync(path, bytes, token);
    }

    private async Task ResetAsync(CancellationToken cancellationToken)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _pageLifetime.Token
        );
        var token = lifetime.Token;
        await Services.DialogManager.ShowConfirmationAsync(
            Text("DinPixieFw_ResetConfirmTitle"),
            Text("DinPixieFw_ResetConfirmBody"),
            Services.TimingProvider,
            token,
            Text("DinPixieFw_ResetConfirmNote"),
            true,
            Text("DinPixieFw_ResetConfirm")
        );
    }

    private async Task UpdateAsync(CancellationToken cancellationToken)
    {
        // Re-checked here because the panel can invoke the callback after state has moved on.
        if (!CanUpdate || EffectiveImage() is not { } firmware)
            return;

        // _isBusy raises IsWorking for the length of the dialog, which clears CanUpdate and every
        // recovery and restore offer and disables reset.
        _isBusy = true;
        RenderState();
        try
        {
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _pageLifetime.Token
            );
            var token = lifetime.Token;

            // The warning computed by RenderState is passed as the dialog's note.
            var confirmed = await Services.DialogManager.ShowConfirmationAsync(
                Text("DinPixieFw_ConfirmTitle"),
                Text("DinPixieFw_ConfirmBody"),
                Services.TimingProvider,
                token,
                WarningText,
                false,
                Text("DinPixieFw_Update")
            );
            // The page may have closed while the dialog was open; no update is started then.
            if (confirmed && !_pageLifetime.IsCancellationRequested)
                StartUpdate(new DinPixieFirmwareUpdateRequest(_usbSerial, firmware, null, false, false));
        }
        finally
        {
            // Cleared in finally, so a throwing dialog cannot leave IsWorking stuck on.
            _isBusy = false;
            RenderState();
        }
    }

    private void Retry(bool padding, bool withoutBackup)
    {
        // Only a finished update can be retried, and the retry reuses that update's image, not
        // whatever is offered now.
        if (IsWorking || _firmwareUpdate is not { IsRunning: false } update)
            return;

        StartUpdate(
            new DinPixieFirmwareUpdateRequest(_usbSerial, update.Image, null, withoutBackup, padding)
        );
    }

    private void StartUpdate(DinPixieFirmwareUpdateRequest request)
    {
        try
        {
            // SetFirmwareUpdate subscribes to the new update's progress and clears the previous
            // update's restore outcomes.
            SetFirmwareUpdate(_updates.Start(request));
        }
        catch (InvalidOperationException ex)
        {
            UiLogger.LogInfo(
                "DIN Pixie " + _usbSerial + ": the firmware update was not started: " + ex.Message
            );
            RefreshFirmware();
        }

        RenderState();
    }

    private async Task RestoreAsync(bool settings, CancellationToken cancellationToken)
    {
        // Re-checked because the command can fire after RenderState withdrew the offer.
        if (settings ? !OffersRestoreSettings : !OffersRestoreShow)
            return;

        // The finished update's own backup is used when it has one; otherwise the
        // pending record is restored.
        var update = _firmwareUpdate;
        // Mirrors the fromBackup rule in RenderState, so the restore source matches the one the
        // offer was computed from.
        var fromBackup =
            update is { IsRunning: false, Completion.IsCompletedSuccessfully: true }
            && update.Completion.Result is
            {
                Status: DinPixieFirmwareUpdateStatus.Succeeded,
                Backup.Backup: not null
            };
        _isBusy = true;
        RenderState();
        try
        {
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _pageLifetime.Token
            );
            var token = lifetime.Token;

            // settings and !settings select exactly one part; RestoreAsync uses the update's own
            // backup, RestorePendingAsync the pending record.
            var result = fromBackup
                ? await _updates.RestoreAsync(_usbSerial, settings, !settings, token)
                : await _updates.RestorePendingAsync(_usbSerial, settings, !settings, token);

            // A restore result belongs to the update it was started from.
            if (ReferenceEquals(update, _firmwareUpdate))
            {
                // Replaces the earlier outcome of the same kind only: a second settings restore
                // overwrites the first and leaves the show outcome in place.
                _lastRestores.RemoveAll(record => record.Show == !settings);
                _lastRestores.Add((result, !settings));
            }
        }
        finally
        {
            _isBusy = false;
            RenderState();
        }
    }

    private void KeepAsIs()
    {
        // Re-checked because the command can fire after the pending record was dropped.
        if (!OffersKeepAsIs)
            return;

        _updates.KeepAsIs(_usbSerial);
    }

    private void Dismiss()
    {
        if (!CanDismiss)
            return;

        // RefreshFirmware then reads Latest again, so the view follows whatever the service now
        // reports for this serial.
        _updates.Dismiss(_usbSerial);
        RefreshFirmware();
    }

    /// <summary>Closes a successful result that has nothing left to restore.</summary>
    public void DismissReadResult()
    {
        // Requires a settled update whose task completed and whose status is Succeeded; failed,
        // faulted or cancelled updates stay on screen.
        var succeeded =
            _firmwareUpdate
            is
            {
                IsRunning: false,
                Completion:
                {
                    IsCompletedSuccessfully: true,
                    Result.Status: DinPixieFirmwareUpdateStatus.Succeeded
                },
            };
        // A result that still offers a restore stays open, so the restore is not lost by closing
        // it.
        if (succeeded && !OffersRestoreSettings && !OffersRestoreShow)
            Dismiss();
    }

    private void Refresh()
    {
        // The serial is resolved through its address on every call; a missing address or unit
        // leaves _unit null, which reads as not connected.
        var address = _registry.TryGetAddress(_usbSerial);
        var unit = address is null ? null : _registry.TryGetUnit(address);
        // Resubscribe only when the unit object changes; assigning to the SerialDisposable drops
        // the previous unit's handler.
        if (!ReferenceEquals(unit, _unit))
        {
            _unit = unit;
            _unitChanges.Disposable =
                unit is null
                    ? null
                    : Observable.FromEventPattern(h => unit.Changed += h, h => unit.Changed -= h)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(_ =>
                        {
                            // A unit changing state, for example into bootloader mode or into V2,
                            // may now need a probe or a pending check.
                            ReadHardware();
                            CheckPendingForUnit();
                            RenderState();
                        });
        }

        // Runs even for an unchanged unit; both calls are guarded, so repeated refreshes start no
        // extra device work.
        ReadHardware();
        CheckPendingForUnit();
        RenderState();
    }

    private void CheckPendingForUnit()
    {
        var unit = _unit;
        // Each unit object is asked once it reports V2, and asked again only after a CouldNotCheck
        // answer reset _pendingCheckedUnit; a unit first seen in another state is asked on a later
        // change.
        if (unit is null || ReferenceEquals(unit, _pendingCheckedUnit))
            return;

        if (unit.Snapshot?.Kind == DinPixieUnitKind.V2)
        {
            _pendingCheckedUnit = unit;
            CheckPendingRestore();
        }
    }

    private void CheckPendingRestore()
    {
        // The epoch is bumped even when no check starts, so an answer still in flight is
        // discarded. Example: call A takes epoch 3, an update then starts, and call B takes 4 and
        // clears the record; A returns with 3 ≠ 4 and is dropped.
        var epoch = ++_pendingEpoch;
        if (
            _unit?.Snapshot?.Kind != DinPixieUnitKind.V2
            || _firmwareUpdate is { IsRunning: true }
            || _pageLifetime.IsCancellationRequested
        )
        {
            // Cleared rather than left stale while a check does not apply.
            _pendingRestore = null;
            return;
        }

        // Runs in the background; a fault is only logged.
        ObserveFault(ReadPendingRestoreAsync(epoch));
    }

    private async Task ReadPendingRestoreAsync(int epoch)
    {
        var pending = await _updates.CheckPendingAsync(_usbSerial, _pageLifetime.Token);
        // A newer check has started or a clear has happened since; this answer is stale.
        if (epoch != _pendingEpoch)
            return;

        // A unit that could not be asked is asked again on its next change.
        if (pending is { CouldNotCheck: true })
        {
            _pendingCheckedUnit = null;
            return;
        }

        // Stored only for the latest epoch, then rendered into the restore and keep-as-is offers.
        _pendingRestore = pending;
        RenderState();
    }

    private void ReadHardware()
    {
        var unit = _unit;
        // Probes only a unit in bootloader mode, once per unit object, and never while an update
        // runs or after the page closed.
        if (
            unit is null
            || ReferenceEquals(unit, _hardwareUnit)
            || unit.Snapshot?.Kind != DinPixieUnitKind.Bootloader
            || _firmwareUpdate is { IsRunning: true }
            || _pageLifetime.IsCancellationRequested
        )
            return;

        // Recorded before the probe starts, so RenderState sees _hardware null for this unit and
        // holds CanUpdate false until the answer arrives.
        _hardwareUnit = unit;
        _hardware = null;
        ObserveFault(ProbeAsync(unit));
    }

    private async Task ProbeAsync(IDinPixieUnit unit)
    {
        var probe = await _updates.ProbeHardwareAsync(_usbSerial, _pageLifetime.Token);
        // A probe for a unit that has since been replaced is discarded.
        if (ReferenceEquals(unit, _hardwareUnit))
        {
            _hardware = probe;
            RenderState();
        }
    }

    private void RefreshFirmware(bool checkPending = false)
    {
        // An unchanged reference keeps the subscription and restore outcomes as they are.
        SetFirmwareUpdate(_updates.Latest(_usbSerial));
        // Used for service notices, whose update may have settled and now allow a pending check.
        if (checkPending)
            CheckPendingRestore();
        RenderState();
    }

    private void SetFirmwareUpdate(DinPixieFirmwareUpdate? update)
    {
        // Identity check, so repeated refreshes with the same update do not clear restore
        // outcomes.
        if (ReferenceEquals(update, _firmwareUpdate))
            return;

        _firmwareUpdate = update;
        // Restore outcomes belong to one update, so a new one starts with none.
        _lastRestores.Clear();

        _stateChanges.Disposable =
            update is null
                ? null
                : Observable.FromEventPattern(
                        h => update.ProgressChanged += h,
                        h => update.ProgressChanged -= h
                    )
                    .Where(_ => Interlocked.Exchange(ref _progressRenderQueued, 1) == 0)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ =>
                    {
                        // Reset before rendering, so an event that arrives during the render
                        // queues a fresh one and the last progress is not missed.
                        Volatile.Write(ref _progressRenderQueued, 0);
                        RenderState();
                    });
    }

    private async Task LoadCatalogAsync(ResourceFirmwareDescription? published)
    {
        // The bundled image is loaded first, so it is offered even when the feed has nothing
        // usable.
        if (published is not null)
        {
            var bytes = await DinPixieFirmwareReleases.ReadAsync(published, _pageLifetime.Token);
            var bundled = await DinPixieFirmwareImage.LoadAsync(
                bytes,
                _converter,
                _pageLifetime.Token
            );
            // A failing bundled image is only logged; PublishedText then stays null because a
            // resource was configured.
            if (bundled.Image is null)
            {
                UiLogger.LogInfo(
                    $"DIN Pixie: the bundled firmware {published.Name} failed the image check "
                        + $"({bundled.Refusal}): {bundled.Detail}"
                );
            }
            else
            {
                _catalogedImage = bundled.Image;
                RenderState();
            }
        }

        // A null snapshot means no feed; the bundled image stays the offer.
        var snapshot = await Services.FirmwareFeed.ReadAsync(NoticeId, _pageLifetime.Token);
        if (snapshot is null)
            return;

        // Stored before any download, so the release list shows feed versions even if the download
        // later fails.
        _firmwareFeed = snapshot;
        RenderState();

        var stable = snapshot.Stable;
        // Continues only when the stable entry has a file and parses as a version not older than
        // the bundled one: bundled 2.5 stops on stable '2.4' and goes on for '2.5' or '2.6'; with
        // no bundled image any parsed version goes on.
        if (
            stable?.Firmware is not { } firmware
            || ParseIfNotOlder(stable.DisplayVersion, _catalogedImage?.Version) is not { } wanted
        )
            return;

        // Nothing is downloaded for a schema mismatch; the version goes into the note instead.
        if (!ConfigSchemaIsCurrent(stable.ConfigSchema))
        {
            UiLogger.LogInfo(
                $"DIN Pixie: firmware {wanted} on the CDN speaks schema "
                    + $"{stable.ConfigSchema?.Hash ?? "none"}; this RALBENOR carries another"
            );
            // The newer version is named to the user as needing a newer RALBENOR, and nothing is
            // downloaded.
            _olderLatest = wanted.ToString();
            RenderState();
            return;
        }

        // A null download ends the load, leaving the bundled image on offer.
        var downloaded = await Services.FirmwareFeed.DownloadAsync(
            NoticeId,
            firmware,
            _pageLifetime.Token
        );
        if (downloaded is null)
            return;

        var checked_ = await DinPixieFirmwareImage.LoadAsync(
            downloaded,
            _converter,
            _pageLifetime.Token
        );
        // The download must pass the same image check and compare equal to the parsed version,
        // whose third part is always 0; otherwise the bundled image stays.
        if (checked_.Image is null || checked_.Image.Version != wanted)
        {
            UiLogger.LogInfo(
                $"DIN Pixie: firmware {firmware.File} from the CDN is not {wanted} "
                    + $"({checked_.Refusal}: {checked_.Detail}; {checked_.Image?.Version})"
            );
            return;
        }

        _catalogedImage = checked_.Image;
        RenderState();
    }

    /// <summary>The feed version when it is newer than <paramref name="current"/>, or the
    /// same release as a beta of it.</summary>
    internal static DinPixieFirmwareVersion? ParseIfNewer(
        string? text,
        DinPixieFirmwareVersion? current
    )
    {
        // Unparseable text yields null; with no baseline, any parsed version counts as newer.
        var parsed = ParseFeedVersion(text);
        if (parsed is not { } version || current is not { } baseline)
            return parsed;

        // Compared on major.minor only, since feed versions carry no beta part. Example: baseline
        // 2.5 beta 3 and feed '2.5' give order 0 with Beta > 0, so 2.5 is returned as the release
        // of that beta; baseline 2.5 beta 0 gives null.
        var order = (version.Major, version.Minor).CompareTo((baseline.Major, baseline.Minor));
        return order > 0 || (order == 0 && baseline.Beta > 0) ? version : null;
    }

    /// <summary>The feed version unless it is older than <paramref name="current"/>.</summary>
    internal static DinPixieFirmwareVersion? ParseIfNotOlder(
        string? text,
        DinPixieFirmwareVersion? current
    )
    {
        var parsed = ParseFeedVersion(text);
        if (parsed is not { } version || current is not { } baseline)
            return parsed;

        // An equal major.minor passes whatever the beta: baseline 2.5 with '2.5' returns 2.5,
        // while '2.4' returns null.
        return (version.Major, version.Minor).CompareTo((baseline.Major, baseline.Minor)) < 0
            ? null
            : version;
    }

    private static DinPixieFirmwareVersion? ParseFeedVersion(string? text)
    {
        // Null text is matched as empty and fails.
        var match = VersionRegex.Match(text ?? string.Empty);
        // Each part must fit a byte: '256.1' matches the pattern but fails TryParse, so the result
        // is null.
        if (
            !match.Success
            || !byte.TryParse(
                match.Groups[1].ValueSpan,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var major
            )
            || !byte.TryParse(
                match.Groups[2].ValueSpan,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var minor
            )
        )
            return null;

        // Feed versions never carry a beta, so the third part is 0.
        return new DinPixieFirmwareVersion(major, minor, 0);
    }

    /// <summary>A feed file is usable only when it names the configuration schema this
    /// build carries. An unparseable hash fails closed.</summary>
    private static bool ConfigSchemaIsCurrent(FirmwareFeedSchema? schema) =>
        schema is not null
        && uint.TryParse(
            schema.Hash,
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out var hash
        )
        && hash == DinPixieConfigSchema.LoadBundled().SchemaHash;

    private IReadOnlyList<FirmwareRelease> GetReleases(DinPixieFirmwareVersion? running)
    {
        var snapshot = _firmwareFeed;
        // A missing or empty version list gives an empty list and leaves the cache untouched.
        if (snapshot?.Versions is not { Count: > 0 })
            return [];

        var strings = LocalizationStrings;
        // A cache hit needs the same snapshot and strings objects by reference and an equal
        // running version; a new strings dictionary rebuilds the list even with identical content.
        if (
            _releasesCache is { } cached
            && ReferenceEquals(cached.Snapshot, snapshot)
            && cached.Running == running
            && ReferenceEquals(cached.Strings, strings)
        )
        {
            return cached.Releases;
        }

        var releases = snapshot.Versions
            .Select((feed, index) => ReleaseFrom(feed, index == 0, running))
            .ToList();
        _releasesCache = (snapshot, running, strings, releases);
        return releases;
    }

    /// <summary>
    /// NotOnRanToCompletion together with NotOnCanceled leaves only faulted tasks, so cancellation
    /// on page close is never logged.
    /// </summary>
    private void ObserveFault(Task task) =>
        task.ContinueWith(
            LogFault,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default
        );

    /// <summary>
    /// Exception is non-null because the continuation runs only for faulted tasks; GetBaseException
    /// unwraps the AggregateException to its innermost cause.
    /// </summary>
    private void LogFault(Task task) => UiLogger.LogException(task.Exception!.GetBaseException());

    private void ApplyImage(
        string fileName,
        DinPixieFirmwareImage? image,
        DinPixieFirmwareImageRefusal refusal
    )
    {
        // All three fields are replaced together, so a passing file clears an earlier refusal and
        // a refused one clears an earlier image.
        _loadedFileName = fileName;
        _loadedImage = image;
        _loadRefusal = refusal;
        RenderState();
    }

    private void RenderState()
    {
        // Recomputes every bound property from the current fields, so it can run after any event
        // in any number.
        var strings = LocalizationStrings;
        var snapshot = _unit?.Snapshot;
        // Unknown is folded into null, so an unrecognised unit reads as not connected and is never
        // offered an update.
        var kind = snapshot?.Kind == DinPixieUnitKind.Unknown ? null : snapshot?.Kind;
        var update = _firmwareUpdate;
        var isRunning = update?.IsRunning == true;

        // Set first: CanUpdate, the offers and the panel state all read IsWorking below.
        IsWorking = isRunning || _isBusy;

        // Bootloader shows the waiting text; any other known kind shows the snapshot version, or
        // the unknown-version text when there is none.
        InstalledText = kind switch
        {
            null => Text("DinPixieFw_NotConnected"),
            DinPixieUnitKind.Bootloader => Text("DinPixieFw_WaitingForFirmware"),
            _ => Format(
                "DinPixieFw_Installed",
                snapshot!.Version?.ToString() ?? Text("DinPixieFw_UnknownVersion")
            ),
        };
        // Null when a bundled resource is configured but its image has not loaded or failed the
        // check.
        PublishedText =
            _catalogedImage is { } cataloged ? Format("DinPixieFw_Published", cataloged.Version)
            : _published is null ? Text("DinPixieFw_PublishedNone")
            : null;
        // A refused file shows only its name; RefusalText carries the reason.
        FileText =
            _loadedFileName is null
                ? null
                : _loadedImage is { } image
                    ? Format("DinPixieFw_FileLoaded", _loadedFileName, image.Version)
                    : _loadedFileName;

        var offered = EffectiveImage();
        // Without an offered image or a known unit kind the verdict is Allowed; otherwise the
        // guard also gets the service's last-seen V2 flag for this serial, which is null when
        // nothing was recorded.
        var verdict =
            offered is not null && kind is { } unitKind
                ? DinPixieFirmwareGuard.Decide(
                    offered.Version,
                    unitKind,
                    _updates.LastSeen(_usbSerial)?.IsV2
                )
                : DinPixieFirmwareVerdict.Allowed;

        // Only a finished update whose task completed successfully has a readable result; faulted
        // or cancelled completions give null.
        var lastResult =
            update is { IsRunning: false, Completion.IsCompletedSuccessfully: true }
                ? update.Completion.Result
                : null;

        var isBootloader = kind == DinPixieUnitKind.Bootloader;
        // Either the probe answered for the current unit, or the last update failed for
        // unsupported hardware; both count only while the unit is in bootloader mode.
        var notDinPixie2 =
            isBootloader
            && (
                (
                    ReferenceEquals(_unit, _hardwareUnit)
                    && _hardware == DinPixieHardwareProbe.NotDinPixie2
                )
                || lastResult?.Failure == DinPixieFirmwareFailure.UnsupportedHardware
            );
        // A bootloader unit is not offered an update until its hardware has answered.
        var probePending =
            isBootloader && ReferenceEquals(_unit, _hardwareUnit) && _hardware is null;

        // The file refusal wins over the downgrade refusal, which wins over the hardware refusal.
        RefusalText =
            DinPixieFirmwareText.Refusal(strings, _loadRefusal)
            ?? (
                verdict == DinPixieFirmwareVerdict.RefusedDowngrade
                    ? Text("DinPixieFw_RefusedDowngrade")
                : notDinPixie2 ? Text("DinPixieFw_NotADinPixie2")
                : null
            );
        WarningText =
            verdict == DinPixieFirmwareVerdict.WarnV1AfterV2
                ? Text("DinPixieFw_WarnV1AfterV2")
                : null;

        IsUpdateOffered = !notDinPixie2;
        // Every blocker must be clear: nothing working, an image offered, a known unit, no
        // downgrade refusal, the hardware not ruled out, and no probe outstanding.
        CanUpdate =
            !IsWorking
            && offered is not null
            && kind is not null
            && verdict != DinPixieFirmwareVerdict.RefusedDowngrade
            && !notDinPixie2
            && !probePending;

        // The ! is valid because isRunning implies a non-null update.
        ProgressText = isRunning ? DinPixieFirmwareText.Progress(strings, update!.Progress) : null;
        ProgressPercent = isRunning ? DinPixieFirmwareText.Percent(update!.Progress) : 0;

        // Null when nothing has run or an update is running; a faulted or cancelled completion
        // shows the no-result text; otherwise the result lines gain this update's restore
        // outcomes.
        Result =
            update is null || isRunning ? null
            : lastResult is null ? DinPixieFirmwareText.NoResult(strings)
            : OverlayRestores(DinPixieFirmwareText.Result(strings, lastResult, update.Image));

        // Recovery is offered only for a settled update.
        var settled = !IsWorking && lastResult is not null;
        // Recovery flags can be combined; each set flag enables its own retry command through
        // these properties.
        OffersPowerCycleRetry =
            settled && lastResult!.Recovery.HasFlag(DinPixieFirmwareRecovery.RetryAfterPowerCycle);
        OffersPaddingRetry =
            settled && lastResult!.Recovery.HasFlag(DinPixieFirmwareRecovery.RetryWithPadding);
        // A failed backup is offered a retry that skips the backup.
        OffersUpdateWithoutBackup =
            settled && lastResult!.Status == DinPixieFirmwareUpdateStatus.BackupFailed;

        var fromBackup =
            settled
            && lastResult is
            {
                Status: DinPixieFirmwareUpdateStatus.Succeeded,
                Backup.Backup: not null
            };
        // The pending record is ignored while the finished update has its own backup, so the two
        // restore sources never mix.
        var pending = !IsWorking && !isRunning && !fromBackup ? _pendingRestore : null;
        // Each restore offer needs something to restore: a non-empty settings list or a show
        // flagged for restore, from whichever source applies.
        OffersRestoreSettings =
            (fromBackup && lastResult!.DataCheck?.SettingsToRestore is { Count: > 0 })
            || pending?.Check?.SettingsToRestore is { Count: > 0 };
        OffersRestoreShow =
            (fromBackup && lastResult!.DataCheck?.ShowNeedsRestore == true)
            || pending?.Check?.ShowNeedsRestore == true;
        // Keep-as-is is offered whenever a pending record is in force, even one that lists no
        // differences.
        OffersKeepAsIs = pending is not null;
        CanDismiss = !IsWorking && update is not null;

        // Bootloader units have no running version, so the release list is built against null.
        var running =
            kind is DinPixieUnitKind.V2 or DinPixieUnitKind.V1 ? snapshot!.Version : null;
        // The built state's release list is replaced by the cached feed list.
        Panel.Apply(
            BuildPanelState(snapshot, kind, update, lastResult, offered) with
            {
                Releases = GetReleases(running),
            }
        );
    }

    private FirmwarePanelState BuildPanelState(
        DinPixieUnitSnapshot? snapshot,
        DinPixieUnitKind? kind,
        DinPixieFirmwareUpdate? update,
        DinPixieFirmwareUpdateResult? lastResult,
        DinPixieFirmwareImage? offered
    )
    {
        // Only V1 and V2 units report an installed version; bootloader units report none.
        var installed =
            kind is DinPixieUnitKind.V2 or DinPixieUnitKind.V1
                ? snapshot!.Version?.ToString()
                : null;
        var offeredVersion = offered?.Version.ToString();

        // Priority: a running update, then a shown result, then no unit, then the idle cases; the
        // first match returns.
        if (update is { IsRunning: true })
        {
            // Falls back to the installed version while progress has not reported one.
            var from = update.Progress.From?.ToString() ?? installed;
            // Uses ProgressPercent set earlier in RenderState, so this has to run after those
            // assignments.
            return new FirmwarePanelState(
                FirmwareRingState.Working,
                from,
                update.Image.Version.ToString(),
                null,
                ProgressPercent,
                Steps(update),
                null,
                null,
                false,
                false,
                null
            );
        }

        // Reached for a settled update once RenderState has set Result.
        if (update is not null && Result is { } result)
        {
            // A faulted or cancelled update has no lastResult and counts as failed.
            var succeeded = lastResult?.Status == DinPixieFirmwareUpdateStatus.Succeeded;
            return new FirmwarePanelState(
                succeeded ? FirmwareRingState.Current : FirmwareRingState.Failed,
                succeeded
                    ? lastResult!.CameBackAs?.ToString() ?? update.Image.Version.ToString()
                    : installed,
                offeredVersion,
                result.Headline,
                succeeded ? 100 : 0,
                null,
                result.Lines.Select(ToNote).ToList(),
                Actions(),
                CanUpdate,
                !IsWorking,
                null
            );
        }

        // No known unit: only the not-connected text, with update disabled.
        if (kind is null)
            return new FirmwarePanelState(
                FirmwareRingState.Unknown,
                null,
                null,
                InstalledText,
                0,
                null,
                null,
                null,
                false,
                !IsWorking,
                null
            );

        // Notes appear in this order: the guard's warning, the needs-newer-version note, then the
        // pending-restore notes.
        var notes =
            WarningText is { } warning
                ? new List<FirmwareNote> { new(warning, true) }
                : new List<FirmwareNote>();
        if (_olderLatest is { } needsNewer)
            notes.Add(new FirmwareNote(Format("DinPixieFw_NeedsNewerRalbenor", needsNewer), true));
        notes.AddRange(PendingNotes());
        var actions = Actions();
        // Headline precedence: refusal, then file, then the waiting text for a bootloader unit or
        // else the published text.
        var headline =
            RefusalText
            ?? FileText
            ?? (kind == DinPixieUnitKind.Bootloader ? InstalledText : PublishedText);

        if (offered is null)
        {
            // With nothing offered, a V2 unit with a known version, no chosen file and no refusal
            // reads as current; every other case is Unknown with the computed headline.
            if (
                kind == DinPixieUnitKind.V2
                && installed is not null
                && _loadedFileName is null
                && RefusalText is null
            )
                return new FirmwarePanelState(
                    FirmwareRingState.Current,
                    installed,
                    null,
                    Text("Firmware_NoUpdateNeeded"),
                    0,
                    null,
                    notes,
                    actions,
                    false,
                    !IsWorking,
                    null
                );

            return new FirmwarePanelState(
                FirmwareRingState.Unknown,
                installed,
                null,
                headline,
                0,
                null,
                notes,
                actions,
                false,
                !IsWorking,
                null
            );
        }

        // A cataloged image whose version string equals the installed one reads as current; a
        // chosen file is always offered, even at the same version, and so is a bootloader unit.
        if (
            _loadedFileName is null
            && kind != DinPixieUnitKind.Bootloader
            && installed == offeredVersion
        )
            return new FirmwarePanelState(
                FirmwareRingState.Current,
                installed,
                null,
                Text("Firmware_NoUpdateNeeded"),
                0,
                null,
                notes,
                actions,
                false,
                !IsWorking,
                null
            );

        return new FirmwarePanelState(
            FirmwareRingState.Offered,
            installed,
            offeredVersion,
            headline,
            0,
            null,
            notes,
            actions,
            CanUpdate,
            !IsWorking,
            null
        );
    }

    private List<FirmwareStep> Steps(DinPixieFirmwareUpdate update)
    {
        var progress = update.Progress;
        var entered = update.PhasesEntered;
        // Index of the reported phase; phases that StepIndex does not list map to 6.
        var current = StepIndex(progress.Phase);
        var install = StepIndex(DinPixieFirmwarePhase.Writing);
        var steps = new List<FirmwareStep>();
        foreach (var (index, title, phases) in StepDefinitions(update.Image))
        {
            // True when any of the step's phases has been entered, so a step stays listed after
            // the update moves past it.
            var visited = phases.Any(entered.Contains);
            // Earlier steps appear only if entered, so a skipped step such as a backup left out
            // drops from the list, while the current and later steps always show.
            if (index >= current || visited)
            {
                var status =
                    index < current ? FirmwareStepStatus.Done
                    : index == current ? FirmwareStepStatus.Active
                    : FirmwareStepStatus.Pending;
                // The install step shows its size once entered: the live page count while writing,
                // the full image afterwards. For example, 512 pages written gives 256 and 768.
                var detail =
                    index == install && visited
                        ? Format(
                            "DinPixieFw_StepWritten",
                            Kilobytes(index == current ? progress.PagesWritten : ImagePages),
                            Kilobytes(ImagePages)
                        )
                        : null;
                steps.Add(new FirmwareStep(title, status, detail));
            }
        }

        return steps;
    }

    private IEnumerable<(int Index, string Title, DinPixieFirmwarePhase[] Phases)> StepDefinitions(
        DinPixieFirmwareImage image
    )
    {
        // Indices must match StepIndex; Switching and WaitingForBootloader share step 2.
        yield return (0, Text("DinPixieFw_StepCheck"), new[] { DinPixieFirmwarePhase.Checking });
        yield return (1, Text("DinPixieFw_StepBackup"), new[] { DinPixieFirmwarePhase.BackingUp });
        yield return (
            2,
            Text("DinPixieFw_StepSwitch"),
            new[] { DinPixieFirmwarePhase.Switching, DinPixieFirmwarePhase.WaitingForBootloader }
        );
        yield return (
            3,
            Format("DinPixieFw_StepInstall", image.Version),
            new[] { DinPixieFirmwarePhase.Writing }
        );
        yield return (4, Text("DinPixieFw_StepRestart"), new[] { DinPixieFirmwarePhase.Restarting });
        yield return (5, Text("DinPixieFw_StepVerify"), new[] { DinPixieFirmwarePhase.Verifying });
        yield return (
            6,
            Text("DinPixieFw_StepCheckData"),
            new[] { DinPixieFirmwarePhase.CheckingData }
        );
    }

    /// <summary>
    /// Any phase not listed, including CheckingData, maps to the last step.
    /// </summary>
    private static int StepIndex(DinPixieFirmwarePhase phase) =>
        phase switch
        {
            DinPixieFirmwarePhase.Checking => 0,
            DinPixieFirmwarePhase.BackingUp => 1,
            DinPixieFirmwarePhase.Switching or DinPixieFirmwarePhase.WaitingForBootloader => 2,
            DinPixieFirmwarePhase.Writing => 3,
            DinPixieFirmwarePhase.Restarting => 4,
            DinPixieFirmwarePhase.Verifying => 5,
            _ => 6,
        };

    /// <summary>
    /// Integer division truncates: 3 pages are 1536 bytes and give 1.
    /// </summary>
    private static string Kilobytes(int pages) =>
        (pages * PageSize / 1024).ToString(CultureInfo.CurrentCulture);

    private List<FirmwareAction> Actions()
    {
        // Buttons come in this order, each added only when its offer flag is set.
        var actions = new List<FirmwareAction>();
        Add(OffersPaddingRetry, "DinPixieFw_RetryWithPadding", RetryWithPaddingCommand, "DinPixie.Firmware.RetryWithPadding");
        Add(OffersPowerCycleRetry, "DinPixieFw_RetryAfterPowerCycle", RetryAfterPowerCycleCommand, "DinPixie.Firmware.RetryAfterPowerCycle");
        Add(OffersUpdateWithoutBackup, "DinPixieFw_UpdateWithoutBackup", UpdateWithoutBackupCommand, "DinPixie.Firmware.UpdateWithoutBackup");
        Add(OffersRestoreSettings, "DinPixieFw_RestoreSettings", RestoreSettingsCommand, "DinPixie.Firmware.RestoreSettings");
        Add(OffersRestoreShow, "DinPixieFw_RestoreShow", RestoreShowCommand, "DinPixie.Firmware.RestoreShow");
        Add(OffersKeepAsIs, "DinPixieFw_KeepAsIs", KeepAsIsCommand, "DinPixie.Firmware.KeepAsIs");
        return actions;

        // Keeps the flag test in one place, so every button is built with its localized label and
        // identifier.
        void Add(bool offers, string key, ICommand command, string id)
        {
            if (offers)
                actions.Add(new FirmwareAction(Text(key), command, id));
        }
    }

    private IEnumerable<FirmwareNote> PendingNotes()
    {
        // While a pending record is offered, its notes come first and the restore outcomes follow;
        // a damaged record gets one note and nothing else.
        if (OffersKeepAsIs && _pendingRestore is { } pending)
        {
            if (pending.Damage is { } damage)
            {
                yield return new FirmwareNote(Format("DinPixieFw_PendingDamaged", damage), true);
                yield break;
            }

            // The backup time is shown in local time in the current culture's short date and time
            // pattern.
            yield return new FirmwareNote(
                Format(
                    "DinPixieFw_PendingDiffers",
                    pending.Backup.TakenUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                ),
                true
            );
            if (pending.Check?.SettingsToRestore is { Count: > 0 } settings)
                yield return new FirmwareNote(Format("DinPixieFw_SettingsDiffer", settings.Count), true);
            if (pending.Check?.ShowNeedsRestore == true)
                yield return new FirmwareNote(Text("DinPixieFw_ShowMissing"), true);
            if (pending.Check?.ShowTooOld == true)
                yield return new FirmwareNote(Text("DinPixieFw_ShowOldFormat"), true);
            foreach (var restore in _lastRestores)
                yield return ToNote(RestoreLine(restore));
            yield break;
        }

        // A present update shows its restore outcomes in its result lines through OverlayRestores,
        // so they are not added here.
        if (_firmwareUpdate is not null)
            yield break;

        foreach (var restore in _lastRestores)
            yield return ToNote(RestoreLine(restore));
    }

    /// <summary>Adds this update's restore outcomes to its result lines.</summary>
    private DinPixieV2SaveResult OverlayRestores(DinPixieV2SaveResult result) =>
        _lastRestores.Count == 0
            ? result
            : result with
            {
                Lines = result.Lines.Concat(_lastRestores.Select(RestoreLine)).ToList(),
            };

    /// <summary>
    /// Show selects the show wording, false the settings wording, in the localized line.
    /// </summary>
    private DinPixieV2SaveResultLine RestoreLine((DinPixieRestoreResult Result, bool Show) restore) =>
        DinPixieFirmwareText.Restore(LocalizationStrings, restore.Result, restore.Show);

    /// <summary>
    /// Only Adjusted lines set the note's flag, the same flag the warnings above set.
    /// </summary>
    private static FirmwareNote ToNote(DinPixieV2SaveResultLine line) =>
        new(line.Text, line.Kind == DinPixieV2SaveResultLineKind.Adjusted);

    /// <summary>
    /// Falls back to the key itself when strings are missing, lack the key or hold an empty value,
    /// so a missing translation shows the key.
    /// </summary>
    private string Text(string key) =>
        LocalizationStrings is { } strings
        && strings.TryGetValue(key, out var text)
        && !string.IsNullOrEmpty(text)
            ? text
            : key;

    /// <summary>
    /// Uses CurrentCulture; a translation that names more placeholders than args throws
    /// FormatException.
    /// </summary>
    private string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Text(key), args);
}
