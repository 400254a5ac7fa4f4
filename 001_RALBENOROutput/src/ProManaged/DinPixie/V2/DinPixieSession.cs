/*
 * Runs a request/response and event session with a DinPixie device over an IDeviceTransport, plus
 * a raw stream path handed to DinPixieLifecycle. ConnectAsync starts a background receive loop
 * that splits datagrams into frames. Replies below opcode 0x80 complete the PendingRequest
 * registered under the same sequence number, and higher opcodes are device events that update
 * DinPixieDeviceState and the tracked operations. Long-running operations begin with an accept
 * reply and are then followed through acceptedById, settling, unassigned and finalizing until an
 * outcome, a state query or a timer ends them. stateLock guards these sets, pending and lifecycle
 * transitions; link loss or DisposeAsync empties them at once and fails or cancels whatever was
 * waiting.
 */
using System.Buffers.Binary;
using RALBENOR.Data.Logger;
using RALBENOR.Output.Transport;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Disposal is asynchronous because closing waits for the receive loop, background workers and the
/// lifecycle to finish.
/// </summary>
public sealed class DinPixieSession : IAsyncDisposable
{
    /// <summary>
    /// The state moves from Open to LinkLost and from either to Closed, never back. Open is the
    /// only state in which requests and workers are accepted.
    /// </summary>
    private const int StateOpen = 0;
    private const int StateLinkLost = 1;
    private const int StateClosed = 2;

    /// <summary>
    /// Operation kinds returned by OperationKind; 0 is reserved there for opcodes that are not
    /// operations.
    /// </summary>
    private const byte KindConfigSave = 1;
    private const byte KindEnterBoot = 2;
    private const byte KindShowWrite = 3;
    private const byte KindShowRead = 4;
    private const byte KindShowDelete = 5;

    /// <summary>
    /// Four-byte probe sent by HandshakeByDeviceMessageAsync when the echo request gets no reply.
    /// </summary>
    private static readonly byte[] Broadcast = [0xff, 0xff, 0xff, 0xff];

    private readonly IDeviceTransport transport;
    private readonly IRalbenorLogger logger;
    private readonly DinPixieSessionTimings timings;
    private readonly TimeProvider time;
    /// <summary>
    /// ConnectAsync compares its MaxPayload with the payload capacity the device advertises.
    /// </summary>
    private readonly DinPixieFrameAssembler assembler = new(512);
    /// <summary>
    /// Guards pending, every operation set, streamingOperation, residualSends, nextSeq and
    /// lifecycleState transitions.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// Requests awaiting a reply, keyed by sequence number; an entry matches a reply only if its
    /// opcode also matches.
    /// </summary>
    private readonly Dictionary<ushort, PendingRequest> pending = [];
    /// <summary>
    /// Every operation the session still tracks; membership here decides whether later events,
    /// Remove and Abandon act on an operation.
    /// </summary>
    private readonly HashSet<DinPixieOperation> operations = [];
    /// <summary>
    /// Accepted or adopted operations by device op id, used to route data, outcome and status
    /// records; TryAdd keeps the first owner of an id.
    /// </summary>
    private readonly Dictionary<ushort, DinPixieOperation> acceptedById = [];
    /// <summary>
    /// Operations handed to SettleAsync whose result waits for the next queried state.
    /// </summary>
    private readonly HashSet<DinPixieOperation> settling = [];
    /// <summary>
    /// Subset of settling registered with deviceRebooted; these are settled by revision or image
    /// state rather than by the running and last records.
    /// </summary>
    private readonly HashSet<DinPixieOperation> rebootSettling = [];
    /// <summary>
    /// Operations whose accept reply never arrived and which a later queried state may adopt or
    /// conclude.
    /// </summary>
    private readonly HashSet<DinPixieOperation> unassigned = [];
    /// <summary>
    /// Replay operations waiting for a final image check; the value is the rebooted flag passed
    /// back to TryConcludeReplay.
    /// </summary>
    private readonly Dictionary<DinPixieOperation, bool> finalizing = [];
    /// <summary>
    /// Accepted show-read operation that receives stream-data events. There is at most one, and the
    /// latest accepted replaces it. While it is set, the heartbeat timer skips state queries.
    /// </summary>
    private DinPixieOperation? streamingOperation;
    /// <summary>
    /// Tasks started by ScheduleWorker; CloseAsync waits for every one before disposing the
    /// lifecycle.
    /// </summary>
    private readonly List<Task> residualSends = [];
    /// <summary>
    /// Cancellation here means the link-loss deadline passed: its registration calls OnLinkLost,
    /// and RenewLiveness keeps pushing the deadline forward.
    /// </summary>
    private readonly CancellationTokenSource heartbeatTimeout;
    /// <summary>
    /// One-shot timer that fires OnHeartbeatTimer when no heartbeat event has re-armed it within
    /// HeartbeatLateMs.
    /// </summary>
    private readonly ITimer heartbeatTimer;
    /// <summary>
    /// Holds StateOpen, StateLinkLost or StateClosed; written only under stateLock, read lock-free
    /// in some paths.
    /// </summary>
    private int lifecycleState;
    private bool handshakeSucceeded;
    /// <summary>
    /// Last request sequence number handed out; NextSeq advances it past 0 and past numbers still
    /// in pending.
    /// </summary>
    private ushort nextSeq;
    private Task? receiveTask;
    private readonly object deviceMessageLock = new();
    /// <summary>
    /// Non-null only during HandshakeByDeviceMessageAsync, collecting raw received bytes under
    /// deviceMessageLock until a complete message is found.
    /// </summary>
    private List<byte>? deviceMessage;
    private TaskCompletionSource<byte[]>? deviceMessageCompletion;
    /// <summary>
    /// Cancelled by CloseAsync; its token, kept in disposing, stops the receive loop, background
    /// waits and state queries.
    /// </summary>
    private readonly CancellationTokenSource closeCancellation = new();
    private readonly CancellationToken disposing;
    private readonly DinPixieLifecycle lifecycle;
    /// <summary>
    /// Completed once when the session moves to LinkLost, so monitors stop waiting and CloseAsync
    /// can wait for OnLinkLost to finish.
    /// </summary>
    private readonly TaskCompletionSource linkLostSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set once by DisposeAsync through CompareExchange, so every call returns the same close task.
    /// </summary>
    private Task? closeTask;
    /// <summary>
    /// 1 while a background state query from QueueHeartbeat is scheduled or running, so bursts of
    /// triggers collapse into one query.
    /// </summary>
    private int heartbeatQueued;
    private bool statusLogged;
    /// <summary>
    /// Mirrors the LinkLost transition for lock-free reads by IsLinkLost; set once and never
    /// cleared.
    /// </summary>
    private int linkLostFlag;
    private long unmatchedResponses;
    private readonly object streamLock = new();
    /// <summary>
    /// Last stream sequence number used; advanced only after an encode succeeds, under streamLock.
    /// </summary>
    private ushort streamSeq;
    /// <summary>
    /// Lets only the first stream encode failure be logged.
    /// </summary>
    private bool streamEncodeFailed;
    private readonly DinPixieDeviceState state;

