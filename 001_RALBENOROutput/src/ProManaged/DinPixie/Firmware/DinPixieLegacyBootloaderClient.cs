/*
 * Drives a device's legacy bootloader over an IDeviceTransport: single commands (boot entry, ping,
 * hardware version query) and a frame-by-frame write stream that sends either a fixed-size image
 * or padding frames. Every request is built in the shared mFrame buffer. Replies collect in
 * mReceiveBuffer, where mReceivedCount marks how many leading bytes are valid; FillAsync appends,
 * Consume drops from the front, and each public exchange resets the count to zero when it
 * finishes. Timeouts come from a CancellationTokenSource linked to linkLost, and Classify turns a
 * failure into a status by checking the caller's token, then linkLost, then that source. Begin and
 * End keep a flag, so a second boot-entry send or write attempt throws while one is running.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using RALBENOR.Output.Transport;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// Performs one legacy bootloader command or one write attempt.
/// </summary>
[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "The transport adapter may report vendor-specific exceptions.")]
public sealed partial class DinPixieLegacyBootloaderClient
{
    private readonly IDeviceTransport mTransport;
    private readonly DinPixieBootloaderTimings mTimings;
    /// <summary>
    /// Outgoing frame buffer reused by every request; only the count returned by the current
    /// builder is meaningful.
    /// </summary>
    private readonly byte[] mFrame = new byte[DinPixieBootloaderProtocol.MaximumRequestFrameBytes];
    /// <summary>
    /// Incoming bytes collect here from index 0, with 64 bytes of room beyond the largest response;
    /// FillAsync refuses to read once it is full.
    /// </summary>
    private readonly byte[] mReceiveBuffer = new byte[DinPixieBootloaderProtocol.MaximumResponseBytes + 64];
    private static readonly byte[] sZeroWritePayload = CreateZeroWritePayload();
    /// <summary>
    /// Count of valid bytes at the front of mReceiveBuffer; exchanges reset it to 0 in their
    /// finally blocks, discarding unread bytes.
    /// </summary>
    private int mReceivedCount;
    /// <summary>
    /// 1 while SendEnterBootAsync or a write attempt is running, 0 otherwise; set through Begin and
    /// End.
    /// </summary>
    private int mExchangeActive;

    public DinPixieLegacyBootloaderClient(IDeviceTransport transport, DinPixieBootloaderTimings? timings = null)
    {
        mTransport = transport ?? throw new ArgumentNullException(nameof(transport));
        mTimings = timings ?? new DinPixieBootloaderTimings();
    }

    /// <summary>
    /// The reply counts only if exactly CommandResponseBytes arrived and validates against
    /// BootEnterCommand, so any extra byte gives Invalid.
    /// </summary>
    public async Task<DinPixieBootloaderWriteStatus> PingAsync(CancellationToken linkLost, CancellationToken cancellationToken)
    {
        using CancellationTokenSource local = CancellationTokenSource.CreateLinkedTokenSource(linkLost);
        // The timeout source is linked to linkLost, so link loss also stops the reads; the send
        // itself uses only the caller's token.
        local.CancelAfter(mTimings.CommandTimeout);
        try
        {
            await SendEnterBootAsync(cancellationToken).ConfigureAwait(false);
            while (mReceivedCount < DinPixieBootloaderProtocol.CommandResponseBytes)
            {
                await FillAsync(local.Token).ConfigureAwait(false);
            }
            return mReceivedCount == DinPixieBootloaderProtocol.CommandResponseBytes &&
                DinPixieBootloaderProtocol.ValidateCommandResponse(
                    DinPixieBootloaderProtocol.BootEnterCommand,
                    mReceiveBuffer.AsSpan(0, mReceivedCount))
                ? DinPixieBootloaderWriteStatus.Acknowledged
                : DinPixieBootloaderWriteStatus.Invalid;
        }
        catch (Exception)
        {
            // Classify throws if the caller cancelled, and otherwise reports IoError or TimedOut.
            return Classify(local, linkLost, cancellationToken);
        }
        finally
        {
            Volatile.Write(ref mReceivedCount, 0);
        }
    }

    public async Task<DinPixieBootloaderHardwareReply> QueryHardwareVersionAsync(CancellationToken linkLost, CancellationToken cancellationToken)
    {
        using CancellationTokenSource local = CancellationTokenSource.CreateLinkedTokenSource(linkLost);
        local.CancelAfter(mTimings.CommandTimeout);
        // The hardware query is two copies of the command byte written raw, not a BuildFrame
        // frame, and is not wrapped in Begin and End.
        mFrame[0] = DinPixieBootloaderProtocol.HardwareVersionQueryCommand;
        mFrame[1] = DinPixieBootloaderProtocol.HardwareVersionQueryCommand;
        try
        {
            await mTransport.WriteAsync(mFrame.AsMemory(0, 2), cancellationToken).ConfigureAwait(false);
            while (mReceivedCount < DinPixieBootloaderProtocol.CommandResponseBytes)
            {
                await FillAsync(local.Token).ConfigureAwait(false);
            }
            return mReceivedCount == DinPixieBootloaderProtocol.CommandResponseBytes &&
                DinPixieBootloaderProtocol.ValidateCommandResponse(
                    DinPixieBootloaderProtocol.HardwareVersionQueryCommand,
                    mReceiveBuffer.AsSpan(0, mReceivedCount),
                    out DinPixieBoardRevision revision)
                ? DinPixieBootloaderHardwareReply.Confirmed(revision)
                : DinPixieBootloaderHardwareReply.Invalid;
        }
        catch (Exception)
        {
            // Maps Classify's status onto the matching hardware reply; a cancelled caller still
            // propagates as an exception.
            return Classify(local, linkLost, cancellationToken) switch
            {
                DinPixieBootloaderWriteStatus.TimedOut => DinPixieBootloaderHardwareReply.TimedOut,
                DinPixieBootloaderWriteStatus.IoError => DinPixieBootloaderHardwareReply.IoError,
                _ => DinPixieBootloaderHardwareReply.Invalid,
            };
        }
        finally
        {
            Volatile.Write(ref mReceivedCount, 0);
        }
    }

    public async ValueTask SendEnterBootAsync(CancellationToken cancellationToken)
    {
        // Begin runs before the try, so when another exchange is active the throw skips End and
        // leaves that exchange's flag set.
        Begin();
        try
        {
            int count = DinPixieBootloaderProtocol.BuildFrame(
                DinPixieBootloaderProtocol.BootEnterCommand,
                ReadOnlySpan<byte>.Empty,
                mFrame);
            await mTransport.WriteAsync(mFrame.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            End();
        }
    }

    public Task<DinPixieBootloaderWriteResult> WriteAsync(
        ReadOnlyMemory<byte> image,
        IProgress<int>? acknowledged,
        CancellationToken linkLost,
        CancellationToken cancellationToken)
    {
        // The check runs before any await, so a wrong-sized image throws to the caller directly
        // instead of returning a faulted task.
        if (image.Length != DinPixieBootloaderProtocol.DefaultApplicationBytes)
        {
            throw new ArgumentException(
                $"The official legacy image must be {DinPixieBootloaderProtocol.DefaultApplicationBytes} bytes; received {image.Length}.",
                nameof(image));
        }

        return WriteCoreAsync(image, acknowledged, linkLost, cancellationToken);
    }

    /// <summary>
    /// Sends padding-only frames (image null) under the same limits and acknowledgement accounting
    /// as WriteAsync.
    /// </summary>
    public Task<DinPixieBootloaderWriteResult> PadUntilResetAsync(
        IProgress<int>? acknowledged,
        CancellationToken linkLost,
        CancellationToken cancellationToken)
        => WriteCoreAsync(null, acknowledged, linkLost, cancellationToken);

    private async Task<DinPixieBootloaderWriteResult> WriteCoreAsync(
        ReadOnlyMemory<byte>? image,
        IProgress<int>? acknowledged,
        CancellationToken linkLost,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource local = CancellationTokenSource.CreateLinkedTokenSource(linkLost);
        // The attempt timeout is restarted after each acknowledged frame, so it bounds the time
        // since the last acknowledgement rather than the whole write.
        local.CancelAfter(mTimings.AttemptTimeout);
        Begin();
        // transmitted counts frames sent, live counts acknowledged frames, dead counts missed
        // acknowledgement windows since the last acknowledgement, and silence sums those windows.
        int transmitted = 0;
        int live = 0;
        int dead = 0;
        TimeSpan silence = TimeSpan.Zero;
        try
        {
            // The loop ends after MaximumAcknowledgements acknowledged frames or MaximumFrames
            // sent frames; reaching the dead limit returns from inside the loop.
            while (live < DinPixieBootloaderProtocol.MaximumAcknowledgements &&
                dead < DinPixieBootloaderProtocol.MaximumAcknowledgements &&
                transmitted < DinPixieBootloaderProtocol.MaximumFrames)
            {
                int size = BuildWriteFrame(image, transmitted);
                await mTransport.WriteAsync(mFrame.AsMemory(0, size), cancellationToken).ConfigureAwait(false);
                ++transmitted;

                // Both tasks use the attempt token, so an expired attempt ends the read and the
                // timer together.
                Task<int> response = ReceiveAsync(local.Token).AsTask();
                Task timeout = Task.Delay(mTimings.AcknowledgementTimeout, local.Token);
                Task completed = await Task.WhenAny(response, timeout).ConfigureAwait(false);
                if (completed != response)
                {
                    ++dead;
                    silence += mTimings.AcknowledgementTimeout;
                    if (dead == DinPixieBootloaderProtocol.MaximumAcknowledgements)
                    {
                        // The pending read is cancelled and awaited so that it releases the
                        // receive buffer before the attempt ends.
                        local.Cancel();
                        try
                        {
                            await response.ConfigureAwait(false);
                        }
                        catch
                        {
                            // The cancelled read has nothing further to report.
                        }
                        return new DinPixieBootloaderWriteResult(
                            DinPixieBootloaderWriteStatus.TargetDidNotReset,
                            transmitted,
                            live,
                            dead,
                            silence);
                    }
                    // Below the miss limit, the pending read is still awaited until a reply
                    // arrives or the attempt token cancels it; a late reply is discarded, not
                    // counted as live, and the buffer is cleared before the next frame.
                    try
                    {
                        await response.ConfigureAwait(false);
                    }
                    catch
                    {
                        // Consume a reply that arrives after the acknowledgement window closed.
                    }
                    Volatile.Write(ref mReceivedCount, 0);
                    continue;
                }

                int kind = await response.ConfigureAwait(false);
                if (kind == (int)DinPixieBootloaderWriteResponseKind.Write)
                {
                    // An acknowledgement restarts the attempt timeout, clears silence and the miss
                    // streak, and reports the running acknowledged count.
                    local.CancelAfter(mTimings.AttemptTimeout);
                    silence = TimeSpan.Zero;
                    ++live;
                    dead = 0;
                    acknowledged?.Report(live);
                    continue;
                }

                // Any reply other than a write acknowledgement, including a boot-entry reply, ends
                // the attempt as InvalidAcknowledgement.
                Volatile.Write(ref mReceivedCount, 0);
                return new DinPixieBootloaderWriteResult(
                    DinPixieBootloaderWriteStatus.InvalidAcknowledgement,
                    transmitted,
                    live,
                    dead,
                    silence);
            }

            // StreamSizeExceeded wins when the frame cap was hit, even if the acknowledgement
            // limit was reached on the same frame.
            return new DinPixieBootloaderWriteResult(
                transmitted >= DinPixieBootloaderProtocol.MaximumFrames
                    ? DinPixieBootloaderWriteStatus.StreamSizeExceeded
                    : DinPixieBootloaderWriteStatus.TargetDidNotReset,
                transmitted,
                live,
                dead,
                silence);
        }
        catch (Exception exception)
        {
            // On timeout, silence gains one window per missed acknowledgement plus the one in
            // progress: with dead at 2 it grows by three AcknowledgementTimeout.
            DinPixieBootloaderWriteStatus status = Classify(local, linkLost, cancellationToken);
            if (status == DinPixieBootloaderWriteStatus.TimedOut)
            {
                silence += mTimings.AcknowledgementTimeout * (dead + 1);
            }
            // An IOException or InvalidOperationException, such as FillAsync's closed-stream
            // error, is reported as TargetDidNotReset whatever Classify returned.
            return new DinPixieBootloaderWriteResult(
                IsOpen(exception) ? DinPixieBootloaderWriteStatus.TargetDidNotReset : status,
                transmitted,
                live,
                dead,
                silence,
                exception);
        }
        finally
        {
            // Runs on every path, including a rethrown caller cancellation, so the buffer is
            // emptied and the exchange flag released.
            Volatile.Write(ref mReceivedCount, 0);
            End();
        }
    }

    private int BuildWriteFrame(ReadOnlyMemory<byte>? image, int frame)
    {
        // Frame n takes PayloadBytes image bytes starting at n times PayloadBytes; with no image
        // every frame carries the padding payload.
        ReadOnlySpan<byte> payload = image is { } value
            ? value.Span.Slice(frame * DinPixieBootloaderProtocol.PayloadBytes, DinPixieBootloaderProtocol.PayloadBytes)
            : sZeroWritePayload;
        return DinPixieBootloaderProtocol.BuildFrame(DinPixieBootloaderProtocol.WriteCommand, payload, mFrame);
    }

    private async ValueTask<int> ReceiveAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // The peek looks for a response of WriteResponseBytes in the buffered bytes and
            // reports through lastRead how many leading bytes it is finished with.
            if (DinPixieBootloaderProtocol.TryPeekKnownResponse(
                mReceiveBuffer.AsSpan(0, mReceivedCount),
                DinPixieBootloaderProtocol.WriteResponseBytes,
                out byte command,
                out Range response,
                out int lastRead,
                out bool truncated))
            {
                // A reply is a write acknowledgement or a boot-entry reply only when it is
                // complete, carries WriteCommand and matches the expected bytes exactly; anything
                // else is Invalid.
                DinPixieBootloaderWriteResponseKind kind = !truncated &&
                    command == DinPixieBootloaderProtocol.WriteCommand &&
                    mReceiveBuffer.AsSpan(response).SequenceEqual(WriteResponse)
                        ? DinPixieBootloaderWriteResponseKind.Write
                        : !truncated &&
                          command == DinPixieBootloaderProtocol.WriteCommand &&
                          mReceiveBuffer.AsSpan(response).SequenceEqual(BootEnterResponse)
                            ? DinPixieBootloaderWriteResponseKind.BootEntry
                            : DinPixieBootloaderWriteResponseKind.Invalid;
                Consume(lastRead);
                // Bytes left after the matched reply make the result Invalid, so a reply must
                // arrive alone.
                return mReceivedCount == 0 ? (int)kind : (int)DinPixieBootloaderWriteResponseKind.Invalid;
            }

            Consume(lastRead);
            // A full buffer without a recognisable response returns Invalid instead of letting
            // FillAsync throw.
            if (mReceivedCount == mReceiveBuffer.Length)
            {
                return (int)DinPixieBootloaderWriteResponseKind.Invalid;
            }

            await FillAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask FillAsync(CancellationToken cancellationToken)
    {
        if (mReceivedCount == mReceiveBuffer.Length)
        {
            throw new InvalidDataException("The bootloader sent an invalid response frame.");
        }

        // Reads into the free tail of the buffer; a zero-byte read is treated as the stream having
        // closed.
        int count = await mTransport.ReadAsync(mReceiveBuffer.AsMemory(mReceivedCount), cancellationToken).ConfigureAwait(false);
        if (count == 0)
        {
            throw new IOException("The serial stream closed.");
        }

        mReceivedCount += count;
    }

    private void Consume(int count)
    {
        if (count <= 0)
        {
            return;
        }

        // Shifts the unconsumed tail to the front: with 10 bytes buffered, consuming 4 moves bytes
        // 4 to 9 into 0 to 5 and leaves a count of 6.
        mReceiveBuffer.AsSpan(count, mReceivedCount - count).CopyTo(mReceiveBuffer);
        mReceivedCount -= count;
    }

    private static DinPixieBootloaderWriteStatus Classify(
        CancellationTokenSource attempt,
        CancellationToken linkLost,
        CancellationToken caller)
    {
        // A cancelled caller rethrows first; linkLost is checked before the attempt source because
        // the sources passed here are linked to it and cancel with it, which would otherwise read
        // as a timeout.
        caller.ThrowIfCancellationRequested();
        if (linkLost.IsCancellationRequested)
        {
            return DinPixieBootloaderWriteStatus.IoError;
        }
        if (attempt.IsCancellationRequested)
        {
            return DinPixieBootloaderWriteStatus.TimedOut;
        }
        return DinPixieBootloaderWriteStatus.IoError;
    }

    private static bool IsOpen(Exception exception)
        => exception is IOException or InvalidOperationException;

    private void Begin()
    {
        // Exchange returns the previous value, so of two concurrent callers only one sees 0 and
        // proceeds.
        if (Interlocked.Exchange(ref mExchangeActive, 1) != 0)
        {
            throw new InvalidOperationException("A legacy bootloader exchange is already active.");
        }
    }

    private void End() => Volatile.Write(ref mExchangeActive, 0);

    private static byte[] CreateZeroWritePayload()
    {
        byte[] payload = new byte[DinPixieBootloaderProtocol.PayloadBytes];
        Array.Fill(payload, DinPixieBootloaderProtocol.PaddingByte);
        return payload;
    }
}
