/*
 * Manages the lifetime of a single DinPixie device connection and the operations that run over it.
 * Callers start connecting with ConnectAsync, run requests and operations through AcquireTransport
 * and ReleaseTransport, which count the active users of the current Connection, and stop
 * everything with DisposeAsync. Session events flow back through Connection handlers into
 * OnLinkLost and OnDeviceStateChanged, which update shared state under stateGate and then raise
 * Changed and StateChanged outside the lock. Unfinished operations are kept so that after a link
 * loss they can be resumed, held or abandoned, based on the device's kind and on whether its
 * uptime shows a restart. Wherever sendGate and stateGate are both held, sendGate is taken first.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Time;
using RALBENOR.Output.Exceptions;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.ProManaged.StandaloneShow;

/// <summary>
/// Owns one DinPixie unit.
/// </summary>
public sealed partial class DinPixieUnit : IDinPixieUnit, IAsyncDisposable
{
  /// <summary>
  /// Used by the public constructor; the internal one rejects zero or negative delays.
  /// </summary>
  internal static readonly TimeSpan DefaultIdleReopenDelay = TimeSpan.FromSeconds(2);

  /// <summary>
  /// The bundled config schema, parsed once on first use.
  /// </summary>
  private static readonly Lazy<DinPixieConfigSchema> ConfigSchemaLazy = new(DinPixieConfigSchema.LoadBundled);

  /// <summary>
  /// Outcomes returned by ClassifyLinkLossAsync: undecided leaves an operation's held or resumed
  /// status as it was, resumed clears it and restarted marks it as held.
  /// </summary>
  private const int LinkLossUndecided = 0;
  private const int LinkLossResumed = 1;
  private const int LinkLossRestarted = 2;
  /// <summary>
  /// The reboot tolerance is 500 ms plus one fiftieth of the elapsed time, so 5000 ms elapsed gives
  /// 500 + 100 = 600 ms.
  /// </summary>
  private const long RebootToleranceMs = 500;
  private const long RebootToleranceDivisor = 50;
  /// <summary>
  /// Identify entry ids read from the handshake; a unique id is only accepted when its value is
  /// exactly 12 bytes.
  /// </summary>
  private const int UniqueIdEntryId = 11;
  private const int ShowFormatEntryId = 12;
  private const int UniqueIdLength = 12;

  private readonly string address;
  /// <summary>
  /// Cancelled first when the unit is disposed; its token is also handed to the transfers.
  /// </summary>
  private readonly CancellationTokenSource lifetime = new();

  /// <summary>
  /// Completes the <see cref="ConnectAsync" /> awaiters; disposal completes
  /// it too.
  /// </summary>
  private readonly TaskCompletionSource connected =
      new(TaskCreationOptions.RunContinuationsAsynchronously);

  /// <summary>
  /// Guards every mutable field below and the Connection state. Code that also holds sendGate takes
  /// it before this lock.
  /// </summary>
  private readonly object stateGate = new();
  /// <summary>
  /// Serializes stream frame offers with report refreshes, so that neither touches the session
  /// while the other is using it.
  /// </summary>
  private readonly object sendGate = new();
  /// <summary>
  /// Operations that were unfinished when started; pruned during reconciliation and emptied on
  /// disposal.
  /// </summary>
  private readonly List<DinPixieOperation> outstanding = [];
  /// <summary>
  /// Link-lost operations marked as held because the device was judged to have restarted;
  /// membership carries over between reconciliations.
  /// </summary>
  private readonly HashSet<DinPixieOperation> suspended = [];

  private readonly Func<IConnectedDevice> resolveDevice;
  private readonly IOutputDeviceLocker locker;
  private readonly IRalbenorLogger logger;
  private readonly DinPixieSessionTimings timings;
  private readonly TimeSpan idleReopenDelay;
  private readonly TimeProvider timeProvider;
  private readonly TimeProvider sleeper;
  private readonly IDinPixieShowClient shows;
  private readonly DinPixieShowTransfers transfers;

  /// <summary>
  /// Null while no transport is open; replaced and cleared under stateGate.
  /// </summary>
  private Connection? connection;
  /// <summary>
  /// Set once by ConnectAsync and awaited by disposal.
  /// </summary>
  private Task? connecting;
  private DinPixieUnitKind declaredCapability = DinPixieUnitKind.Unknown;
  /// <summary>
  /// Completes when the device lock taken for the last connection has been released.
  /// </summary>
  private Task lockSettling = Task.CompletedTask;

  /// <summary>
  /// Non-null once disposal has begun; every public entry point and event raise checks it.
  /// </summary>
  private TaskCompletionSource? disposal;

  private DateTime connectedSinceUtc = DateTime.MinValue;
  private uint? firmwareBuild;
  private FirmwareVersion? firmwareVersion;
  private byte? hardwareGeneration;
  private string? uniqueId;
  private DinPixieShowFormat showFormat = DinPixieShowFormat.Native;
  private DinPixieUnitSnapshot snapshot = DinPixieUnitSnapshot.None;
  private DinPixieUnitKind? negotiatedCapability;
  private UptimeSample? lastUptime;
  private bool linkLostLogged;
  private int streamClaims;
  /// <summary>
  /// A 0/1 flag so that only the first stream offer fault is logged.
  /// </summary>
  private int streamOfferFaultLogged;

  public DinPixieUnit(string address, Func<IConnectedDevice> resolveDevice, IOutputDeviceLocker locker, IRalbenorLogger logger)
      : this(address, resolveDevice, locker, logger, null, DefaultIdleReopenDelay)
  {
  }

  /// <summary>
  /// <paramref name="idleReopenDelay" /> must elapse before the transport
  /// may be reopened. Tests may shorten it.
  /// </summary>
  internal DinPixieUnit(string address, Func<IConnectedDevice> resolveDevice, IOutputDeviceLocker locker, IRalbenorLogger logger, DinPixieSessionTimings? timings, TimeSpan idleReopenDelay, TimeProvider? timeProvider = null)
  {
    // With no provider given, timeouts run on the system clock while uptime intervals are measured
    // with sleeper; a test provider drives both.
    this.timeProvider = timeProvider ?? TimeProvider.System;
    sleeper = timeProvider ?? SleepInclusiveTimeProvider.Instance;
    this.address = address ?? throw new ArgumentNullException(nameof(address));
    this.resolveDevice = resolveDevice ?? throw new ArgumentNullException(nameof(resolveDevice));
    this.locker = locker ?? throw new ArgumentNullException(nameof(locker));
    this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    // These positional defaults apply when no timings are passed.
    this.timings = timings ?? new(5000, 5000, 5000, 2, 50, 1500, 1000);
    if (idleReopenDelay <= TimeSpan.Zero)
    {
      throw new ArgumentOutOfRangeException(nameof(idleReopenDelay), "The delay must be a positive duration.");
    }

    this.idleReopenDelay = idleReopenDelay;
    // Must come before the next line, because the Shows property reads this field.
    shows = new DinPixieShowClient(this);
    // Transfers call MarkReportComplete back into this unit and stop with the lifetime token.
    transfers = new(Shows, this.logger, new TaskRunBackgroundWork(), lifetime.Token, MarkReportComplete);
  }

  /// <summary>
  /// The immediate snapshot of this unit. Readable from outside the unit
  /// context.
  /// </summary>
  public DinPixieUnitSnapshot Snapshot
  {
    get
    {
      lock (stateGate)
      {
        return snapshot;
      }
    }
  }

  /// <summary>
  /// Notification that the snapshot changed. The unit invokes handlers
  /// without holding a lock.
  /// </summary>
  public event EventHandler? Changed;

  /// <summary>
  /// The live device state, or <see langword="null" /> when the unit is not
  /// settled. Readable from outside the unit context.
  /// </summary>
  public DinPixieDeviceState? State
  {
    get
    {
      lock (stateGate)
      {
        return StateLocked();
      }
    }
  }

  /// <summary>
  /// Notification that <see cref="State" /> may have changed.
  /// </summary>
  public event EventHandler? StateChanged;

  /// <summary>
  /// The USB-fed outputs the device reports, or <see langword="null" />
  /// when the unit is not settled. Readable from outside the unit context.
  /// </summary>
  public IReadOnlySet<byte>? UsbFedOutputs
  {
    get
    {
      lock (stateGate)
      {
        // The field is copied once so that the settled check and the read use the same connection.
        var c = connection;
        return IsSettled(c) ? c!.UsbFedOutputs : null;
      }
    }
  }

  /// <summary>Exclusive operation control for named user shows.</summary>
  public IDinPixieShowClient Shows => shows;

  /// <summary>Bulk transfers with one-operation progress.</summary>
  public DinPixieShowTransfers Transfers => transfers;

  /// <summary>
  /// Starts one show write as an awaitable operation, together with the
  /// tracker created from the session that runs it.
  /// </summary>
  internal async Task<ShowWriteResult> StartShowWriteAsync(DinPixieShowWrite write, CancellationToken cancellationToken)
  {
    // The lambda sets the tracker when RunOperationAsync starts the operation, before the awaited
    // result is returned, so the result always carries it.
    ShowWriteTracker? tracker = null;
    DinPixieOperation operation = await RunOperationAsync(session =>
    {
      tracker = new ShowWriteTracker(session.Reports);
      return session.StartShowWriteAsync(write, cancellationToken);
    }).ConfigureAwait(false);
    return new ShowWriteResult(operation, tracker);
  }

  /// <summary>
  /// Starts one show-data download as an awaitable operation.
  /// </summary>
  internal Task<DinPixieOperation> StartShowReadAsync(DinPixieShowRead read, CancellationToken cancellationToken) =>
      RunOperationAsync(session => session.StartShowReadAsync(read, cancellationToken));

  /// <summary>Whether at least one stream claim is held.</summary>
  public bool IsStreamClaimed => Volatile.Read(ref streamClaims) > 0;

  /// <summary>
  /// Takes a stream claim, held until the returned handle is disposed.
  /// Releases are idempotent.
  /// </summary>
  public IDisposable ClaimStream()
  {
    // Each handle decrements the count once, however often it is disposed.
    Interlocked.Increment(ref streamClaims);
    return new StreamClaim(this);
  }

  /// <summary>
  /// Offers one live frame to the device's USB stream input. The frame is
  /// dropped while a transfer runs, while the unit is not settled or
  /// disposed, and when none of its outputs is USB-fed. A fault is logged
  /// once; later frames are still attempted.
  /// </summary>
  public void OfferStreamFrame(DinPixieStreamFrame frame)
  {
    // Any failure while offering, including from the session, is caught so that a streaming caller
    // never sees it.
    try
    {
      if (frame is null)
      {
        return;
      }

      lock (sendGate)
      {
        // A frame is dropped while any transfer is running, so transfers get the device to
        // themselves.
        if (Transfers.Current is not null)
        {
          return;
        }

        DinPixieSession session;
        IReadOnlySet<byte>? usbFed;
        DinPixieStreamFrame? routed;
        // Nested inside sendGate, keeping the lock order used elsewhere.
        lock (stateGate)
        {
          Connection? c = connection;
          if (disposal is not null || c is null || !IsSettled(c))
          {
            return;
          }

          session = c.Session;
          usbFed = c.UsbFedOutputs;
        }

        // Routing runs outside stateGate; routed is assigned only when usbFed is present.
        if (usbFed is null || (routed = RouteForUsbStreamInput(frame, usbFed)) is null)
        {
          return;
        }

        // Offered while sendGate is still held, so it cannot overlap a report refresh from
        // MarkReportComplete.
        session.OfferStreamFrame(routed);
      }
    }
    catch (Exception exception)
    {
      // Log once, keep offering.
      if (Interlocked.Exchange(ref streamOfferFaultLogged, 1) == 0)
      {
        logger.LogException(exception);
      }
    }
  }

  /// <summary>
  /// Called by the transfers; refreshes the reports of the current session, if any, under sendGate.
  /// </summary>
  private void MarkReportComplete()
  {
    lock (sendGate)
    {
      DinPixieSession? session;
      lock (stateGate)
      {
        session = connection?.Session;
      }

      session?.RefreshReports();
    }
  }

  /// <summary>
  /// <paramref name="frame" /> reduced to the outputs marked as USB-fed, or
  /// <see langword="null" /> when none qualify.
  /// </summary>
  private static DinPixieStreamFrame? RouteForUsbStreamInput(DinPixieStreamFrame frame, IReadOnlySet<byte> usbFed)
  {
    // A first pass counts the matching outputs so that the common cases need no copy. For outputs
    // 1, 2 and 3 with only 2 USB-fed, kept is 1 and a new frame holding output 2 is returned.
    IReadOnlyList<DinPixieStreamOutput> all = frame.Outputs;
    int kept = 0;
    for (int index = 0; index < all.Count; index++)
    {
      if (usbFed.Contains(all[index].Output))
      {
        kept++;
      }
    }

    if (kept == all.Count)
    {
      // When every output qualifies, the original frame is reused; a frame with no outputs yields
      // null.
      return kept == 0 ? null : frame;
    }

    if (kept == 0)
    {
      return null;
    }

    DinPixieStreamOutput[] sub = new DinPixieStreamOutput[kept];
    int next = 0;
    for (int index = 0; index < all.Count; index++)
    {
      if (usbFed.Contains(all[index].Output))
      {
        sub[next++] = all[index];
      }
    }

    return new(sub);
  }

  /// <summary>
  /// Executes one classic DinPixie request/response round trip.
  /// </summary>
  public async Task<DinPixieFrame> RequestAsync(byte opcode, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
  {
    // Counting this transport makes CloseConnectionAsync wait for the request before it disposes
    // the transport.
    Connection connection = AcquireTransport();
    try
    {
      return await connection.Session.RequestAsync(opcode, payload, cancellationToken).ConfigureAwait(false);
    }
    finally
    {
      ReleaseTransport(connection);
    }
  }

  /// <summary>
  /// Whether the uptime reported after <paramref name="elapsed" /> fell short
  /// of the uptime before it plus the elapsed time, less a tolerance: the
  /// device restarted in between.
  /// </summary>
  internal static bool UptimeRestarted(uint? beforeUptimeMs, uint afterUptimeMs, TimeSpan elapsed)
  {
    // With no earlier sample, no restart can be shown.
    if (beforeUptimeMs is not { } before)
    {
      return false;
    }

    // Negative elapsed time is clamped to zero.
    long elapsedMs = Math.Max(0L, (long)elapsed.TotalMilliseconds);
    long tolerance = elapsedMs == 0L ? 0 : RebootToleranceMs + elapsedMs / RebootToleranceDivisor;
    // Example: before 10000 ms, elapsed 5000 ms, tolerance 600 ms, threshold 14400 ms; an after
    // value of 14000 counts as a restart and 14500 does not. When elapsed is under the tolerance,
    // the threshold falls back to the before value.
    return afterUptimeMs < (long)before + Math.Max(0L, elapsedMs - tolerance);
  }

  /// <summary>
  /// Starts connecting once and returns the task that completes when the
  /// unit is connected or disposed.
  /// </summary>
  public Task ConnectAsync(CancellationToken cancellationToken)
  {
    lock (stateGate)
    {
      // Connecting cannot start once disposal has begun.
      ObjectDisposedException.ThrowIf(disposal is not null, this);
      if (connecting is null)
      {
        // The cold task is assigned before it starts, so a concurrent call or DisposeAsync sees it
        // and connecting starts only once; its body runs on the thread pool, not under the lock.
        Task<Task> starting = new(StartConnectingAsync);
        connecting = starting.Unwrap();
        starting.Start(TaskScheduler.Default);
      }
    }

    // Cancelling this token ends only the caller's wait, not the connecting itself.
    return connected.Task.WaitAsync(cancellationToken);
  }

  public Task<DinPixieOperation> StartOperationAsync(byte opcode, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken) =>
      RunOperationAsync(session => session.StartOperationAsync(opcode, payload, cancellationToken));

  public Task<DinPixieOperation> StartConfigSaveAsync(DinPixieConfigSave save, CancellationToken cancellationToken) =>
      RunOperationAsync(session => session.StartConfigSaveAsync(save, cancellationToken));

  /// <summary>
  /// Starts one operation on the connected session and keeps it while it
  /// is unfinished.
  /// </summary>
  private async Task<DinPixieOperation> RunOperationAsync(Func<DinPixieSession, Task<DinPixieOperation>> start)
  {
    Connection connection = AcquireTransport();
    try
    {
      // The transport count is held while the operation starts, so the connection cannot be
      // disposed under it.
      DinPixieOperation operation = await start(connection.Session).ConfigureAwait(false);
      lock (stateGate)
      {
        // Operations that already finished are not tracked, so they are never reconciled or
        // abandoned.
        if (!operation.IsFinished)
        {
          outstanding.Add(operation);
        }
      }

      return operation;
    }
    finally
    {
      ReleaseTransport(connection);
    }
  }

  /// <summary>The connection as a live transport, or throws.</summary>
  private Connection AcquireTransport()
  {
    lock (stateGate)
    {
      ObjectDisposedException.ThrowIf(disposal is not null, this);
      Connection? c = connection;
      // Link loss is not checked here, unlike IsSettled; only the kind and the closed flag decide.
      if (c is not { Kind: DinPixieUnitKind.Application, IsClosed: false })
      {
        throw new InvalidOperationException($"The unit is not connected ({address}, kind {declaredCapability}).");
      }

      // Paired with ReleaseTransport; CloseConnectionAsync waits for this count to fall to zero.
      c.ActiveTransports++;
      return c;
    }
  }

  private void ReleaseTransport(Connection connection)
  {
    lock (stateGate)
    {
      if (--connection.ActiveTransports == 0)
      {
        // Quiet exists only when a close is waiting, and completes once the last transport is
        // released.
        connection.Quiet?.TrySetResult();
      }
    }
  }

  /// <summary>
  /// Disposes the unit. Later calls return the first call's completion.
  /// </summary>
  public ValueTask DisposeAsync()
  {
    Task? starting;
    TaskCompletionSource closing;
    lock (stateGate)
    {
      TaskCompletionSource? existing = disposal;
      if (existing is not null)
      {
        // Repeat calls share the first call's completion instead of starting a second shutdown.
        return new(existing.Task);
      }

      closing = disposal = new(TaskCreationOptions.RunContinuationsAsynchronously);
      // Taken under the lock so that disposal sees any connecting task that has started.
      starting = connecting;
    }

    return new(StopAndCloseAsync(starting, closing));
  }

  private async Task StopAndCloseAsync(Task? starting, TaskCompletionSource closing)
  {
    try
    {
      try
      {
        // Cancelling first lets the connect loop and the transfers stop before they are awaited.
        await lifetime.CancelAsync().ConfigureAwait(false);
        if (starting is not null)
        {
          await starting.ConfigureAwait(false);
        }

        DinPixieOperation[] abandoned;
        lock (stateGate)
        {
          // Copied and cleared under the lock; abandoning happens outside it.
          abandoned = [.. outstanding];
          outstanding.Clear();
          suspended.Clear();
        }

        AbandonOperations(abandoned);
        // Disposal completes only after the transfers have finished.
        await Transfers.Completion.ConfigureAwait(false);
      }
      catch (Exception exception)
      {
        logger.LogException(exception);
      }
    }
    finally
    {
      // Completed in finally, so ConnectAsync waiters and repeat DisposeAsync callers are released
      // even when shutdown fails.
      connected.TrySetResult();
      closing.TrySetResult();
    }
  }

  /// <summary>
  /// Settles the operations that lost their link on a new connection:
  /// operations are abandoned unless the unit came back as an application,
  /// and otherwise resumed or held depending on whether the device
  /// restarted meanwhile.
  /// </summary>
  private async Task ReconcileOperationsAsync(Connection connection, DinPixieUnitKind kind, UptimeSample? before, CancellationToken cancellationToken)
  {
    DinPixieOperation[] pending;
    lock (stateGate)
    {
      // Finished operations are pruned first; only those still marked link-lost are settled.
      outstanding.RemoveAll(operation => operation.IsFinished);
      suspended.RemoveWhere(operation => operation.IsFinished);
      pending = outstanding.Where(operation => operation.IsLinkLost).ToArray();
    }

    if (pending.Length == 0)
    {
      return;
    }

    // SettleEnterBoot may settle some of them, so link loss is checked again afterwards.
    await connection.Session.SettleEnterBoot(pending, kind, cancellationToken).ConfigureAwait(false);
    DinPixieOperation[] lost = pending.Where(operation => operation.IsLinkLost).ToArray();
    if (lost.Length == 0)
    {
      return;
    }

    // A unit that came back as anything other than an application cannot continue them.
    if (kind != DinPixieUnitKind.Application)
    {
      AbandonOperations(lost);
      return;
    }

    int outcome = await ClassifyLinkLossAsync(connection, before, cancellationToken).ConfigureAwait(false);
    DinPixieOperation[] held;
    DinPixieOperation[] resumed;
    lock (stateGate)
    {
      // An undecided outcome changes no membership, so an operation held earlier stays held.
      if (outcome == LinkLossRestarted)
      {
        suspended.UnionWith(lost);
      }
      else if (outcome == LinkLossResumed)
      {
        suspended.ExceptWith(lost);
      }

      // Split under the lock because the set is shared; held operations are settled with the true
      // flag and the rest with false.
      held = lost.Where(suspended.Contains).ToArray();
      resumed = lost.Where(IsNotSuspended).ToArray();
    }

    try
    {
      if (held.Length != 0)
      {
        await connection.Session.SettleAsync(held, cancellationToken, true).ConfigureAwait(false);
      }

      if (resumed.Length != 0)
      {
        await connection.Session.SettleAsync(resumed, cancellationToken, false).ConfigureAwait(false);
      }
    }
    catch (DinPixieLinkLostException)
    {
    }
  }

  /// <summary>
  /// Decides whether the device restarted while the link was lost: a
  /// running operation means it resumed; otherwise the uptime before the
  /// loss is compared with the first uptime after it.
  /// </summary>
  private async Task<int> ClassifyLinkLossAsync(Connection connection, UptimeSample? before, CancellationToken cancellationToken)
  {
    // Checks the state already received before waiting for more.
    connection.ObserveState();
    if (HasRunningOperation(connection.Session.State))
    {
      return LinkLossResumed;
    }

    // Without an uptime from before the loss, no comparison is possible.
    if (before is not { } sample)
    {
      return LinkLossUndecided;
    }

    try
    {
      // Waits up to LinkLostMs for a useful state or another loss; a timeout just moves on, while
      // cancellation propagates.
      await Task.WhenAny(connection.Observed.Task, connection.Lost.Task)
          .WaitAsync(TimeSpan.FromMilliseconds(timings.LinkLostMs), timeProvider, cancellationToken)
          .ConfigureAwait(false);
    }
    catch (TimeoutException)
    {
    }

    if (HasRunningOperation(connection.Session.State))
    {
      return LinkLossResumed;
    }

    // No uptime reported within the wait is treated as a restart.
    if (!connection.FirstUptime.Task.IsCompleted)
    {
      return LinkLossRestarted;
    }

    // Result does not block, since the task is already complete.
    UptimeSample after = connection.FirstUptime.Task.Result;
    return UptimeRestarted(sample.UptimeMs, after.UptimeMs, sleeper.GetElapsedTime(sample.Timestamp, after.Timestamp))
        ? LinkLossRestarted
        : LinkLossUndecided;
  }

  private static FirmwareVersion? FirmwareVersionOf(DinPixieHandshake handshake)
  {
    // Only application and bootloader handshakes carry a version, and 0.0 means none was reported.
    bool reportsVersion = handshake.Kind is DinPixieUnitKind.Application or DinPixieUnitKind.Bootloader;
    if (!reportsVersion || handshake.Major == 0 && handshake.Minor == 0)
    {
      return null;
    }

    return new FirmwareVersion(handshake.Major, handshake.Minor);
  }

  private static bool HasRunningOperation(DinPixieDeviceState state)
  {
    (DinPixieOpRunning running, _) = state.OpRecord;
    // A running-operation id above zero means an operation is in progress on the device.
    return running.OpId > 0;
  }

  /// <summary>
  /// Waits until the current connection reports its link lost, closes it,
  /// and declares the unit's kind unknown.
  /// </summary>
  private async Task WaitForLinkLossAndCloseAsync(CancellationToken cancellationToken)
  {
    Connection? current;
    lock (stateGate)
    {
      current = connection;
    }

    if (current is not null)
    {
      // Cancellation throws here, so the connection is then left open.
      await current.Lost.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    await CloseConnectionAsync().ConfigureAwait(false);
    SetDeclaredCapability(DinPixieUnitKind.Unknown);
  }

  /// <summary>
  /// Waits out the delay that must pass before the transport is reopened.
  /// </summary>
  private async Task WaitIdleReopenDelayAsync(CancellationToken cancellationToken)
  {
    // The timer token is cancelled after the delay on timeProvider, which completes the source; a
    // test clock can therefore drive the wait. The timer and the registration are disposed when
    // the method exits.
    TaskCompletionSource elapsed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    using CancellationTokenSource timer = new(idleReopenDelay, timeProvider);
    using CancellationTokenRegistration registration = timer.Token.Register(() => elapsed.TrySetResult());
    await elapsed.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// Detaches and disposes the current connection once its transports are
  /// quiet, then releases the device lock when the session's reader ends.
  /// </summary>
  private async Task CloseConnectionAsync()
  {
    Connection? closing;
    bool wasSettled;
    Task quiet;
    Task? refresh;
    lock (stateGate)
    {
      // The connection is detached under the lock, and IsClosed stops AcquireTransport from
      // handing it out again.
      closing = connection;
      connection = null;
      if (closing is null)
      {
        return;
      }

      wasSettled = IsSettled(closing);
      closing.IsClosed = true;
      refresh = closing.Refresh;
      // Quiet is created only when transports are still in use; the last ReleaseTransport
      // completes it.
      quiet = closing.ActiveTransports != 0
          ? (closing.Quiet ??= new(TaskCreationOptions.RunContinuationsAsynchronously)).Task
          : Task.CompletedTask;
    }

    // Unsubscribing stops session events from reaching this unit; the handlers also ignore
    // connections that are no longer current.
    closing.Detach();
    if (wasSettled)
    {
      RaiseStateChanged();
    }

    try
    {
      try
      {
        // The session is disposed first, then active transports and any config refresh are
        // awaited, and the transport goes last.
        await closing.Session.DisposeAsync().ConfigureAwait(false);
        await quiet.ConfigureAwait(false);
        if (refresh is not null)
        {
          await refresh.ConfigureAwait(false);
        }

        await closing.Transport.DisposeAsync().ConfigureAwait(false);
      }
      catch (Exception exception)
      {
        logger.LogException(exception);
      }
    }
    finally
    {
      // Runs even if disposal failed, so the device lock is always scheduled for release.
      ReleaseLockAfter(closing.Session.ReaderCompletion);
    }
  }

  private void ReleaseLockAfter(Task readerCompletion)
  {
    Task settling;
    // The lock is released at once if the reader has ended, otherwise when it does. The static
    // continuation gets the locker as its state, so it captures nothing.
    if (readerCompletion.IsCompleted)
    {
      locker.Unlock();
      settling = Task.CompletedTask;
    }
    else
    {
      logger.LogInfo("Waiting for DinPixie unit " + address + " to release the device.");
      settling = readerCompletion.ContinueWith(
          static (_, state) => ((IOutputDeviceLocker)state!).Unlock(),
          locker,
          CancellationToken.None,
          TaskContinuationOptions.ExecuteSynchronously,
          TaskScheduler.Default);
    }

    lock (stateGate)
    {
      // Recorded so that the release of the device lock can be awaited.
      lockSettling = settling;
    }
  }

  private static void AbandonOperations(IEnumerable<DinPixieOperation> operations)
  {
    foreach (DinPixieOperation operation in operations)
    {
      // Operations that cannot be abandoned are skipped.
      if (operation.CanAbandon())
      {
        operation.Abandon();
      }
    }
  }

  private void OnLinkLost(Connection connection)
  {
    bool application;
    bool wasSettled;
    lock (stateGate)
    {
      // Events from a replaced connection are ignored.
      if (this.connection != connection)
      {
        return;
      }

      // Captures the last uptime before the loss is marked.
      RecordUptime(connection);
      application = connection.Kind == DinPixieUnitKind.Application;
      wasSettled = IsSettled(connection);
      // Makes IsSettled false, so State and UsbFedOutputs return null from now on.
      connection.IsLinkLost = true;
    }

    // Completes waits in ClassifyLinkLossAsync and WaitForLinkLossAndCloseAsync; events are raised
    // after the lock is released.
    connection.Lost.TrySetResult();
    if (application)
    {
      PublishSnapshot();
    }

    if (wasSettled)
    {
      RaiseStateChanged();
    }
  }

  private void OnDeviceStateChanged(Connection connection)
  {
    bool application;
    bool settled;
    lock (stateGate)
    {
      if (this.connection != connection)
      {
        return;
      }

      RecordUptime(connection);
      application = connection.Kind == DinPixieUnitKind.Application;
      settled = IsSettled(connection);
      if (application)
      {
        // Reset on every state change while the unit is an application.
        connectedSinceUtc = timeProvider.GetUtcNow().UtcDateTime;
      }

      if (settled)
      {
        // Set before NeedsConfigRefresh, which compares against it.
        connection.ObservedConfigRevision = connection.Session.State.ConfigRevision;
        if (NeedsConfigRefresh(connection))
        {
          ScheduleConfigRefresh(connection);
        }
      }
    }

    // Called outside the lock; it may complete the Observed and FirstUptime waits.
    connection.ObserveState();
    if (application)
    {
      PublishSnapshot();
    }

    if (settled)
    {
      RaiseStateChanged();
    }
  }

  /// <summary>
  /// Called under stateGate. If a refresh is already running, a request flag is set instead of
  /// starting a second one.
  /// </summary>
  private void ScheduleConfigRefresh(Connection connection)
  {
    if (!IsSettled(connection))
    {
      return;
    }

    if (connection.RefreshRunning)
    {
      connection.RefreshRequested = true;
      return;
    }

    connection.RefreshRunning = true;
    // Started on the thread pool, so the refresh does not run while the caller holds stateGate;
    // the task is kept so that closing can await it.
    Task<Task> starting = new(() => RefreshConfigRevisionAsync(connection));
    connection.Refresh = starting.Unwrap();
    starting.Start(TaskScheduler.Default);
  }

  /// <summary>
  /// Example: read revision 4, observed 5, nothing pending gives true. After a failed refresh at
  /// revision 5 with uptime 1000, no retry is made until the reported uptime changes.
  /// </summary>
  private static bool NeedsConfigRefresh(Connection connection)
  {
    uint revision = connection.ObservedConfigRevision;
    if (connection.ReadConfigRevision == revision || connection.PendingConfigRevision == revision)
    {
      return false;
    }

    if (connection.FailedConfigRefresh is { } failed && failed.Revision == revision)
    {
      return failed.UptimeMs != connection.Session.State.UptimeMs;
    }

    return true;
  }

  /// <summary>
  /// Settled means an open application connection whose link has not been lost.
  /// </summary>
  private static bool IsSettled(Connection? connection) =>
      connection is { Kind: DinPixieUnitKind.Application, IsClosed: false, IsLinkLost: false };

  /// <summary>
  /// Must be called with stateGate held.
  /// </summary>
  private DinPixieDeviceState? StateLocked()
  {
    Connection? c = connection;
    if (c is null || !IsSettled(c))
    {
      return null;
    }

    return c.Session.State;
  }

  private void RaiseStateChanged()
  {
    lock (stateGate)
    {
      // No events are raised once disposal has begun; handler exceptions are logged rather than
      // thrown.
      if (disposal is not null)
      {
        return;
      }
    }

    try
    {
      StateChanged?.Invoke(this, EventArgs.Empty);
    }
    catch (Exception exception)
    {
      logger.LogException(exception);
    }
  }

  private void RecordUptime(Connection connection)
  {
    uint uptimeMs = connection.Session.State.UptimeMs;
    // Only nonzero uptimes that differ from the last sample are stored, each with a sleeper
    // timestamp.
    if (uptimeMs != 0u && (lastUptime is not { } last || last.UptimeMs != uptimeMs))
    {
      lastUptime = new UptimeSample(uptimeMs, sleeper.GetTimestamp());
    }
  }

  private static string? UniqueIdOf(DinPixieHandshake handshake)
  {
    // Any length other than 12 bytes yields null; a 12-byte value becomes 24 lowercase hex
    // characters.
    ReadOnlyMemory<byte> value = handshake.Identify.FirstOrDefault(entry => entry.Id == UniqueIdEntryId).Value;
    if (value.Length != UniqueIdLength)
    {
      return null;
    }

    return Convert.ToHexStringLower(value.Span);
  }

  private static DinPixieShowFormat ShowFormatOf(DinPixieHandshake handshake)
  {
    ReadOnlyMemory<byte> value = handshake.Identify.FirstOrDefault(entry => entry.Id == ShowFormatEntryId).Value;
    if (value.Length != 1)
    {
      return DinPixieShowFormat.Native;
    }

    // The byte is cast to the enum without a range check.
    return (DinPixieShowFormat)value.Span[0];
  }

  private void SetDeclaredCapability(DinPixieUnitKind kind)
  {
    DinPixieUnitKind previous;
    lock (stateGate)
    {
      previous = declaredCapability;
      declaredCapability = kind;
    }

    // Logged only on a change, but the snapshot is republished every time.
    if (previous != kind)
    {
      logger.LogInfo($"DinPixie unit {address}: kind changed from {previous} to {kind}.");
    }

    PublishSnapshot();
  }

  private void PublishSnapshot()
  {
    lock (stateGate)
    {
      if (disposal is not null)
      {
        return;
      }

      Connection? c = connection;
      // An application connection reports Unknown and out of sync once its session has lost the
      // link; otherwise the declared kind is used, with no snapshot and out of sync.
      if (c is { Kind: DinPixieUnitKind.Application })
      {
        bool linkLost = c.Session.IsLinkLost;
        DinPixieDeviceState state = c.Session.State;
        snapshot = new DinPixieUnitSnapshot(
            linkLost ? DinPixieUnitKind.Unknown : DinPixieUnitKind.Application,
            state.HasSnapshot,
            linkLost || !state.IsInSync,
            connectedSinceUtc,
            firmwareBuild,
            firmwareVersion,
            negotiatedCapability,
            hardwareGeneration)
        {
          UniqueId = uniqueId,
          ShowFormat = showFormat,
        };
      }
      else
      {
        snapshot = new DinPixieUnitSnapshot(
            declaredCapability,
            false,
            true,
            connectedSinceUtc,
            firmwareBuild,
            firmwareVersion,
            negotiatedCapability,
            hardwareGeneration)
        {
          UniqueId = uniqueId,
          ShowFormat = showFormat,
        };
      }
    }

    try
    {
      // Raised outside the lock; handler exceptions are logged.
      Changed?.Invoke(this, EventArgs.Empty);
    }
    catch (Exception exception)
    {
      logger.LogException(exception);
    }
  }

  /// <summary>
  /// Logs a failed connect attempt. Expected failures of an unavailable
  /// device are logged once as information; anything else is logged as an
  /// exception.
  /// </summary>
  private void LogConnectFailure(Exception exception)
  {
    // These exception types count as an unavailable device and produce at most one info line,
    // guarded by linkLostLogged.
    bool expected = exception is DinPixieLinkLostException
        or IOException
        or OutputDeviceIsBusyException
        or CannotOpenSerialPortException;
    if (!expected)
    {
      logger.LogException(exception);
      return;
    }

    bool first;
    lock (stateGate)
    {
      first = !linkLostLogged;
      linkLostLogged = true;
    }

    if (first)
    {
      Exception? inner = exception.InnerException;
      string reason = inner is null
          ? exception.Message
          : $"{exception.Message} {inner.GetType().Name}: {inner.Message}";
      // The delay is formatted with at most one decimal, so 2 seconds prints as 2 and 1.5 seconds
      // as 1.5.
      logger.LogInfo(
          $"DinPixie unit {address} is not available: {reason}. Connecting is retried; the device is reopened no sooner than {idleReopenDelay.TotalSeconds:0.#} s after it was closed.");
    }
  }

  /// <summary>
  /// Reads the suspended set, so the caller must hold stateGate.
  /// </summary>
  private bool IsNotSuspended(DinPixieOperation operation) => !suspended.Contains(operation);

  /// <summary>
  /// Pairs a reported uptime with a sleeper timestamp so that the time between two samples can be
  /// measured.
  /// </summary>
  private readonly record struct UptimeSample(uint UptimeMs, long Timestamp);

  private sealed class StreamClaim(DinPixieUnit unit) : IDisposable
  {
    private int released;

    public void Dispose()
    {
      // The exchange makes a second Dispose a no-op, so the shared count drops only once per
      // claim.
      if (Interlocked.Exchange(ref released, 1) == 0)
      {
        Interlocked.Decrement(ref unit.streamClaims);
      }
    }
  }

  /// <summary>
  /// Per-connection state; its mutable properties are read and written under the unit's stateGate.
  /// </summary>
  private sealed class Connection
  {
    private readonly TimeProvider sleeper;
    private EventHandler? linkLostHandler;
    private EventHandler? stateChangedHandler;

    public Connection(DinPixieTransportAdapter transport, DinPixieSession session, TimeProvider sleeper)
    {
      Transport = transport;
      Session = session;
      this.sleeper = sleeper;
    }

    public DinPixieTransportAdapter Transport { get; }

    public DinPixieSession Session { get; }

    public DinPixieUnitKind? Kind { get; set; }

    public bool IsClosed { get; set; }

    public bool IsLinkLost { get; set; }

    public int ActiveTransports { get; set; }

    public TaskCompletionSource? Quiet { get; set; }

    public IReadOnlySet<byte>? UsbFedOutputs { get; set; }

    public bool IsConfigured { get; set; }

    public uint? ReadConfigRevision { get; set; }

    public uint? PendingConfigRevision { get; set; }

    public (uint Revision, uint UptimeMs)? FailedConfigRefresh { get; set; }

    public uint ObservedConfigRevision { get; set; }

    public Task? Refresh { get; set; }

    public bool RefreshRunning { get; set; }

    public bool RefreshRequested { get; set; }

    public TaskCompletionSource Lost { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TaskCompletionSource<UptimeSample> FirstUptime { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TaskCompletionSource Observed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// FirstUptime keeps the first nonzero uptime. Observed completes once a snapshot exists and
    /// either an uptime or a running operation is known.
    /// </summary>
    public void ObserveState()
    {
      DinPixieDeviceState state = Session.State;
      uint uptimeMs = state.UptimeMs;
      if (uptimeMs != 0u)
      {
        FirstUptime.TrySetResult(new UptimeSample(uptimeMs, sleeper.GetTimestamp()));
      }

      if (state.HasSnapshot && (FirstUptime.Task.IsCompleted || HasRunningOperation(state)))
      {
        Observed.TrySetResult();
      }
    }

    public void Attach(DinPixieUnit unit)
    {
      // The delegates are stored so that Detach removes exactly the ones added here.
      linkLostHandler = (_, _) => unit.OnLinkLost(this);
      stateChangedHandler = (_, _) => unit.OnDeviceStateChanged(this);
      Session.LinkLost += linkLostHandler;
      Session.State.Changed += stateChangedHandler;
    }

    public void Detach()
    {
      Session.LinkLost -= linkLostHandler;
      Session.State.Changed -= stateChangedHandler;
    }
  }
}