    public DinPixieSession(
        IDeviceTransport transport,
        IRalbenorLogger logger,
        DinPixieSessionTimings? timings = null,
        TimeProvider? time = null)
    {
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.timings = timings ?? new DinPixieSessionTimings();
        // Every duration must be positive except the margin and the config-save late allowance,
        // which may be zero. Anything else throws before any timer or lifecycle is created.
        if (this.timings.StepMs <= 0 || this.timings.QueryMs <= 0 || this.timings.LinkLostMs <= 0 ||
            this.timings.OperationMarginMs < 0 || this.timings.ConfigSaveLateWorstMs < 0 ||
            this.timings.HeartbeatLateMs <= 0 || this.timings.ShowScanWorstMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timings), "Session timings are out of range.");
        }
        this.time = time ?? TimeProvider.System;
        disposing = closeCancellation.Token;
        // The device state reports its own exceptions through the logger.
        state = new DinPixieDeviceState(this.logger.LogException);
        // Created with no deadline; RenewLiveness sets one only after a successful handshake.
        // Cancelling it, through the registration below, triggers link loss.
        heartbeatTimeout = new CancellationTokenSource(Timeout.InfiniteTimeSpan, this.time);
        heartbeatTimeout.Token.Register(OnLinkLost);
        // Created disarmed; the static callback receives this session as state, and ArmHeartbeat
        // starts it.
        heartbeatTimer = this.time.CreateTimer(
            static value => ((DinPixieSession)value!).OnHeartbeatTimer(),
            this,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
        // The lifecycle reports its receive failures to OnReceiveFailed and is given the link-loss
        // span.
        lifecycle = new DinPixieLifecycle(
            this.transport,
            OnReceiveFailed,
            TimeSpan.FromMilliseconds(this.timings.LinkLostMs),
            this.time);
    }

    public DinPixieDeviceState State => state;
    /// <summary>
    /// Lock-free; stays true after link loss, even once the session is closed.
    /// </summary>
    public bool IsLinkLost => Volatile.Read(ref linkLostFlag) != 0;
    internal Task LifecycleTask => lifecycle.Task;
    /// <summary>
    /// Count of replies that matched no pending request by sequence and opcode.
    /// </summary>
    public long UnmatchedResponses => Interlocked.Read(ref unmatchedResponses);

    /// <summary>
    /// Raised once, on whichever thread detected the loss, after affected operations and requests
    /// have been failed.
    /// </summary>
    public event EventHandler? LinkLost;

    /// <summary>
    /// Raised from the receive loop for every reply that matched no pending request; handler
    /// exceptions are logged.
    /// </summary>
    public event EventHandler? UnmatchedResponse;

    /// <summary>
    /// Starts the receive loop, then sends an echo request. Without a reply it falls back to the
    /// device-message probe. With one, it parses the entry list, arms liveness tracking and runs an
    /// initial state query. A second call throws InvalidOperationException, and a call after close
    /// throws ObjectDisposedException.
    /// </summary>
    public async Task<DinPixieHandshake> ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Created unstarted so receiveTask is published under stateLock before the loop can run.
        // Unwrap tracks the async loop itself rather than the task that starts it.
        var reader = new Task<Task>(ReceiveLoopAsync);
        lock (stateLock)
        {
            ObjectDisposedException.ThrowIf(lifecycleState == StateClosed, this);
            if (receiveTask != null)
            {
                throw new InvalidOperationException("DinPixie session is already connected");
            }
            receiveTask = reader.Unwrap();
        }
        // Started outside the lock; the loop must be running before the echo is sent so the reply
        // can be received.
        reader.Start(TaskScheduler.Default);

        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposing);

        DinPixieFrame? echoFrame;
        try
        {
            // The echo shares StepMs with its send. A timeout is the only failure that leads to
            // the fallback; cancellation and link loss propagate.
            echoFrame = await RequestCoreAsync(
                DinPixieFrameCodec.OpEcho,
                default,
                timings.StepMs,
                isStateQuery: false,
                attempt.Token).ConfigureAwait(false);
        }
        catch (DinPixieTimeoutException)
        {
            echoFrame = null;
        }
        if (echoFrame is null)
        {
            return await HandshakeByDeviceMessageAsync(attempt.Token).ConfigureAwait(false);
        }
        var echo = echoFrame;

        List<DinPixieEntry> entries;
        // The first payload byte is a status, 0 meaning Ok. An empty payload or any other status
        // keeps an empty entry list and only logs, and the handshake still succeeds.
        if (echo.Payload.Length == 0 || echo.Payload[0] != 0)
        {
            entries = [];
            logger.LogInfo($"DinPixie echo non-Ok status {(echo.Payload.Length != 0 ? echo.Payload[0] : DinPixieStatus.NoReply)}; V80-window fallback");
        }
        else if (!DinPixieEntries.TryRead(echo.Payload.AsMemory(1), false, out entries))
        {
            logger.LogInfo("DinPixie echo entries malformed; ignoring entry list");
        }
        // Major and minor need at least two version bytes and patch needs a third; shorter values
        // give zeros. The FPGA build, session caps and payload capacity are read little-endian
        // only at exact lengths of 4, 2 and 2 bytes.
        var protocolBytes = entries.FirstOrDefault(static entry => entry.Id == DinPixieTlv.Protocol).Value;
        var major = protocolBytes.Length >= 2 ? protocolBytes.Span[0] : (byte)0;
        var minor = protocolBytes.Length >= 2 ? protocolBytes.Span[1] : (byte)0;
        var patch = protocolBytes.Length >= 3 ? protocolBytes.Span[2] : (byte)0;
        var fpgaBytes = entries.FirstOrDefault(static entry => entry.Id == DinPixieTlv.FpgaBuild).Value;
        var fpga = fpgaBytes.Length == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(fpgaBytes.Span) : 0u;
        var capabilityBytes = entries.FirstOrDefault(static entry => entry.Id == DinPixieTlv.SessionCaps).Value;
        var sessionCaps = capabilityBytes.Length == 2 ? BinaryPrimitives.ReadUInt16LittleEndian(capabilityBytes.Span) : (ushort)0;
        var payloadCapacityBytes = entries.FirstOrDefault(static entry => entry.Id == DinPixieTlv.PayloadCapacity).Value;
        var payloadCapacity = payloadCapacityBytes.Length == 2 ? BinaryPrimitives.ReadUInt16LittleEndian(payloadCapacityBytes.Span) : (ushort)0;
        // An oversized capacity is logged but not rejected.
        if (payloadCapacity > assembler.MaxPayload)
        {
            logger.LogInfo($"DinPixie payload capacity {payloadCapacity} exceeds assembler limit {assembler.MaxPayload}");
        }
        var zone = entries.FirstOrDefault(static entry => entry.Id == DinPixieTlv.ZoneName).Value;
        // From here liveness tracking runs: received frames push the link-loss deadline forward
        // and heartbeats re-arm the timer. The fallback path never sets handshakeSucceeded, so
        // neither runs there and NoteRaw drops stream frames.
        lock (stateLock)
        {
            Volatile.Write(ref handshakeSucceeded, true);
            RenewLiveness();
            ArmHeartbeat();
        }
        try
        {
            // Fills State before returning; a timeout leaves it empty without failing the
            // connection.
            await QueryStateAsync(attempt.Token).ConfigureAwait(false);
        }
        catch (DinPixieTimeoutException)
        {
        }
        // The unit kind stays Unknown on the echo path; only the fallback decides a concrete kind.
        return new DinPixieHandshake(
            DinPixieUnitKind.Unknown,
            major,
            minor,
            entries,
            patch,
            fpga,
            sessionCaps,
            zone,
            payloadCapacity);
    }

    /// <summary>
    /// Serialized with NoteRaw through streamLock so a resume note cannot interleave with encoding
    /// and queueing a frame.
    /// </summary>
    internal void NoteResume()
    {
        lock (streamLock)
        {
            lifecycle.NoteResume();
        }
    }

    /// <summary>
    /// Encodes one stream frame into packets and hands them, with the frame's write callback, to
    /// the lifecycle. Frames are dropped silently before a successful echo handshake or once the
    /// session is no longer open.
    /// </summary>
    internal void NoteRaw(DinPixieStreamFrame frame)
    {
        if (Volatile.Read(ref lifecycleState) != StateOpen || !Volatile.Read(ref handshakeSucceeded))
        {
            return;
        }
        lock (streamLock)
        {
            IReadOnlyList<byte[]> encoded;
            try
            {
                // Encodes with the next number but commits streamSeq only after success, so a
                // rejected frame does not consume one. The ushort cast wraps 65535 to 0.
                encoded = DinPixieStreamEncoder.Encode(frame, (ushort)(streamSeq + 1));
            }
            catch (ArgumentException exception)
            {
                // Only the first ArgumentException is logged; every later rejected frame is
                // dropped without a log.
                if (!streamEncodeFailed)
                {
                    streamEncodeFailed = true;
                    logger.LogException(exception);
                }
                return;
            }
            streamSeq++;
            lifecycle.NoteRaw(encoded, frame.OnWritten);
        }
    }

    /// <summary>
    /// Sends a plain request and returns the matching reply frame, or throws
    /// DinPixieTimeoutException after QueryMs.
    /// </summary>
    public async Task<DinPixieFrame> RequestAsync(byte opcode, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        // OnFrame treats opcodes 0x80 and above as device events, so a reply to one could never
        // match.
        if (opcode >= 0x80)
        {
            throw new ArgumentOutOfRangeException(nameof(opcode), $"OP 0x{opcode:x2} is reserved for device events");
        }
        // Operation verbs need the tracking done by the Start methods. State queries must go
        // through QueryStateAsync, which marks the request so its reply updates State.
        if (IsOperationOpcode(opcode) || opcode == DinPixieFrameCodec.OpQueryState)
        {
            throw new ArgumentException(
                $"OP 0x{opcode:x2} is an async outcome/event verb, not a request (§30)", nameof(opcode));
        }
        if (opcode is DinPixieFrameCodec.OpStreamFrame or DinPixieFrameCodec.OpStreamSync)
        {
            throw new ArgumentException(
                $"OP 0x{opcode:x2} is a stream verb, not a request", nameof(opcode));
        }
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        // Linked to disposing so closing the session cancels the wait.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposing);
        return await RequestCoreAsync(opcode, payload, timings.QueryMs, isStateQuery: false, attempt.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Starts an operation from its opcode. After the checks below, only the enter-boot and
    /// show-delete kinds get through; the others have dedicated methods that build typed payloads.
    /// </summary>
    public async Task<DinPixieOperation> StartOperationAsync(byte opcode, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        var kind = OperationKind(opcode);
        if (kind == 0)
        {
            throw new ArgumentException($"OP 0x{opcode:x2} is not a DinPixie operation", nameof(opcode));
        }
        if (kind == KindConfigSave)
        {
            throw new ArgumentException("Operation uses the dedicated runtime verb.", nameof(opcode));
        }
        if (kind is KindShowWrite or KindShowRead)
        {
            throw new ArgumentException("Operation outcome is a replay/show verb; use StartShowWriteAsync or StartShowReadAsync.", nameof(opcode));
        }

        // Returns the operation even when sending fails; the failure then shows in the operation's
        // own state.
        return await StartOperationCoreAsync(opcode, payload, new DinPixieOperation(kind), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<DinPixieOperation> StartConfigSaveAsync(DinPixieConfigSave save, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(save);
        return await StartOperationCoreAsync(
            DinPixieFrameCodec.OpConfigSave,
            save.ToPayload(),
            new DinPixieOperation(save),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<DinPixieOperation> StartShowWriteAsync(DinPixieShowWrite write, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(write);
        return await StartOperationCoreAsync(
            DinPixieFrameCodec.OpShowWrite,
            write.ToPayload(),
            new DinPixieOperation(write),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<DinPixieOperation> StartShowReadAsync(DinPixieShowRead read, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(read);
        return await StartOperationCoreAsync(
            DinPixieFrameCodec.OpShowRead,
            read.ToPayload(),
            new DinPixieOperation(read),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Routes raw bytes to the lifecycle. It fails with DinPixieLinkLostException after link loss
    /// and returns a canceled task after close; the state is read without the lock.
    /// </summary>
    internal ValueTask SendAsync(ReadOnlyMemory<byte> bytes, ReadOnlyMemory<byte>? source, CancellationToken cancellationToken)
    {
        var current = Volatile.Read(ref lifecycleState);
        if (current == StateLinkLost)
        {
            return ValueTask.FromException(new DinPixieLinkLostException());
        }

        if (current == StateClosed)
        {
            return ValueTask.FromCanceled(new CancellationToken(true));
        }
        return lifecycle.SendAsync(bytes, source, cancellationToken);
    }

    /// <summary>
    /// Registers the request and the operation under one lock before sending, so an accept reply
    /// that arrives at once finds both. Any failure after registration, including cancellation or
    /// link loss during the send, is logged and abandons the operation if it is still tracked. The
    /// operation is then returned instead of the exception.
    /// </summary>
    private async Task<DinPixieOperation> StartOperationCoreAsync(
        byte opcode,
        ReadOnlyMemory<byte> payload,
        DinPixieOperation operation,
        CancellationToken cancellationToken)
    {
        // These checks throw to the caller; only failures after registration are converted.
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        var request = new PendingRequest(opcode, operation, isStateQuery: false);
        ushort seq;
        byte[] bytes;
        lock (stateLock)
        {
            ThrowIfNotOpen();
            seq = NextSeq();
            bytes = DinPixieFrameCodec.Encode(opcode, seq, payload.Span);
            pending[seq] = request;
            operations.Add(operation);
        }
        try
        {
            await SendOperationAsync(operation, request, seq, bytes).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogException(exception);
            lock (stateLock)
            {
                RemovePending(seq, request);
                Abandon(operation);
            }
        }
        return operation;
    }

    /// <summary>
    /// Re-attaches finished or link-lost operations and resolves them against one fresh device
    /// state. A null or still-running entry throws before anything is registered. Operations whose
    /// AttachWriteTracking returns false are skipped, and if none remain the method returns at
    /// once.
    /// </summary>
    public async Task SettleAsync(
        IEnumerable<DinPixieOperation> pending,
        CancellationToken cancellationToken,
        bool deviceRebooted = false)
    {
        ArgumentNullException.ThrowIfNull(pending);
        // Copied once so the validation and registration loops see the same items.
        var candidates = pending.ToArray();
        foreach (var operation in candidates)
        {
            if (operation == null)
            {
                throw new ArgumentException("Pending operation must be non-null", nameof(pending));
            }
            if (!operation.IsFinished && !operation.IsLinkLost)
            {
                throw new ArgumentException(
                    $"Operation {operation.OpId} is not settled; settle continuously until it completes or link loss",
                    nameof(pending));
            }
        }

        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        var waiting = new List<DinPixieOperation>();
        lock (stateLock)
        {
            ThrowIfNotOpen();
            // OfType also filters nulls, though the loop above already rejected them.
            foreach (var operation in candidates.OfType<DinPixieOperation>())
            {
                if (!operation.AttachWriteTracking())
                {
                    continue;
                }
                operations.Add(operation);
                waiting.Add(operation);
                settling.Add(operation);
                // A rebooted operation is not indexed by op id. Settle judges it by revision or
                // image state instead of the running and last records.
                if (deviceRebooted)
                {
                    rebootSettling.Add(operation);
                }
                else if (operation.IsAccepted)
                {
                    // TryAdd keeps an existing owner of the same op id.
                    acceptedById.TryAdd(operation.OpId, operation);
                }
            }
        }
        if (waiting.Count == 0)
        {
            return;
        }

        try
        {
            try
            {
                // Uses disposing, not the caller's token, which is only checked on entry. When the
                // reply applies, ApplyDeviceState settles every operation still in settling.
                await QueryStateAsync(disposing).ConfigureAwait(false);
            }
            catch (DinPixieTimeoutException)
            {
            }
        }
        finally
        {
            // Whatever the query did, each waiting operation that is still tracked and not
            // finalizing is resolved here. Link loss empties operations, so after it every one is
            // skipped.
            var uptimeMs = State.UptimeMs;
            var snapshot = CurrentSnapshot();
            lock (stateLock)
            {
                foreach (var operation in waiting)
                {
                    if (!operations.Contains(operation) || finalizing.ContainsKey(operation))
                    {
                        continue;
                    }

                    // Replay kinds are settled from the snapshot even without a fresh reply, as
                    // long as State already held a snapshot. If that leaves one open, a monitor
                    // follows it.
                    if (settling.Contains(operation) && DinPixieOperation.IsReplay(operation.Kind) && snapshot.HasSnapshot)
                    {
                        Settle(operation, snapshot);
                        if (operations.Contains(operation) && !finalizing.ContainsKey(operation))
                        {
                            ScheduleMonitor(operation);
                        }
                    }
                    else if (settling.Contains(operation) && rebootSettling.Contains(operation) && DinPixieOperation.IsReplay(operation.Kind))
                    {
                        // A rebooted replay with no snapshot at all goes to finalizing, which
                        // checks the image state after the scan wait.
                        settling.Remove(operation);
                        rebootSettling.Remove(operation);
                        StartFinalizing(operation, uptimeMs, rebooted: true);
                    }
                    else if (settling.Contains(operation) || !operation.IsAccepted)
                    {
                        // Still settling means no state settled it; not accepted means there is
                        // nothing on the device to track. Either way the result is unconfirmed.
                        Abandon(operation);
                    }
                    else
                    {
                        // Accepted and settled but not finished, so it is watched until its
                        // outcome or its worst-case time.
                        ScheduleMonitor(operation);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Settles enter-boot operations without contacting the device: they count as accepted only if
    /// the reconnected unit resolved to DinPixieCoreRenard. Unlike SettleAsync, null entries and
    /// other kinds are skipped, not rejected.
    /// </summary>
    public Task SettleEnterBoot(IEnumerable<DinPixieOperation> pending, DinPixieUnitKind resolvedKind, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        var accepted = resolvedKind == DinPixieUnitKind.DinPixieCoreRenard;
        foreach (var operation in pending)
        {
            if (operation != null && operation.Kind == KindEnterBoot && operation.AttachWriteTracking())
            {
                operation.Settle(accepted);
            }
        }
        return Task.CompletedTask;
    }

    // Never hands out a sequence number that is still pending.
    internal static ushort NextAvailableSeq(ushort current, Func<ushort, bool> taken)
    {
        // Starts after current and wraps, skipping 0, which is never issued. The loop visits every
        // value except current once. Example: current 65535 wraps to 0, which is skipped, giving 1
        // if free.
        var candidate = current;
        for (var attempt = 0; attempt < ushort.MaxValue; attempt++)
        {
            candidate = unchecked((ushort)(candidate + 1));
            if (candidate != 0 && !taken(candidate))
            {
                return candidate;
            }
        }
        throw new InvalidOperationException("No free DinPixie sequence number");
    }

    /// <summary>
    /// Idempotent: the first caller builds the close task, and later or racing callers get the same
    /// task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        var observed = Volatile.Read(ref closeTask);
        if (observed != null)
        {
            return new ValueTask(observed);
        }
        // Created unstarted so it can be published by CompareExchange before CloseAsync runs; only
        // the winner starts it.
        var stop = new Task<Task>(CloseAsync);
        var resultTask = stop.Unwrap();
        observed = Interlocked.CompareExchange(ref closeTask, resultTask, null);
        if (observed != null)
        {
            return new ValueTask(observed);
        }
        // Runs synchronously, so CloseAsync marks the session closed and empties its state on the
        // calling thread before its first await.
        stop.RunSynchronously(TaskScheduler.Default);
        return new ValueTask(resultTask);
    }

    /// <summary>
    /// Maps an opcode to its operation kind constant; every other opcode maps to 0, which
    /// IsOperationOpcode treats as not an operation.
    /// </summary>
    internal static byte OperationKind(byte opcode)
        => opcode switch
        {
            DinPixieFrameCodec.OpConfigSave => KindConfigSave,
            DinPixieFrameCodec.OpEnterBoot => KindEnterBoot,
            DinPixieFrameCodec.OpShowWrite => KindShowWrite,
            DinPixieFrameCodec.OpShowRead => KindShowRead,
            DinPixieFrameCodec.OpShowDelete => KindShowDelete,
            _ => 0
        };

    private static bool IsOperationOpcode(byte opcode) => OperationKind(opcode) > 0;

    /// <summary>
    /// Sends the operation request and waits out the rest of QueryMs for the accept reply, which
    /// OnResponse applies. A missing reply is not a failure: it leads to a state query. The
    /// operation is parked in unassigned only if it is still unaccepted after that query.
    /// </summary>
    private async Task SendOperationAsync(DinPixieOperation operation, PendingRequest request, ushort seq, byte[] bytes)
    {
        // The send and the reply wait share one QueryMs budget.
        var remaining = await SendWithinAsync(bytes, TimeSpan.FromMilliseconds(timings.QueryMs), disposing)
            .ConfigureAwait(false);
        try
        {
            // Only the timeout is swallowed; cancellation and link loss propagate to
            // StartOperationCoreAsync.
            await request.Response.Task.WaitAsync(remaining, time, disposing).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        lock (stateLock)
        {
            // The pending entry is removed even if no reply came, so a later accept reply counts
            // as unmatched.
            RemovePending(seq, request);
            if (MonitorIfAccepted(operation))
            {
                return;
            }
        }
        try
        {
            await QueryStateAsync(disposing).ConfigureAwait(false);
        }
        catch (DinPixieTimeoutException)
        {
        }
        lock (stateLock)
        {
            // Re-checked because the reply, or link loss, may have changed the operation during
            // the query.
            if (!MonitorIfAccepted(operation))
            {
                // Parked for later queried states. There, AdoptRunning can give it a running op
                // id, or ApplyDeviceState can conclude it if it is a replay.
                unassigned.Add(operation);
            }
        }
    }

    /// <summary>
    /// Caller holds stateLock. Returns true when nothing more is needed: either the operation is no
    /// longer tracked, or it is accepted and a monitor now follows it.
    /// </summary>
    private bool MonitorIfAccepted(DinPixieOperation operation)
    {
        if (!operations.Contains(operation))
        {
            return true;
        }
        if (operation.IsAccepted)
        {
            ScheduleMonitor(operation);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fallback handshake: sends the Broadcast probe and waits, within StepMs, for
    /// CaptureDeviceMessage to find a device message. Its first two body bytes are read as minor,
    /// then major. Both zero selects DinPixieCoreRenard and anything else DinPixieProIntegrated,
    /// while a timeout yields NotDetected. Cancellation propagates.
    /// </summary>
    private async Task<DinPixieHandshake> HandshakeByDeviceMessageAsync(CancellationToken cancellationToken)
    {
        var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set before sending so bytes arriving right after the probe are collected.
        lock (deviceMessageLock)
        {
            deviceMessage = [];
            deviceMessageCompletion = completion;
        }
        try
        {
            var remaining = await SendWithinAsync(
                Broadcast,
                TimeSpan.FromMilliseconds(timings.StepMs),
                cancellationToken).ConfigureAwait(false);
            var bytes = await completion.Task.WaitAsync(remaining, time, cancellationToken).ConfigureAwait(false);
            var minor = bytes[0];
            var major = bytes[1];
            return new DinPixieHandshake(
                major == 0 && minor == 0 ? DinPixieUnitKind.DinPixieCoreRenard : DinPixieUnitKind.DinPixieProIntegrated,
                major,
                minor,
                [],
                0,
                0,
                0,
                default,
                0);
        }
        catch (TimeoutException)
        {
            return new DinPixieHandshake(
                DinPixieUnitKind.NotDetected,
                0,
                0,
                [],
                0,
                0,
                0,
                default,
                0);
        }
        finally
        {
            // Cleared on every path so the receive loop stops buffering.
            lock (deviceMessageLock)
            {
                deviceMessage = null;
                deviceMessageCompletion = null;
            }
        }
    }

    /// <summary>
    /// Common request path: registers a PendingRequest, sends, and waits for the reply with what
    /// remains of timeoutMs. Any timeout becomes DinPixieTimeoutException. Link loss arrives as
    /// DinPixieLinkLostException from the faulted response, and cancellation as
    /// OperationCanceledException.
    /// </summary>
    private async Task<DinPixieFrame> RequestCoreAsync(
        byte opcode,
        ReadOnlyMemory<byte> payload,
        int timeoutMs,
        bool isStateQuery,
        CancellationToken cancellationToken)
    {
        var request = new PendingRequest(opcode, null, isStateQuery);
        ushort seq;
        byte[] bytes;
        lock (stateLock)
        {
            // Sequence allocation, encoding and registration share one lock, so no two requests
            // get the same number and a reply cannot arrive before its entry exists.
            ThrowIfNotOpen();
            seq = NextSeq();
            bytes = DinPixieFrameCodec.Encode(opcode, seq, payload.Span);
            pending[seq] = request;
        }

        try
        {
            var remaining = await SendWithinAsync(bytes, TimeSpan.FromMilliseconds(timeoutMs), cancellationToken)
                .ConfigureAwait(false);
            return await request.Response.Task.WaitAsync(remaining, time, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new DinPixieTimeoutException($"No DinPixie response to OP 0x{opcode:x2} within {timeoutMs}ms");
        }
        finally
        {
            // Removed only if the entry is still this request, since OnResponse may already have
            // taken it.
            lock (stateLock)
            {
                RemovePending(seq, request);
            }
        }
    }

    // Sends within the budget and returns what is left of it for the reply.
    private async Task<TimeSpan> SendWithinAsync(byte[] bytes, TimeSpan budget, CancellationToken cancellationToken)
    {
        // Example: with a 200 ms budget and a send taking 30 ms, 170 ms is returned. A send that
        // finishes past the budget returns zero, so the following WaitAsync times out unless the
        // reply is already there.
        var startedAt = time.GetTimestamp();
        using var sendTimeout = new CancellationTokenSource(budget, time);
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sendTimeout.Token);
        try
        {
            await SendAsync(bytes, null, attempt.Token).AsTask().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (sendTimeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation caused by the budget becomes a timeout; a caller cancellation
            // propagates unchanged.
            throw new TimeoutException();
        }
        var remaining = budget - time.GetElapsedTime(startedAt);
        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    /// <summary>
    /// Called by the lifecycle when receiving fails. Transport-style exceptions are expected and
    /// not logged; every failure ends in link loss.
    /// </summary>
    private void OnReceiveFailed(Exception exception)
    {
        if (exception is not (IOException or InvalidOperationException or OperationCanceledException or TimeoutException))
        {
            logger.LogException(exception);
        }
        OnLinkLost();
    }

    /// <summary>
    /// Caller holds stateLock. Checks in order: closed, then link lost, then never connected. A
    /// session counts as connected once ConnectAsync has set receiveTask.
    /// </summary>
    private void ThrowIfNotOpen()
    {
        if (lifecycleState == StateClosed)
        {
            throw new OperationCanceledException(disposing);
        }
        if (lifecycleState == StateLinkLost)
        {
            throw new DinPixieLinkLostException();
        }
        if (receiveTask == null)
        {
            throw new InvalidOperationException("DinPixie session is not connected");
        }
    }

    /// <summary>
    /// Lock-free check used before taking the lock; ThrowIfNotOpen repeats the state test under it.
    /// </summary>
    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(Volatile.Read(ref lifecycleState) == StateClosed, this);

    /// <summary>
    /// Caller holds stateLock, so pending cannot change while a free number is chosen.
    /// </summary>
    private ushort NextSeq()
    {
        return nextSeq = NextAvailableSeq(nextSeq, pending.ContainsKey);
    }

    /// <summary>
    /// A freed sequence number can be reused, so removing by number alone could drop a newer
    /// request.
    /// </summary>
    private void RemovePending(ushort seq, PendingRequest request)
    {
        if (pending.TryGetValue(seq, out var current) && current == request)
        {
            pending.Remove(seq);
        }
    }

    /// <summary>
    /// Marked as a state query so OnResponse passes the reply to CaptureQueryState before
    /// completing it.
    /// </summary>
    private Task QueryStateAsync(CancellationToken cancellationToken)
        => RequestCoreAsync(DinPixieFrameCodec.OpQueryState, default, timings.QueryMs, isStateQuery: true, cancellationToken);

    /// <summary>
    /// Reads datagrams until disposing is cancelled, reusing one buffer and one frame list; empty
    /// reads are skipped. An exception from ReadAsync ends the loop and faults receiveTask, which
    /// CloseAsync observes.
    /// </summary>
    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[RuntimeSafety.MaxDatagram];
        var frames = new List<DinPixieFrame>();
        while (!disposing.IsCancellationRequested)
        {
            var used = await transport.ReadAsync(buffer, disposing).ConfigureAwait(false);
            if (used > 0)
            {
                ProcessDatagram(buffer.AsSpan(0, used), frames);
            }
        }
    }

    /// <summary>
    /// Each stage is wrapped separately. An exception while capturing, assembling or handling one
    /// frame is logged, and the remaining frames and later datagrams are still processed.
    /// </summary>
    private void ProcessDatagram(ReadOnlySpan<byte> datagram, List<DinPixieFrame> frames)
    {
        try
        {
            // The raw datagram goes to the handshake capture as well as to the assembler; the
            // capture does nothing outside the fallback handshake.
            CaptureDeviceMessage(datagram);
        }
        catch (Exception exception)
        {
            logger.LogException(exception);
        }

        frames.Clear();
        try
        {
            // The timestamp is converted to TimeSpan ticks as whole seconds plus remainder, so the
            // multiplication cannot overflow. Example: frequency 1,000,000 and timestamp 2,500,000
            // give 2 × 10,000,000 + 500,000 × 10,000,000 / 1,000,000 = 25,000,000 ticks, which is
            // 2.5 seconds.
            var timestamp = time.GetTimestamp();
            var frequency = time.TimestampFrequency;
            assembler.Feed(
                datagram,
                timestamp / frequency * TimeSpan.TicksPerSecond + timestamp % frequency * TimeSpan.TicksPerSecond / frequency,
                frames);
        }
        catch (Exception exception)
        {
            logger.LogException(exception);
        }
        foreach (var frame in frames)
        {
            try
            {
                OnFrame(frame);
            }
            catch (Exception exception)
            {
                logger.LogException(exception);
            }
        }
    }

    /// <summary>
    /// Appends the datagram to the buffer and scans it for a complete message. At each occurrence
    /// of the first tested byte, the next byte must equal 3, the following two bytes give a
    /// little-endian body length of at least 2, and the byte right after the body must equal the
    /// second tested value. The first match completes the handshake with a copy of the body;
    /// otherwise the bytes stay buffered for the next datagram.
    /// </summary>
    private void CaptureDeviceMessage(ReadOnlySpan<byte> datagram)
    {
        lock (deviceMessageLock)
        {
            if (deviceMessage == null || deviceMessageCompletion == null)
            {
                return;
            }
            deviceMessage.AddRange(datagram.ToArray());
            // The loop needs four bytes from the candidate for the header, and a body of length L
            // needs at least offset + 5 + L buffered bytes. Example: a candidate at offset 0 with
            // length 2 has its body at 4 and 5 and its end byte at 6, so it needs 7 bytes.
            for (var offset = deviceMessage.IndexOf(0xb8); offset >= 0 && offset + 4 <= deviceMessage.Count; offset = deviceMessage.IndexOf(0xb8, offset + 1))
            {
                if (deviceMessage[offset + 1] == 3)
                {
                    var length = deviceMessage[offset + 2] | deviceMessage[offset + 2 + 1] << 8;
                    var end = offset + 4 + length;
                    if (length >= 2 && end < deviceMessage.Count && deviceMessage[end] == 0xb7)
                    {
                        deviceMessageCompletion.TrySetResult(deviceMessage.GetRange(offset + 4, length).ToArray());
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Once the handshake has succeeded, every frame, reply or event, renews the link-loss
    /// deadline. Opcodes below 0x80 are replies; the others are events numbered from 0x80, and
    /// offsets not handled below are ignored.
    /// </summary>
    private void OnFrame(DinPixieFrame frame)
    {
        lock (stateLock)
        {
            RenewLiveness();
        }

        if (frame.Opcode < 0x80)
        {
            OnResponse(frame);
            return;
        }

        switch (frame.Opcode - 0x80)
        {
            // Heartbeat event: re-arms the lateness timer, and asks for a full state query when
            // the device state reports that one is needed.
            case 0:
                lock (stateLock)
                {
                    ArmHeartbeat();
                }
                if (State.ApplyHeartbeat(frame.Payload) == DinPixieStateUpdate.QueryNeeded)
                {
                    QueueHeartbeat();
                }
                break;
            // Status event: a status that applies updates operations from its records, and one
            // that does not is followed by a state query.
            case 1:
                if (State.ApplyStatus(frame.Payload) == DinPixieStateUpdate.Applied)
                {
                    ApplyDeviceState(queried: false);
                    return;
                }
                QueueHeartbeat();
                return;
            // Operation data, outcome and stream data events are routed by op id or to the
            // streaming operation.
            case 2:
                OnOperationData(frame.Payload);
                return;
            case 3:
                OnOperationOutcome(frame.Payload);
                return;
            case 4:
                OnStreamData(frame.Payload);
                break;
        }
    }

    /// <summary>
    /// Matches a reply to a pending request by sequence and opcode. For an operation request, the
    /// accept reply is applied while the lock is still held, so the operation is accepted and
    /// indexed before the waiting sender resumes. State-query replies update State before the
    /// waiter is released.
    /// </summary>
    private void OnResponse(DinPixieFrame frame)
    {
        PendingRequest? matched = null;
        lock (stateLock)
        {
            if (pending.TryGetValue(frame.Seq, out var candidate) && candidate.Opcode == frame.Opcode)
            {
                pending.Remove(frame.Seq);
                matched = candidate;
                var operation = candidate.Operation;
                if (operation != null)
                {
                    ApplyOperationResponse(operation, frame);
                }
            }
        }

        if (matched is null)
        {
            // Unmatched replies include late replies whose request already timed out and was
            // removed.
            Interlocked.Increment(ref unmatchedResponses);
            RaiseEvent(UnmatchedResponse);
            return;
        }

        if (matched.IsStateQuery)
        {
            CaptureQueryState(frame);
        }

        // Completed outside the lock. The continuation runs asynchronously because the source was
        // created with RunContinuationsAsynchronously.
        matched.Response.TrySetResult(frame);
    }

    // Caller holds stateLock. The accept reply carries status, op id and config revision.
    private void ApplyOperationResponse(DinPixieOperation operation, DinPixieFrame frame)
    {
        // Payload layout: a status byte, then on Ok a little-endian 16-bit op id at 1 and a 32-bit
        // config revision at 3, so at least 7 bytes. Example: 00 34 12 05 00 00 00 accepts with op
        // id 0x1234 and revision 5. An empty payload, or a reply for an operation no longer
        // tracked, is ignored.
        var payload = frame.Payload;
        if (!operations.Contains(operation) || payload.Length == 0)
        {
            return;
        }

        // A non-zero status rejects the operation with the status and the bytes after it; the
        // operation leaves every set before Reject runs.
        if (payload[0] != 0)
        {
            Remove(operation);
            operation.Reject(payload[0], payload.AsMemory(1));
            return;
        }

        // A short Ok reply, or one that Accept declines, leaves the operation unaccepted, so
        // SendOperationAsync falls back to a state query.
        if (payload.Length >= 7 &&
            operation.Accept(
                BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(1)),
                BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(3))))
        {
            TrackAccepted(operation);
        }
    }

    /// <summary>
    /// An Ok reply whose body State applies triggers a full queried update. Any other reply is
    /// logged, but only the first such reply in the session.
    /// </summary>
    private void CaptureQueryState(DinPixieFrame frame)
    {
        var payload = frame.Payload;
        if (payload.Length != 0 && payload[0] == 0 &&
            State.ApplyQueryState(payload.AsSpan(1)) == DinPixieStateUpdate.Applied)
        {
            ApplyDeviceState(queried: true);
            return;
        }

        if (!statusLogged)
        {
            statusLogged = true;
            string message;
            if (payload.Length == 0 || payload[0] != 0)
            {
                message = $"DinPixie response to OP 0x30 is status {(payload.Length != 0 ? payload[0] : DinPixieStatus.NoReply)}";
            }
            else
            {
                message = "DinPixie response to OP 0x30 is malformed";
            }
            logger.LogInfo(message);
        }
    }

    /// <summary>
    /// Reads the device state outside stateLock, then updates operations under it, first checking
    /// finalizing replays against the image state. A status event only applies the last record to
    /// the accepted operation with that op id. A queried state also adopts a running record,
    /// concludes unassigned replays and settles every operation in settling.
    /// </summary>
    private void ApplyDeviceState(bool queried)
    {
        var (running, last) = State.OpRecord;
        var configRevision = State.ConfigRevision;
        var showImage = State.ShowImage;
        var uptimeMs = State.UptimeMs;
        lock (stateLock)
        {
            ApplyImageState(showImage);
            if (!queried)
            {
                // A last record with op id 0 is skipped, and the record is applied only when its
                // kind matches the tracked operation's.
                if (last.OpId != 0 && acceptedById.TryGetValue(last.OpId, out var operation) && operation.Kind == last.Kind)
                {
                    operation.ApplyRecord(running, last);
                    if (operation.IsFinished)
                    {
                        Remove(operation);
                    }
                }
                return;
            }

            AdoptRunning(running);
            // Only replay kinds are concluded here; unaccepted non-replay operations stay in
            // unassigned for adoption.
            foreach (var operation in unassigned.ToArray())
            {
                if (!operation.IsAccepted && operations.Contains(operation) && DinPixieOperation.IsReplay(operation.Kind))
                {
                    ConcludeReplay(operation, showImage, uptimeMs, rebooted: false);
                }
            }
            // One snapshot is shared by every settling operation, so all are judged against the
            // same state.
            var snapshot = new SettlementSnapshot(true, running, last, configRevision, showImage, uptimeMs);
            foreach (var operation in settling.ToArray())
            {
                Settle(operation, snapshot);
            }
        }
    }

    /// <summary>
    /// HasSnapshot may be false when no state has been applied yet; SettleAsync checks it before
    /// using the snapshot.
    /// </summary>
    private SettlementSnapshot CurrentSnapshot()
    {
        var (running, last) = State.OpRecord;
        return new SettlementSnapshot(State.HasSnapshot, running, last, State.ConfigRevision, State.ShowImage, State.UptimeMs);
    }

    // Caller holds stateLock.
    private void Settle(DinPixieOperation operation, SettlementSnapshot snapshot)
    {
        // Three cases. An operation registered as rebooted is judged by image state if it is a
        // replay, and by config revision otherwise. A replay that does not match the running and
        // last records is concluded from the image state. Any other operation applies those
        // records. A finished operation then leaves every set.
        settling.Remove(operation);
        if (rebootSettling.Remove(operation))
        {
            if (DinPixieOperation.IsReplay(operation.Kind))
            {
                ConcludeReplay(operation, snapshot.ImageState, snapshot.UptimeMs, rebooted: true);
            }
            else
            {
                operation.SettleAfterReboot(snapshot.ConfigRevision);
            }
        }
        else if (DinPixieOperation.IsReplay(operation.Kind) && !operation.MatchesRecord(snapshot.Running, snapshot.Last))
        {
            ConcludeReplay(operation, snapshot.ImageState, snapshot.UptimeMs, rebooted: false);
        }
        else
        {
            operation.ApplyRecord(snapshot.Running, snapshot.Last);
        }
        if (operation.IsFinished)
        {
            Remove(operation);
        }
    }

    /// <summary>
    /// Tries a non-final conclusion from the image state. If that does not decide it and the
    /// operation is still open, it waits in finalizing for a final check after the scan time.
    /// </summary>
    private void ConcludeReplay(DinPixieOperation operation, DinPixieShowImageState imageState, uint uptimeMs, bool rebooted)
    {
        if (operation.TryConcludeReplay(imageState, false, rebooted))
        {
            Remove(operation);
            return;
        }
        if (!operation.IsFinished)
        {
            StartFinalizing(operation, uptimeMs, rebooted);
        }
    }

    /// <summary>
    /// Called on every applied state so waiting replays can end before their finalizing delay
    /// expires.
    /// </summary>
    private void ApplyImageState(DinPixieShowImageState imageState)
    {
        if (finalizing.Count == 0)
        {
            return;
        }
        foreach (var (operation, rebooted) in finalizing.ToArray())
        {
            if (operation.TryConcludeReplay(imageState, false, rebooted))
            {
                Remove(operation);
            }
        }
    }

    private void StartFinalizing(DinPixieOperation operation, uint uptimeMs, bool rebooted)
    {
        // TryAdd makes repeat calls harmless while one finalizer is pending.
        if (!finalizing.TryAdd(operation, rebooted))
        {
            return;
        }
        // Waits out what remains of the scan worst case since boot, plus the margin. Example:
        // worst 3000 ms, uptime 1200 ms and margin 500 ms give 1800 + 500 = 2300 ms.
        var waitMs = Math.Max(0L, timings.ShowScanWorstMs - uptimeMs) + timings.OperationMarginMs;
        // When the session is no longer open, no worker can start and the operation is abandoned
        // instead.
        if (!ScheduleWorker(() => FinalizeReplayAsync(operation, waitMs)))
        {
            Abandon(operation);
        }
    }

    /// <summary>
    /// Waits for the operation to complete or for the computed delay; WhenAny does not throw when
    /// close cancels the delay. If the operation is still finalizing, a final conclusion attempt
    /// decides it, and failing that it is marked unconfirmed.
    /// </summary>
    private async Task FinalizeReplayAsync(DinPixieOperation operation, long waitMs)
    {
        await Task.WhenAny(
                operation.Completion,
                Task.Delay(TimeSpan.FromMilliseconds(waitMs), time, disposing))
            .ConfigureAwait(false);
        lock (stateLock)
        {
            if (!finalizing.TryGetValue(operation, out var rebooted))
            {
                return;
            }
            if (operation.TryConcludeReplay(State.ShowImage, true, rebooted))
            {
                Remove(operation);
            }
            else
            {
                Abandon(operation);
            }
        }
    }

    // A running record without a known owner is adopted by the single unassigned operation of its kind.
    private void AdoptRunning(DinPixieOpRunning running)
    {
        // Op id 0 and ids that already have an owner are skipped.
        if (running.OpId == 0 || acceptedById.ContainsKey(running.OpId))
        {
            return;
        }
        // Taking two is enough to tell a unique candidate from an ambiguous one; with two, nothing
        // is adopted.
        var candidates = settling
            .Concat(unassigned)
            .Where(operation => !operation.IsAccepted && operation.Kind == running.Kind && !rebootSettling.Contains(operation))
            .Distinct()
            .Take(2)
            .ToArray();
        // Config saves use the fixed worst case from DinPixieOperation rather than the record's
        // own WorstMs.
        var worstMs = running.Kind == KindConfigSave ? DinPixieOperation.ConfigSaveWorstMs : running.WorstMs;
        if (candidates.Length == 1 && candidates[0].Adopt(running.OpId, worstMs))
        {
            TrackAccepted(candidates[0]);
        }
    }

    private void TrackAccepted(DinPixieOperation operation)
    {
        // Indexes the operation by op id, keeping any earlier owner. An accepted show read becomes
        // the target of stream-data events, replacing any previous one.
        acceptedById.TryAdd(operation.OpId, operation);
        if (operation.Kind == KindShowRead)
        {
            streamingOperation = operation;
        }
    }

    /// <summary>
    /// Outcome layout: a little-endian 16-bit op id, two bytes passed to State and Complete, then
    /// the remaining bytes. Shorter payloads are ignored. State records the outcome even when no
    /// tracked operation owns the op id.
    /// </summary>
    private void OnOperationOutcome(byte[] payload)
    {
        if (payload.Length < 4)
        {
            return;
        }
        var opId = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        State.NoteOutcome(opId, payload[2], payload[3]);
        lock (stateLock)
        {
            if (acceptedById.TryGetValue(opId, out var operation))
            {
                operation.Complete(opId, payload[2], payload[3], payload.AsMemory(4));
                if (operation.IsFinished)
                {
                    Remove(operation);
                }
            }
        }
    }

    /// <summary>
    /// Looks the owner up under the lock and appends outside it; data for unknown op ids is
    /// dropped.
    /// </summary>
    private void OnOperationData(byte[] payload)
    {
        if (payload.Length < 2)
        {
            return;
        }
        var opId = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        DinPixieOperation? operation;
        lock (stateLock)
        {
            acceptedById.TryGetValue(opId, out operation);
        }
        operation?.AppendData(payload.AsMemory(2));
    }

    /// <summary>
    /// A little-endian 32-bit value leads the payload, and the rest goes to the current streaming
    /// operation; without one, the data is dropped.
    /// </summary>
    private void OnStreamData(byte[] payload)
    {
        if (payload.Length < 4)
        {
            return;
        }
        DinPixieOperation? operation;
        lock (stateLock)
        {
            operation = streamingOperation;
        }
        operation?.WriteStream(BinaryPrimitives.ReadUInt32LittleEndian(payload), payload.AsSpan(4));
    }

    /// <summary>
    /// The CompareExchange lets only one caller schedule a query until HeartbeatAsync clears the
    /// flag. If scheduling fails because the session is not open, the flag is reset at once.
    /// </summary>
    private void QueueHeartbeat()
    {
        if (Interlocked.CompareExchange(ref heartbeatQueued, 1, 0) != 0)
        {
            return;
        }
        bool scheduled;
        lock (stateLock)
        {
            scheduled = ScheduleWorker(HeartbeatAsync);
        }
        if (!scheduled)
        {
            Volatile.Write(ref heartbeatQueued, 0);
        }
    }

    /// <summary>
    /// Timeouts, link loss and cancellation are expected outcomes of a background query and are
    /// swallowed; anything else is logged. The flag is cleared on every path so later triggers can
    /// queue again.
    /// </summary>
    private async Task HeartbeatAsync()
    {
        try
        {
            await QueryStateAsync(disposing).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is DinPixieTimeoutException or DinPixieLinkLostException or OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            logger.LogException(exception);
        }
        finally
        {
            Volatile.Write(ref heartbeatQueued, 0);
        }
    }

    /// <summary>
    /// Caller holds stateLock, as ScheduleWorker requires.
    /// </summary>
    private void ScheduleMonitor(DinPixieOperation operation)
    {
        if (!ScheduleWorker(() => MonitorAsync(operation)))
        {
            Abandon(operation);
        }
    }

    /// <summary>
    /// Waits up to the operation's worst-case time plus margin for completion or link loss. If
    /// neither comes, one state query gives a last chance before the operation is marked
    /// unconfirmed.
    /// </summary>
    private async Task MonitorAsync(DinPixieOperation operation)
    {
        var startedAt = time.GetTimestamp();
        if (await WaitForCompletionAsync(operation, startedAt, operation.WorstMs).ConfigureAwait(false))
        {
            return;
        }
        if (await ConfirmAsync(operation).ConfigureAwait(false))
        {
            return;
        }
        lock (stateLock)
        {
            Abandon(operation);
        }
    }

    private async Task<bool> WaitForCompletionAsync(DinPixieOperation operation, long startedAt, uint worstMs)
    {
        // Capped at RuntimeSafety.MaxDelayMilliseconds, less the time since startedAt. Example:
        // worst 4000 ms, margin 500 ms and 100 ms already elapsed leave 4400 ms.
        var remaining = TimeSpan.FromMilliseconds(Math.Min(worstMs + timings.OperationMarginMs, (long)RuntimeSafety.MaxDelayMilliseconds))
            - time.GetElapsedTime(startedAt);
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }
        try
        {
            // Link loss also ends the wait, since OnLinkLost has already marked the operation.
            // Close cancels the wait with OperationCanceledException, which ObserveAsync swallows.
            await Task.WhenAny(operation.Completion, linkLostSignal.Task)
                .WaitAsync(remaining, time, disposing)
                .ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// A timed-out query is ignored; the result is whether the operation has finished by then.
    /// </summary>
    private async Task<bool> ConfirmAsync(DinPixieOperation operation)
    {
        try
        {
            await QueryStateAsync(disposing).ConfigureAwait(false);
        }
        catch (DinPixieTimeoutException)
        {
        }
        return operation.IsFinished;
    }

    /// <summary>
    /// Caller holds stateLock. Refuses work unless the session is open, so the set CloseAsync waits
    /// on stops growing once it marks the session closed. Each task is recorded before it starts,
    /// and completed tasks are pruned on every call.
    /// </summary>
    private bool ScheduleWorker(Func<Task> worker)
    {
        if (lifecycleState != StateOpen)
        {
            return false;
        }
        var task = new Task<Task>(worker);
        residualSends.RemoveAll(static send => send.IsCompleted);
        residualSends.Add(task.Unwrap());
        task.Start(TaskScheduler.Default);
        return true;
    }

    // Caller holds stateLock.
    private void Remove(DinPixieOperation operation)
    {
        // Drops the operation from every set. The op id entry is removed only if it still points
        // to this operation, since another operation may own that id.
        operations.Remove(operation);
        settling.Remove(operation);
        rebootSettling.Remove(operation);
        unassigned.Remove(operation);
        finalizing.Remove(operation);
        if (streamingOperation == operation)
        {
            streamingOperation = null;
        }
        if (operation.IsAccepted && acceptedById.TryGetValue(operation.OpId, out var tracked) && tracked == operation)
        {
            acceptedById.Remove(operation.OpId);
        }
    }

    /// <summary>
    /// Only a still-tracked operation is marked unconfirmed, so one already removed by an outcome
    /// or rejection keeps its result.
    /// </summary>
    private void Abandon(DinPixieOperation operation)
    {
        if (operations.Contains(operation))
        {
            Remove(operation);
            operation.MarkUnconfirmed();
        }
    }

    /// <summary>
    /// Caller holds stateLock. Moves the link-loss deadline LinkLostMs into the future; if no frame
    /// arrives before it passes, the cancellation registration calls OnLinkLost.
    /// </summary>
    private void RenewLiveness()
    {
        if (handshakeSucceeded && lifecycleState == StateOpen)
        {
            heartbeatTimeout.CancelAfter(timings.LinkLostMs);
        }
    }

    /// <summary>
    /// Caller holds stateLock. Restarts the one-shot timer, which fires only if no heartbeat event
    /// re-arms it within HeartbeatLateMs.
    /// </summary>
    private void ArmHeartbeat()
    {
        if (handshakeSucceeded && lifecycleState == StateOpen)
        {
            heartbeatTimer.Change(TimeSpan.FromMilliseconds(timings.HeartbeatLateMs), Timeout.InfiniteTimeSpan);
        }
    }

    // Timer thread never leaks an exception.
    private void OnHeartbeatTimer()
    {
        // Re-arms itself so checks keep repeating while the device is silent, but queues no query
        // while a show read streams. QueueHeartbeat is called outside the lock.
        try
        {
            lock (stateLock)
            {
                if (lifecycleState != StateOpen)
                {
                    return;
                }
                ArmHeartbeat();
                if (streamingOperation != null)
                {
                    return;
                }
            }
            QueueHeartbeat();
        }
        catch (Exception exception)
        {
            logger.LogException(exception);
        }
    }

    /// <summary>
    /// Moves the session from Open to LinkLost once; later calls, and calls after close, just
    /// return. Under the lock it stops both timers and empties every set and pending. Outside it,
    /// operations are marked link-lost, waiting requests fail with DinPixieLinkLostException and
    /// LinkLost is raised.
    /// </summary>
    private void OnLinkLost()
    {
        var lost = false;
        try
        {
            DinPixieOperation[] abandoned;
            PendingRequest[] requests;
            lock (stateLock)
            {
                if (lifecycleState != StateOpen)
                {
                    return;
                }
                lifecycleState = StateLinkLost;
                lost = true;
                Volatile.Write(ref linkLostFlag, 1);
                // CancelAfter(-1) disables the deadline so it cannot fire again.
                heartbeatTimeout.CancelAfter(-1);
                heartbeatTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                abandoned = operations.ToArray();
                operations.Clear();
                acceptedById.Clear();
                settling.Clear();
                rebootSettling.Clear();
                unassigned.Clear();
                finalizing.Clear();
                streamingOperation = null;
                requests = pending.Values.ToArray();
                pending.Clear();
            }

            foreach (var operation in abandoned)
            {
                operation.MarkLinkLost();
            }

            foreach (var request in requests)
            {
                request.Response.TrySetException(new DinPixieLinkLostException());
                // Reading Exception marks the fault as observed, so a request nobody awaits does
                // not raise an unobserved task exception.
                _ = request.Response.Task.Exception;
            }

            RaiseEvent(LinkLost);
        }
        catch (Exception exception)
        {
            logger.LogException(exception);
        }
        finally
        {
            if (lost)
            {
                // Set in finally so monitors and CloseAsync are released even if notifying an
                // operation or handler throws.
                linkLostSignal.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Handler exceptions are logged and do not reach the receive loop or timer thread that raised
    /// the event.
    /// </summary>
    private void RaiseEvent(EventHandler? handler)
    {
        try
        {
            handler?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            logger.LogException(exception);
        }
    }

    /// <summary>
    /// Order matters. The session is first marked closed and emptied, so no new work or worker
    /// starts. Cancellation then stops the receive loop and background waits, and pending requests
    /// are cancelled. The reader, every worker and the lifecycle are awaited before the timers are
    /// disposed. Tracked operations end as unconfirmed, not link-lost.
    /// </summary>
    private async Task CloseAsync()
    {
        bool wasLinkLost;
        Task? reader;
        PendingRequest[] requests;
        DinPixieOperation[] abandoned;
        lock (stateLock)
        {
            wasLinkLost = lifecycleState == StateLinkLost;
            lifecycleState = StateClosed;
            heartbeatTimeout.CancelAfter(-1);
            heartbeatTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            abandoned = operations.ToArray();
            operations.Clear();
            acceptedById.Clear();
            settling.Clear();
            rebootSettling.Clear();
            unassigned.Clear();
            finalizing.Clear();
            streamingOperation = null;
            requests = pending.Values.ToArray();
            pending.Clear();
            reader = receiveTask;
        }

        foreach (var operation in abandoned)
        {
            operation.MarkUnconfirmed();
        }

        try
        {
            await closeCancellation.CancelAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogException(exception);
        }

        foreach (var request in requests)
        {
            request.Response.TrySetCanceled(disposing);
        }

        await ObserveAsync(reader).ConfigureAwait(false);

        // Repeats until a pass finds no unfinished worker.
        while (true)
        {
            Task[] residual;
            lock (stateLock)
            {
                residualSends.RemoveAll(static send => send.IsCompleted);
                residual = residualSends.ToArray();
            }
            if (residual.Length == 0)
            {
                break;
            }
            foreach (var task in residual)
            {
                await ObserveAsync(task).ConfigureAwait(false);
            }
        }

        await ObserveAsync(lifecycle.DisposeAsync().AsTask()).ConfigureAwait(false);

        // If link loss came first, OnLinkLost may still be notifying outside the lock; waiting for
        // its signal makes close finish only after it has.
        if (wasLinkLost)
        {
            await linkLostSignal.Task.ConfigureAwait(false);
        }

        lock (stateLock)
        {
            heartbeatTimeout.Dispose();
            heartbeatTimer.Dispose();
        }
    }

    /// <summary>
    /// Awaits a task only for its completion. Cancellation is expected during close and ignored,
    /// other exceptions are logged, and null is allowed.
    /// </summary>
    private async Task ObserveAsync(Task? task)
    {
        if (task == null)
        {
            return;
        }
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            logger.LogException(exception);
        }
    }

    /// <summary>
    /// Pairs a sent request with the reply it expects. Operation is set only for operation starts,
    /// so OnResponse can apply the accept reply. IsStateQuery routes the reply to
    /// CaptureQueryState.
    /// </summary>
    private sealed class PendingRequest(
        byte opcode,
        DinPixieOperation? operation,
        bool isStateQuery)
    {
        public byte Opcode => opcode;
        public DinPixieOperation? Operation => operation;
        public bool IsStateQuery => isStateQuery;
        /// <summary>
        /// Continuations run asynchronously, so completing from the receive loop never runs the
        /// waiter inline on that thread.
        /// </summary>
        public TaskCompletionSource<DinPixieFrame> Response { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// One consistent view of device state used to settle operations, taken from a fresh query
    /// reply or from State in SettleAsync.
    /// </summary>
    private readonly record struct SettlementSnapshot(
        bool HasSnapshot,
        DinPixieOpRunning Running,
        DinPixieOpLast Last,
        uint ConfigRevision,
        DinPixieShowImageState ImageState,
        uint UptimeMs);
}
