/*
 * Uploads, reads back and erases the show image on a DIN pixie unit, each as a unit operation
 * whose completion is awaited and whose progress is forwarded through ProgressBridge. Every entry
 * point reads the current device state through EnsureState, so a disconnected unit throws
 * InvalidOperationException instead of returning a result. Uploads go through PlanAsync, which
 * compares the resident image with the new one and picks no write, a delta write or a full write.
 * The scanCleared flag carries a device block seen after a delta upload into the next plan.
 * Whole-image reads fetch bounded windows, retry transient failures and finish with a CRC check of
 * the assembled bytes.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed partial class DinPixieShowClient : IDinPixieShowClient
{
    /// <summary>
    /// Window size for whole-image reads: a 2500-byte image is read as windows of 1024, 1024 and
    /// 452 bytes.
    /// </summary>
    private const uint ReadChunkLength = 1024u;
    /// <summary>
    /// Total tries per window, counting the first, and spent only on results that IsTransient
    /// accepts.
    /// </summary>
    private const int ReadAttempts = 3;

    private readonly DinPixieUnit unit;
    /// <summary>
    /// UploadAsync sets this after a delta upload comes back blocked by the device. The next
    /// PlanAsync resets it and forces a full non-volatile write; it is volatile because the two
    /// calls may resume on different threads after ConfigureAwait(false).
    /// </summary>
    private volatile bool scanCleared;

    internal DinPixieShowClient(DinPixieUnit unit)
    {
        this.unit = unit ?? throw new ArgumentNullException(nameof(unit));
    }

    public async Task<DinPixieShowResult> UploadAsync(
        DinPixieShowImage image,
        IProgress<DinPixieShowProgress>? progress,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(image);

        // A scanning show image is never replaced. This refusal sets no Refusal kind, unlike the
        // format mismatch below.
        if (this.EnsureState().ShowImage.IsScanning)
            return new DinPixieShowResult(
                DinPixieOperationOutcome.UnitRejected,
                DinPixieV2Ids.StatusRejected,
                "a DIN-started scan owns the show frame; it may not be overwritten"
            );

        // When FormatOf yields a format that differs from the snapshot's ShowFormat, the upload is
        // refused with KindMismatch before anything is planned or sent.
        if (
            DinPixieShowCodec.FormatOf(image.Bytes.Span) is DinPixieShowFormat format
            && format != this.unit.Snapshot!.ShowFormat
        )
            return new DinPixieShowResult(
                DinPixieOperationOutcome.UnitRejected,
                DinPixieV2Ids.StatusRejected,
                $"cannot upload a {format} image; this unit is {this.unit.Snapshot.ShowFormat}"
            )
            {
                Refusal = DinPixieShowUploadRefusal.KindMismatch,
            };

        var mode = DinPixieShowUploadMode.Unchanged;
        var write = (DinPixieShowWrite?)null;
        // The only way round again is the continue below, which can fire on attempt 0 only, so
        // there are at most two passes.
        for (var attempt = 0; ; attempt++)
        {
            (mode, write) = await this.PlanAsync(image, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);

            // A null write means PlanAsync found the same length and CRC on the device, so no
            // operation is started.
            if (write is null)
                return new DinPixieShowResult(
                    DinPixieOperationOutcome.Success,
                    DinPixieV2Ids.StatusOk,
                    "the image is already on the device"
                )
                {
                    Mode = DinPixieShowUploadMode.Unchanged,
                };

            var started = await this.unit.StartShowWriteAsync(write, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
            var operation = started.Operation;

            // Base 0 makes the bridge forward the operation's own progress reports. The using
            // declaration unsubscribes at the end of each pass, including one that loops.
            using var wired = new ProgressBridge(operation, progress, 0);

            // Image bytes are streamed only for a freshly accepted operation that is not
            // verify-only. An operation accepted from a record, or a verify-only write, is just
            // awaited below.
            if (
                operation is not null
                && operation.IsAccepted
                && !operation.AcceptedFromRecord
                && !write.IsVerifyOnly
            )
                await WriteImageAsync(operation, started.Transport, image, write, cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);

            var result = await operation!
                .Completion.WaitAsync(cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);

            // An operation picked up from a record that ends Incomplete on the first pass makes
            // the loop re-plan against the current device state and start again.
            if (
                attempt == 0
                && operation.AcceptedFromRecord
                && result.Status == DinPixieV2Ids.StatusIncomplete
            )
                continue;

            // A device block after either delta mode sets scanCleared, so the next upload skips
            // delta planning and writes the whole image.
            if (mode is DinPixieShowUploadMode.DeltaVerify or DinPixieShowUploadMode.DeltaSettle && result.Status == DinPixieV2Ids.StatusBlockedByDevice)
                this.scanCleared = true;

            return new DinPixieShowResult(result.Outcome, result.Status)
            {
                Mode = mode,
                Device = DinPixieShowOutcome.Read(result.Detail),
                SettledBy = result.SettledBy,
            };
        }
    }

    public async Task<DinPixieShowReadResult> ReadAsync(
        IProgress<DinPixieShowProgress>? progress,
        CancellationToken cancellationToken
    )
    {
        // This captured state is compared again after the last window to detect an image that
        // changed mid-read.
        var device = this.EnsureState().ShowImage;
        if (!device.IsValid)
            return Nothing(device);

        var buffer = new byte[device.Length];
        // Wrapping the progress keeps reports from successive windows and retries from going
        // backwards.
        var serialized = progress is null ? null : new SerializedProgress(progress);

        for (var offset = 0u; offset < device.Length; )
        {
            var length = Math.Min(ReadChunkLength, device.Length - offset);
            var attempts = 0;
            DinPixieShowReadResult result;
            // A window is retried only while it fails with a status IsTransient accepts and fewer
            // than ReadAttempts tries have been made. Any other failure stops at once.
            do
            {
                attempts++;
                result = await this.ReadWindowAsync(offset, length, serialized, device.Length, cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);
            } while (
                result.Outcome is not DinPixieOperationOutcome.Success
                && attempts < ReadAttempts
                && IsTransient(result)
            );

            // The failure detail gains the position and try count, for example "at byte 1024 of
            // 2500, attempt 3", and any partial bytes are dropped.
            if (result.Outcome is not DinPixieOperationOutcome.Success)
                return result with
                {
                    Detail = $"{result.Detail} (at byte {offset} of {device.Length}, attempt {attempts})",
                    Image = ReadOnlyMemory<byte>.Empty,
                };

            result.Image.CopyTo(buffer.AsMemory((int)offset));
            offset += length;
        }

        var current = this.EnsureState().ShowImage;
        // The CRC-32/MPEG-2 of the assembled buffer must equal the CRC the device state reported
        // when the read began.
        var crc = Crc32Mpeg2.Compute(buffer.AsSpan());
        if (current != device || crc != device.Crc32)
            return new DinPixieShowReadResult(
                DinPixieOperationOutcome.UnitRejected,
                DinPixieV2Ids.StatusRejected,
                current != device
                    ? "the show image changed while it was being read"
                    : $"the read-back CRC {crc:X8} does not match the image's {device.Crc32:X8}",
                ReadOnlyMemory<byte>.Empty
            );

        return new DinPixieShowReadResult(
            DinPixieOperationOutcome.Success,
            DinPixieV2Ids.StatusOk,
            null,
            buffer
        );
    }

    /// <summary>
    /// A non-success result whose status is Ok or Incomplete is worth another try. Any other status
    /// is final.
    /// </summary>
    private static bool IsTransient(DinPixieShowReadResult result) =>
        result.Status is DinPixieV2Ids.StatusOk or DinPixieV2Ids.StatusIncomplete;

    /// <summary>
    /// For a caller-chosen window, total equals length, so progress counts from zero up to this
    /// window's length.
    /// </summary>
    public Task<DinPixieShowReadResult> ReadAsync(
        uint offset,
        uint length,
        IProgress<DinPixieShowProgress>? progress,
        CancellationToken cancellationToken
    ) => this.ReadWindowAsync(offset, length, progress, length, cancellationToken);

    private async Task<DinPixieShowReadResult> ReadWindowAsync(
        uint offset,
        uint length,
        IProgress<DinPixieShowProgress>? progress,
        uint total,
        CancellationToken cancellationToken
    )
    {
        if (length == 0)
            throw new ArgumentOutOfRangeException(nameof(length), "the read must cover at least one byte");

        var device = this.EnsureState().ShowImage;
        if (!device.IsValid)
            return Nothing(device);

        // The sum is taken in ulong so it cannot wrap. In uint, offset 4294967040 plus length 512
        // would wrap to 256 and pass the check.
        if ((ulong)offset + length > device.Length)
            return new DinPixieShowReadResult(
                DinPixieOperationOutcome.UnitRejected,
                DinPixieV2Ids.StatusRejected,
                $"read ({offset}+{length}) overruns the {device.Length}-byte image",
                ReadOnlyMemory<byte>.Empty
            );

        var operation = await this.unit.StartReadOperationAsync(
                new DinPixieShowRead(offset, length),
                cancellationToken
            )
            .ConfigureAwait(continueOnCapturedContext: false);

        // For whole-image reads, total is the image length and progress starts at the window's
        // offset. When total equals length, whether for a standalone window or an image that fits
        // one window, the start is 0.
        using var wired = new ProgressBridge(
            operation,
            progress,
            total,
            total == length ? 0u : offset
        );
        var result = await operation
            .Completion.WaitAsync(cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);

        // ReadData is passed through even on failure. The detail reports how many bytes arrived
        // and why the operation ended.
        return new DinPixieShowReadResult(
            result.Outcome,
            result.Status,
            result.Outcome is not DinPixieOperationOutcome.Success
                ? $"the unit sent {operation.ReadReceived} of the {length} bytes the window asked for: {Describe(result)}"
                : null,
            operation.ReadData
        );
    }

    /// <summary>
    /// Rejected results are worded by their settle rule. Every other status is named through
    /// StatusName.
    /// </summary>
    private static string Describe(DinPixieOperationResult result) =>
        result.Status == DinPixieV2Ids.StatusRejected
            ? result.SettledBy == DinPixieSettleRule.None
                ? "written; the device's staging CRC did not settle it"
                : $"written after {result.SettledBy}"
            : $"device refused: {DinPixieV2Ids.StatusName(result.Status)}";

    /// <summary>
    /// The message differs only by whether a show is scanning. The result always carries
    /// UnitRejected and an empty image.
    /// </summary>
    private static DinPixieShowReadResult Nothing(DinPixieShowImageState source) =>
        new(
            DinPixieOperationOutcome.UnitRejected,
            DinPixieV2Ids.StatusRejected,
            source.IsScanning ? "no show image is loaded while a show is running" : "no show image is loaded",
            ReadOnlyMemory<byte>.Empty
        );

    public async Task<DinPixieShowResult> EraseAsync(
        IProgress<DinPixieShowProgress>? progress,
        CancellationToken cancellationToken
    )
    {
        // Erase sends no payload, and its progress passes through unchanged because the bridge
        // base is 0.
        var operation = await this.unit.StartOperationAsync(
                DinPixieV2Ids.OpEraseShowImage,
                ReadOnlyMemory<byte>.Empty,
                cancellationToken
            )
            .ConfigureAwait(continueOnCapturedContext: false);

        using var wired = new ProgressBridge(operation, progress, 0);
        var result = await operation
            .Completion.WaitAsync(cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);

        return new DinPixieShowResult(result.Outcome, result.Status)
        {
            Device = DinPixieShowOutcome.Read(result.Detail),
            SettledBy = result.SettledBy,
        };
    }

    /// <summary>
    /// The state is fetched fresh on every call, so each check sees the unit's latest state.
    /// </summary>
    private DinPixieDeviceState EnsureState() =>
        this.unit.State ?? throw new InvalidOperationException("the unit is not connected");

    private async Task<(DinPixieShowUploadMode Mode, DinPixieShowWrite? Write)> PlanAsync(
        DinPixieShowImage image,
        CancellationToken cancellationToken
    )
    {
        var resident = this.EnsureState().ShowImage;

        // A scanning image or an earlier delta block forces a full write. Clearing the flag here
        // means only one upload is affected.
        if (resident.IsScanning || this.scanCleared)
        {
            this.scanCleared = false;
            return (DinPixieShowUploadMode.NonVolatile, DinPixieShowWrite.Full(image));
        }

        // Equal length and CRC count as identical, and no page comparison is done.
        if (resident.IsValid && resident.Length == image.Length && resident.Crc32 == image.Crc32)
            return (DinPixieShowUploadMode.Unchanged, null);

        // Page CRCs are read from the device for as many pages as the new image has. A null answer
        // falls back to a full write.
        var pageCount = image.PageCrcs.Count;
        var residentPages = await this.ReadPageCrcsAsync(pageCount, cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);

        if (residentPages is null)
            return (DinPixieShowUploadMode.NonVolatile, DinPixieShowWrite.Full(image));

        var mask = DinPixieShowDelta.PageMask(image, residentPages, DinPixieV2Ids.ShowSectors);

        // Set bits are counted across the mask words. None gives DeltaSettle, every page gives a
        // full write, and anything between gives DeltaVerify: with 8 pages and 3 bits set, the
        // result is DeltaVerify.
        var residentPageCount = 0;
        foreach (var bits in mask)
            residentPageCount += BitOperations.PopCount(bits);

        return residentPageCount == 0
            ? (DinPixieShowUploadMode.DeltaSettle, DinPixieShowWrite.Delta(image, mask))
            : residentPageCount == pageCount
                ? (DinPixieShowUploadMode.NonVolatile, DinPixieShowWrite.Full(image))
                : (DinPixieShowUploadMode.DeltaVerify, DinPixieShowWrite.Delta(image, mask));
    }

    /// <summary>
    /// Waits for a settled-phase report, link loss or completion. It returns true only when the
    /// operation is still running with its link up, which is the settled-phase case.
    /// </summary>
    private static async Task<bool> WaitForEnd(
        DinPixieOperation operation,
        CancellationToken cancellationToken
    )
    {
        // RunContinuationsAsynchronously stops TrySetResult from running the awaiting code inline
        // on the thread raising the event.
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void onProgress(object? sender, EventArgs args)
        {
            if (
                operation.IsLinkLost
                || (
                    DinPixieShowProgress.TryRead(operation.Progress.Span, out var progress)
                    && progress.Phase == DinPixieV2Ids.ShowPhaseSettled
                )
            )
                settled.TrySetResult();
        }

        operation.ProgressChanged += onProgress;
        operation.BecameLinkLost += onProgress;
        try
        {
            // One manual check after subscribing catches a settle or link loss that happened
            // before the handlers were attached.
            onProgress(null, EventArgs.Empty);
            await Task.WhenAny(settled.Task, operation.Completion)
                .WaitAsync(cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            operation.ProgressChanged -= onProgress;
            operation.BecameLinkLost -= onProgress;
        }

        return !operation.IsFinished && !operation.IsLinkLost;
    }

    /// <summary>
    /// Subscribes to an operation's ProgressChanged only when a sink is given. With base_ 0 it
    /// forwards decoded progress; otherwise it reports received byte counts.
    /// </summary>
    private sealed class ProgressBridge : IDisposable
    {
        private readonly DinPixieOperation operation;
        private readonly IProgress<DinPixieShowProgress>? progress;
        private readonly uint base_;
        private readonly uint baseOffset;
        /// <summary>
        /// The received count at the last forwarded report; each bridge starts at 0.
        /// </summary>
        private uint lastReported;

        public ProgressBridge(
            DinPixieOperation operation,
            IProgress<DinPixieShowProgress>? progress,
            uint base_,
            uint baseOffset = 0
        )
        {
            this.operation = operation;
            this.progress = progress;
            this.base_ = base_;
            this.baseOffset = baseOffset;

            if (progress is not null)
            {
                operation.ProgressChanged += this.Report;
                // An immediate report publishes whatever progress the operation already holds.
                this.Report(null, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            if (this.progress is not null)
                this.operation.ProgressChanged -= this.Report;
        }

        private void Report(object? sender, EventArgs e)
        {
            if (this.base_ != 0)
            {
                var received = this.operation.ReadReceived;
                var final = this.operation.ShowRead is { } window && received == window.Length;
                // A report is sent only after at least 201 new bytes, or on the window's last
                // byte. A 1024-byte window reports at 201, 402, 603, 804 and 1005, then at 1024.
                if (received == 0 || received - this.lastReported < 201 && !final)
                    return;

                this.lastReported = received;
                // Done is baseOffset plus received, so a window at offset 2048 that has 300 bytes
                // reports 2348 against the image length.
                this.progress!.Report(
                    new DinPixieShowProgress(
                        DinPixieV2Ids.ShowPhaseTransfer,
                        this.baseOffset + received,
                        this.base_
                    )
                );

                return;
            }

            // Operation progress that does not decode is dropped silently.
            if (DinPixieShowProgress.TryRead(this.operation.Progress.Span, out var report))
                this.progress!.Report(report);
        }
    }

    /// <summary>
    /// Forwards only reports whose Done is at least the last forwarded value. The lock keeps that
    /// comparison and the forward atomic across concurrent callbacks.
    /// </summary>
    private sealed class SerializedProgress : IProgress<DinPixieShowProgress>
    {
        private IProgress<DinPixieShowProgress> inner;
        private readonly object gate;
        private uint reported;

        public SerializedProgress(IProgress<DinPixieShowProgress> inner)
        {
            this.inner = inner;
            this.gate = new object();
        }

        public void Report(DinPixieShowProgress value)
        {
            lock (this.gate)
                if (value.Done >= this.reported)
                {
                    this.reported = value.Done;
                    this.inner.Report(value);
                }
        }
    }
}
