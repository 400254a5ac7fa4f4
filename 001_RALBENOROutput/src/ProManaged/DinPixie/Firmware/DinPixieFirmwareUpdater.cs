/*
 * Runs firmware updates of DinPixie units through their legacy bootloader, and also restores
 * backed-up settings and show data, reports whether a restore is still pending, and probes which
 * hardware kind is attached. RunAsync checks the request, builds a Run that carries the per-update
 * state (pages written, verdict, backup, data check, versions, history and write-lock flag), and
 * hands it to RunCoreAsync. The step helpers each return null to let the update continue, or a
 * finished result built by Run.Finish to stop it. A departure watch tells a dropped link apart
 * from a plain timeout. The history write-in-progress flag is cleared after the core run only when
 * the run recorded taking it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

public sealed partial class DinPixieFirmwareUpdater
{
    private readonly IDinPixieUnitRegistry registry;
    private readonly IDinPixieEndpoints endpoints;
    private readonly IDinPixieUnitBackups backups;
    /// <summary>
    /// Held as a factory and invoked on each use; a null return is treated as no history, so
    /// pending-restore bookkeeping is skipped.
    /// </summary>
    private readonly Func<IDinPixieFirmwareHistory> history;
    private readonly IRalbenorLogger logger;
    private readonly DinPixieFirmwareUpdateTimings timings;
    private readonly DinPixieBootloaderTimings bootloaderTimings;
    /// <summary>
    /// Loaded once, on first use, and shared by every updater instance and every config or
    /// bootloader client created here.
    /// </summary>
    private static readonly Lazy<DinPixieConfigSchema> bundledSchema = new(DinPixieConfigSchema.LoadBundled);

    /// <summary>
    /// Required collaborators throw on null; each timing set falls back to a default-constructed
    /// instance when omitted.
    /// </summary>
    public DinPixieFirmwareUpdater(
        IDinPixieUnitRegistry registry,
        IDinPixieEndpoints endpoints,
        IDinPixieUnitBackups backups,
        Func<IDinPixieFirmwareHistory> history,
        IRalbenorLogger logger,
        DinPixieFirmwareUpdateTimings? timings = null,
        DinPixieBootloaderTimings? bootloader = null)
    {
        this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
        this.endpoints = endpoints ?? throw new ArgumentNullException(nameof(endpoints));
        this.backups = backups ?? throw new ArgumentNullException(nameof(backups));
        this.history = history ?? throw new ArgumentNullException(nameof(history));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.timings = timings ?? new DinPixieFirmwareUpdateTimings();
        this.bootloaderTimings = bootloader ?? new DinPixieBootloaderTimings();
    }

    public async Task<DinPixieFirmwareUpdateResult> RunAsync(DinPixieFirmwareUpdateRequest request,
        IProgress<DinPixieFirmwareProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        ArgumentException.ThrowIfNullOrEmpty(request.UsbSerial, nameof(request.UsbSerial));
        ArgumentNullException.ThrowIfNull(request.Image, nameof(request.Image));

        var run = new Run(request, progress);
        logger.LogInfo($"DinPixie: update {request.UsbSerial} to {request.Image.Version} (CRC 0x{request.Image.Crc32:X8})");
        var result = await RunCoreAsync(run, ct).ConfigureAwait(false);
        // The flag is cleared only when TakeWriteLock set it during this run, and run.History may
        // be null if none was stored.
        if (run.WriteLockHeld)
            run.History?.SetWriteInProgress(request.UsbSerial, false);
        // The failure is appended only when it is not None, and the detail only when non-null,
        // e.g. "→ Failed (WriteRefused) (pages 12) — …".
        logger.LogInfo($"DinPixie: update {request.UsbSerial} to {request.Image.Version} → {result.Status}" +
                       (result.Failure != DinPixieFirmwareFailure.None ? $" ({result.Failure})" : "") +
                       $" (pages {result.PagesWritten})" + (result.Detail == null ? "" : " — " + result.Detail));
        return result;
    }

    /// <summary>
    /// Returns UnitNotFound with zero counts and an empty, non-matching check when the serial has
    /// no attached unit. Otherwise it restores the chosen sections with the bundled schema, then
    /// reads the data back to build the check.
    /// </summary>
    public async Task<(DinPixieRestoreResult Result, DinPixieDataCheck Check)> RestoreAsync(
        string usbSerial, DinPixieUnitBackup backup, DinPixieDataCheck? check, bool settings, bool show, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(usbSerial, nameof(usbSerial));
        ArgumentNullException.ThrowIfNull(backup, nameof(backup));
        // Two-step lookup, serial to address and then address to unit; a miss at either step
        // yields null.
        var unit = registry.TryGetAddress(usbSerial) is { } address ? registry.TryGetUnit(address) : null;
        if (unit is null)
        {
            logger.LogError($"DinPixie: restore of {usbSerial} — no such unit attached");
            return (new DinPixieRestoreResult(DinPixieRestoreOutcome.UnitNotFound, 0, 0, "not attached"), new DinPixieDataCheck(false, Array.Empty<byte>(), Array.Empty<byte>(), false));
        }

        var config = new DinPixieConfigClient(unit, schema: bundledSchema.Value);
        logger.LogInfo($"DinPixie: restoring {usbSerial} (settings {settings}, show {show})");
        var result = await config.RestoreAsync(backup, settings, show, ct).ConfigureAwait(false);
        logger.LogInfo($"DinPixie: restore of {usbSerial} → {result.Outcome} (sections {result.SectionsWritten}, slots {result.ShowSlotsWritten}{(result.Detail == null ? "" : $" — {result.Detail}")})");
        // The read-back runs whatever outcome the restore reported, so the check reflects what the
        // unit holds afterwards.
        var post = await config.ReadDataAsync(ct).ConfigureAwait(false);
        // On a read error the match flag is false and both byte arrays are empty; on success it
        // compares the unit's post CRC with the backup's and copies the settings and show bytes.
        return (result, new DinPixieDataCheck(post.Match(s => s.PostCrc == backup.PostCrc, _ => false),
            post.Match(s => s.Settings.ToArray(), _ => Array.Empty<byte>()),
            post.Match(s => s.Show.ToArray(), _ => Array.Empty<byte>()), IsShowBlank(post)));
    }

    /// <summary>
    /// Returns (null, null) when no unit is attached or history has no backup awaiting a
    /// post-restore check. A failed read, or a CRC mismatch while the show is not blank, gives the
    /// backup with a null timestamp; otherwise the backup's timestamp comes with it.
    /// </summary>
    public async Task<DinPixiePendingRestore> CheckPendingAsync(string usbSerial, CancellationToken ct)
    {
        var address = registry.TryGetAddress(usbSerial);
        var unit = address is null ? null : registry.TryGetUnit(address);
        // The history key is the folder derived from the serial and the unit's unique id; a null
        // history counts as no backup.
        var backup = unit is null ? null : history()?.GetExpectPostRestore(DinPixieUnitBackupStore.FolderFor(usbSerial, unit.Snapshot.UniqueId));
        if (unit is null || backup is null)
            return new DinPixiePendingRestore(null, null);

        var data = await new DinPixieConfigClient(unit, schema: bundledSchema.Value).ReadDataAsync(ct).ConfigureAwait(false);
        // Example: if the read succeeds with a different PostCrc but a blank show, the condition
        // is false and the timestamp is returned. If the read fails, the timestamp is null.
        if (data.IsError || !(data.GetSuccess().PostCrc == backup.PostCrc || IsShowBlank(data)))
            return new DinPixiePendingRestore(null, backup);
        return new DinPixiePendingRestore(backup.BackedUpAt, backup);
    }

    /// <summary>
    /// Does nothing when the unit is not attached or history is null; otherwise it sets the
    /// folder's pending restore to null.
    /// </summary>
    public void ClearPending(string usbSerial)
    {
        ArgumentException.ThrowIfNullOrEmpty(usbSerial, nameof(usbSerial));
        var unit = registry.TryGetAddress(usbSerial) is { } address ? registry.TryGetUnit(address) : null;
        if (unit != null)
            history()?.SetPendingRestore(DinPixieUnitBackupStore.FolderFor(usbSerial, unit.Snapshot.UniqueId), null);
    }

    /// <summary>
    /// Holds the run lock for the serial until the method returns. A Completed reply with the
    /// expected hardware version means V1. A Malformed reply followed by the unit leaving within
    /// PresenceSettle means V2. Everything else is Unreadable.
    /// </summary>
    public async Task<DinPixieHardwareProbe> ProbeHardwareAsync(string usbSerial, CancellationToken ct)
    {
        await using var locker = await endpoints.LockForRunAsync(usbSerial, ct).ConfigureAwait(false);
        // A missing lock, or a lock whose value is not a transport adapter, is reported as
        // DeviceMissing.
        if (locker is not { Value: DinPixieTransportAdapter adapter })
            return DinPixieHardwareProbe.DeviceMissing;
        // Its token is passed to each bootloader call. Every caller here treats a true result from
        // WaitAsync as the unit having gone within the given window.
        await using var departure = DinPixieDepartureWatch.OfUnit(registry, adapter.Unit, ct);
        var bootloader = new DinPixieLegacyBootloaderClient(adapter, bundledSchema.Value, bootloaderTimings);
        var answer = await bootloader.QueryHardwareVersionAsync(departure.Token, ct).ConfigureAwait(false);
        if (ProbeOf(answer) == DinPixieHardwareProbe.V1)
            return DinPixieHardwareProbe.V1;
        if (answer is { Status: DinPixieBootloaderWriteStatus.Malformed } && await departure.WaitAsync(timings.PresenceSettle, ct).ConfigureAwait(false))
            return DinPixieHardwareProbe.V2;
        return DinPixieHardwareProbe.Unreadable;
    }

    /// <summary>
    /// Pings the bootloader to send the reset. LinkLost aborts with no recovery. A timeout is then
    /// settled by the departure watch: if the unit left, the run aborts as a lost link; if it
    /// stayed, the result is Unconfirmed with ReconnectAndRetry.
    /// </summary>
    private async Task<DinPixieFirmwareUpdateResult?> SendResetAsync(Run run, DinPixieLegacyBootloaderClient client, DinPixieDepartureWatch departure, CancellationToken ct)
    {
        var sent = await client.PingAsync(departure.Token, ct).ConfigureAwait(false);
        switch (sent)
        {
            case DinPixieBootloaderWriteStatus.Completed: return null;
            case DinPixieBootloaderWriteStatus.LinkLost:
                return run.Finish(DinPixieFirmwareUpdateStatus.Aborted, DinPixieFirmwareFailure.LinkLost, DinPixieFirmwareRecovery.None, "the link dropped while the reset was sent");
            case DinPixieBootloaderWriteStatus.TimedOut:
                return await departure.WaitAsync(timings.PresenceSettle, ct).ConfigureAwait(false)
                    ? run.Finish(DinPixieFirmwareUpdateStatus.Aborted, DinPixieFirmwareFailure.LinkLost, DinPixieFirmwareRecovery.None, "the link dropped while the reset was sent")
                    : run.Finish(DinPixieFirmwareUpdateStatus.Unconfirmed, DinPixieFirmwareFailure.ResetFailed, DinPixieFirmwareRecovery.ReconnectAndRetry, "the unit did not reset after the reset");
            // Any other status aborts. ReconnectAndRetry is offered only if the run had already
            // set ResetAttempted.
            default:
                return run.Finish(DinPixieFirmwareUpdateStatus.Aborted, DinPixieFirmwareFailure.ResetFailed,
                    run.ResetAttempted ? DinPixieFirmwareRecovery.ReconnectAndRetry : DinPixieFirmwareRecovery.None, "the reset was not sent");
        }
    }

    /// <summary>
    /// A lost link, or a timeout followed by departure, aborts the update. A matching version lets
    /// it continue; any other reply rejects it as the wrong hardware kind.
    /// </summary>
    private async Task<DinPixieFirmwareUpdateResult?> CheckHardwareAsync(Run run, DinPixieLegacyBootloaderClient client, DinPixieDepartureWatch departure, CancellationToken ct)
    {
        var reply = await client.QueryHardwareVersionAsync(departure.Token, ct).ConfigureAwait(false);
        if (reply.Status == DinPixieBootloaderWriteStatus.LinkLost
            || (reply.Status == DinPixieBootloaderWriteStatus.TimedOut && await departure.WaitAsync(timings.PresenceSettle, ct).ConfigureAwait(false)))
            return run.Finish(DinPixieFirmwareUpdateStatus.Aborted, DinPixieFirmwareFailure.LinkLost, DinPixieFirmwareRecovery.None, "the link dropped while the hardware version was read");
        if (ProbeOf(reply) == DinPixieHardwareProbe.V1)
            return null;
        // Example: a Completed reply with version 5 yields "0x05" in the detail, printed beside
        // the expected constant in the same two-digit hex form.
        var detail = reply switch
        {
            { Status: DinPixieBootloaderWriteStatus.Completed, HardwareVersion: { } version } =>
                $"the bootloader reports hardware version 0x{version:X2}, not 0x{DinPixieBootloaderClient.HardwareVersion:X2}",
            { Status: DinPixieBootloaderWriteStatus.TimedOut } => "the bootloader did not answer the hardware query",
            _ => "the bootloader gave no hardware version"
        };
        return run.Finish(DinPixieFirmwareUpdateStatus.Rejected, DinPixieFirmwareFailure.WrongHardwareKind, DinPixieFirmwareRecovery.None, detail);
    }

    /// <summary>
    /// A null reply, any non-Completed status or any other version gives Unreadable. This never
    /// yields V2 or DeviceMissing.
    /// </summary>
    private static DinPixieHardwareProbe ProbeOf(DinPixieBootloaderHardwareReply? reply)
        => reply is { Status: DinPixieBootloaderWriteStatus.Completed, HardwareVersion: DinPixieBootloaderClient.HardwareVersion }
            ? DinPixieHardwareProbe.V1
            : DinPixieHardwareProbe.Unreadable;

    /// <summary>
    /// Idempotent. Without history it does nothing and WriteLockHeld stays false, so RunAsync will
    /// not try to clear the flag.
    /// </summary>
    private static void TakeWriteLock(Run run)
    {
        if (run.WriteLockHeld || run.History == null)
            return;
        run.History.SetWriteInProgress(run.Request.UsbSerial, true);
        run.WriteLockHeld = true;
    }

    /// <summary>
    /// Completed and LinkLost both continue. A timeout continues only if the unit then leaves
    /// within PresenceSettle, otherwise the result is Unconfirmed NoReset. Refused and any other
    /// status fail. Every stopping case offers ReconnectAndRetry and prefixes the detail with
    /// "padding: ".
    /// </summary>
    private async Task<DinPixieFirmwareUpdateResult?> PadAsync(Run run, DinPixieLegacyBootloaderClient client, DinPixieDepartureWatch departure, CancellationToken ct)
    {
        var pad = await client.PadUntilResetAsync(null, departure.Token, ct).ConfigureAwait(false);
        switch (pad.Status)
        {
            case DinPixieBootloaderWriteStatus.Completed:
            case DinPixieBootloaderWriteStatus.LinkLost:
                return null;
            case DinPixieBootloaderWriteStatus.TimedOut:
                return await departure.WaitAsync(timings.PresenceSettle, ct).ConfigureAwait(false)
                    ? null
                    : run.Finish(DinPixieFirmwareUpdateStatus.Unconfirmed, DinPixieFirmwareFailure.NoReset, DinPixieFirmwareRecovery.ReconnectAndRetry,
                        "padding: " + pad.Detail + ", no reset followed");
            case DinPixieBootloaderWriteStatus.Refused:
                return run.Finish(DinPixieFirmwareUpdateStatus.Failed, DinPixieFirmwareFailure.WriteRefused, DinPixieFirmwareRecovery.ReconnectAndRetry, "padding: " + pad.Detail);
            default:
                return run.Finish(DinPixieFirmwareUpdateStatus.Failed, DinPixieFirmwareFailure.WriteMalformed, DinPixieFirmwareRecovery.ReconnectAndRetry, "padding: " + pad.Detail);
        }
    }

    /// <summary>
    /// The acknowledged page count is recorded first, so every result, failures included, reports
    /// it.
    /// </summary>
    private async Task<DinPixieFirmwareUpdateResult?> HandleWriteAsync(Run run, DinPixieBootloaderWriteResult write,
        DinPixieDepartureWatch departure, CancellationToken ct)
    {
        run.PagesWritten = write.PagesAcknowledged;
        switch (write.Status)
        {
            case DinPixieBootloaderWriteStatus.Completed:
                return null;
            case DinPixieBootloaderWriteStatus.LinkLost:
                // A dropped link counts as success only when the write ended on the last page.
                return write.EndedOnTheLastPage
                    ? null
                    : run.Finish(DinPixieFirmwareUpdateStatus.Failed, DinPixieFirmwareFailure.LinkLost, DinPixieFirmwareRecovery.ReconnectAndRetry, write.Detail);
            case DinPixieBootloaderWriteStatus.Refused:
                return run.Finish(DinPixieFirmwareUpdateStatus.Failed, DinPixieFirmwareFailure.WriteRefused, Recover(departure), write.Detail);
            case DinPixieBootloaderWriteStatus.Malformed:
                return run.Finish(DinPixieFirmwareUpdateStatus.Failed, DinPixieFirmwareFailure.WriteMalformed, Recover(departure), write.Detail);
        }

        // Statuses not handled above, such as TimedOut, reach this point. If the unit does not
        // leave within PresenceSettle, the result is Unconfirmed. If it leaves after the last
        // page, the update continues. If it leaves earlier, the update fails as LinkLost. Example:
        // 40 pages acknowledged and a departure before the end gives Failed with 40 pages.
        if (!await departure.WaitAsync(timings.PresenceSettle, ct).ConfigureAwait(false))
            return run.Finish(DinPixieFirmwareUpdateStatus.Unconfirmed, DinPixieFirmwareFailure.NoReset, DinPixieFirmwareRecovery.ReconnectAndRetry,
                write.Detail + ", no reset after the write");
        return write.EndedOnTheLastPage
            ? null
            : run.Finish(DinPixieFirmwareUpdateStatus.Failed, DinPixieFirmwareFailure.LinkLost, DinPixieFirmwareRecovery.ReconnectAndRetry,
                write.Detail + ", the unit left before the last page");
    }

    /// <summary>
    /// Offers Retry while the departure token is still uncancelled, and ReconnectAndRetry once it
    /// is cancelled.
    /// </summary>
    private static DinPixieFirmwareRecovery Recover(DinPixieDepartureWatch departure)
        => !departure.Token.IsCancellationRequested ? DinPixieFirmwareRecovery.Retry : DinPixieFirmwareRecovery.ReconnectAndRetry;

    private static bool IsV2(IDinPixieUnit unit) => unit.Snapshot.Kind == DinPixieUnitKind.V2;

    /// <summary>
    /// Returns null unless the snapshot is V1 or V2 and has firmware. A missing beta becomes 0; for
    /// example, V2 firmware 1.4 with no beta gives IsV2 true, Major 1, Minor 4, Beta 0.
    /// </summary>
    public static DinPixieFirmwareSeen? SeenOf(DinPixieUnitSnapshot? snapshot) => snapshot is { Kind: DinPixieUnitKind.V1 or DinPixieUnitKind.V2, Firmware: { } firmware }
        ? new DinPixieFirmwareSeen
        {
            IsV2 = snapshot.Kind == DinPixieUnitKind.V2,
            Major = firmware.Major,
            Minor = firmware.Minor,
            Beta = (int)(snapshot.FirmwareBeta ?? 0)
        }
        : null;

    /// <summary>
    /// The "0.#" format prints 7.5 s as "7.5" and 10 s as "10".
    /// </summary>
    private DinPixieFirmwareUpdateResult BootloaderTimeout(Run run)
        => run.Finish(DinPixieFirmwareUpdateStatus.Aborted, DinPixieFirmwareFailure.BootloaderNotEntered, DinPixieFirmwareRecovery.None,
            $"the unit did not enter its bootloader within {timings.EnterBootloader.TotalSeconds:0.#} s");

    /// <summary>
    /// Cancellation counts as a transport fault only when the caller's token is not cancelled, so a
    /// caller-requested stop is not misclassified. Exceptions other than these three types return
    /// false.
    /// </summary>
    private static bool IsTransportFault(Exception ex, CancellationToken ct)
    {
        if (ex is IOException or InvalidOperationException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            return true;
        return false;
    }

    /// <summary>
    /// Only OperationCanceledException is swallowed; any other exception from the task propagates
    /// to the caller.
    /// </summary>
    private static async Task CancelSafely(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    private sealed record BootloaderEntry(IDinPixieUnit Unit, DinPixieFirmwareUpdateResult Result);

    /// <summary>
    /// Each reported value replaces PagesWritten rather than adding to it, then emits a
    /// Writing-phase progress report.
    /// </summary>
    private sealed class PageProgress : IProgress<int>
    {
        private readonly Run run;

        public PageProgress(Run run)
        {
            this.run = run;
        }

        public void Report(int value)
        {
            run.PagesWritten = value;
            run.Report(DinPixieFirmwarePhase.Writing);
        }
    }

    /// <summary>
    /// Mutable per-update state. Finish copies the current field values into the result, so
    /// anything set after Finish is not reflected in it.
    /// </summary>
    private sealed class Run
    {
        private readonly IProgress<DinPixieFirmwareProgress>? progress;
        public DinPixieFirmwareUpdateRequest Request { get; }
        public DinPixieFirmwareVerdict? Verdict { get; set; }
        public DinPixieBackupResult? Backup { get; set; }
        public DinPixieDataCheck? Data { get; set; }
        public string? ChipVersion { get; set; }
        public DinPixieFirmwareVersion? PriorVersion { get; set; }
        public DinPixieFirmwareVersion? InstalledVersion { get; set; }
        public int PagesWritten { get; set; }
        public IDinPixieFirmwareHistory? History { get; set; }
        public bool WriteLockHeld { get; set; }
        public bool ResetAttempted { get; set; }

        public Run(DinPixieFirmwareUpdateRequest request, IProgress<DinPixieFirmwareProgress>? progress)
        {
            this.progress = progress;
            Request = request;
        }

        /// <summary>
        /// Does nothing when no progress sink was given. Each report carries the current page count
        /// and the prior version.
        /// </summary>
        public void Report(DinPixieFirmwarePhase phase) => progress?.Report(new DinPixieFirmwareProgress(phase, PagesWritten, PriorVersion));

        /// <summary>
        /// Recovery defaults to None and the reason to null when callers omit them.
        /// </summary>
        public DinPixieFirmwareUpdateResult Finish(DinPixieFirmwareUpdateStatus status, DinPixieFirmwareFailure failure,
            DinPixieFirmwareRecovery recovery = DinPixieFirmwareRecovery.None, string? reason = null)
            => new(status, failure, recovery, PagesWritten, Verdict, Backup, Data, InstalledVersion, reason);
    }
}
