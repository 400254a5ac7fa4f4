/*
 * Serializes outbound device traffic through one background pump task started in the constructor.
 * Three sources feed it: a queue of PendingMessage items, a single replaceable snapshot set by
 * Publish where a newer snapshot supersedes an unsent one, and one SendAsync message with an
 * optional cancellable companion. TryTakeNext picks from them in that order. Shared state is
 * guarded by the gate lock, and a parked pump is woken through queueSignal. Fail and DisposeAsync
 * block new work and complete, fault or cancel whatever is still waiting.
 */
using System.Threading.Tasks.Sources;

namespace RALBENOR.Output.Transport;

internal sealed partial class V2SendGate : IAsyncDisposable
{
    /// <summary>
    /// States of the SendAsync message: Idle, then Queued in SendAsync, Sending in TryTakeNext,
    /// Completed in CompleteSingle, and Idle again only in ReleaseCapacity, once the caller has
    /// read the result.
    /// </summary>
    private const byte SingleIdle = 0;
    private const byte SingleQueued = 1;
    private const byte SingleSending = 2;
    private const byte SingleCompleted = 3;

    /// <summary>
    /// A reusable awaitable. Initialize must run before each new Task, because Reset bumps the
    /// version and ValueTasks from the previous round then fail their token check.
    /// </summary>
    private sealed class QueueCompletionSource : IValueTaskSource
    {
        private readonly Action? operationCompleted;
        private ManualResetValueTaskSourceCore<bool> core;

        public QueueCompletionSource(Action? operationCompleted)
        {
            // Continuations run asynchronously, so a thread calling SetResult or SetException
            // never runs the awaiter's code inline.
            core = new ManualResetValueTaskSourceCore<bool>
            {
                RunContinuationsAsynchronously = true,
            };
            this.operationCompleted = operationCompleted;
        }

        /// <summary>
        /// The ValueTask captures the current version, so it has to be read after Initialize, which
        /// is the order SendAsync uses.
        /// </summary>
        public ValueTask Task => new(this, core.Version);

        public void Initialize()
        {
            core.Reset();
        }

        public void SetResult()
        {
            core.SetResult(true);
        }

        public void SetException(Exception exception)
        {
            core.SetException(exception);
        }

        public ValueTaskSourceStatus GetStatus(short token)
        {
            return core.GetStatus(token);
        }

        public void OnCompleted(
            Action<object?> continuation,
            object? state,
            short token,
            ValueTaskSourceOnCompletedFlags flags)
        {
            core.OnCompleted(continuation, state, token, flags);
        }

        public void GetResult(short token)
        {
            try
            {
                core.GetResult(token);
            }
            finally
            {
                // This runs in finally, so the callback also fires when the awaited result is an
                // exception. For capacitySignal that callback is ReleaseCapacity, which frees the
                // slot for the next SendAsync.
                operationCompleted?.Invoke();
            }
        }
    }

    /// <summary>
    /// Wraps one buffer together with its own completion task. Complete, Fault and Cancel all use
    /// TrySet, so only the first outcome takes effect and later calls only dispose the
    /// registration.
    /// </summary>
    private sealed class PendingMessage
    {
        private readonly TaskCompletionSource completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private CancellationTokenRegistration registration;
        private readonly IReadOnlyList<byte[]> ownedBuffers;

        public PendingMessage(byte[] message)
        {
            ownedBuffers = new[] { message };
        }

        public IReadOnlyList<byte[]> Message => ownedBuffers;
        public Task Completion => completion.Task;

        public void RegisterCancellation(CancellationToken cancellationToken)
        {
            // A static lambda with the completion passed as state avoids a closure; a canceled
            // token completes the task as canceled with that token.
            registration = cancellationToken.Register(
                static (value, token) =>
                    ((TaskCompletionSource)value!).TrySetCanceled(token),
                completion);
        }

        public void Complete()
        {
            completion.TrySetResult();
            registration.Dispose();
        }

        public void Fault(Exception exception)
        {
            completion.TrySetException(exception);
            registration.Dispose();
        }

        public void Cancel()
        {
            completion.TrySetCanceled();
            registration.Dispose();
        }
    }

    /// <summary>
    /// Gives an indexed view over either a snapshot list or the single message pair. Without a
    /// snapshot, Count is 1, or 2 when a companion exists. Index 0 yields the message and any other
    /// index yields the companion. For example, SendAsync with a null companion gives Count 1.
    /// </summary>
    private readonly struct OutboundItem
    {
        private readonly IReadOnlyList<byte[]>? snapshot;
        private readonly ReadOnlyMemory<byte> single;
        private readonly ReadOnlyMemory<byte> cancellable;
        private readonly PendingMessage? message;
        private readonly Action? published;

        public OutboundItem(
            IReadOnlyList<byte[]>? snapshot,
            PendingMessage? message,
            ReadOnlyMemory<byte> single,
            ReadOnlyMemory<byte> cancellable,
            Action? published)
        {
            this.snapshot = snapshot;
            this.message = message;
            this.single = single;
            this.cancellable = cancellable;
            this.published = published;
        }

        public PendingMessage? Message => message;
        public Action? Published => published;
        public bool IsSingle => snapshot is null;

        public int Count
        {
            get
            {
                if (snapshot is null)
                {
                    return cancellable.IsEmpty ? 1 : 2;
                }

                return snapshot.Count;
            }
        }

        public ReadOnlyMemory<byte> this[int index]
        {
            get
            {
                if (snapshot is null)
                {
                    return index != 0 ? cancellable : single;
                }

                return snapshot[index];
            }
        }
    }

    private readonly IDeviceTransport transport;
    private readonly Action<Exception?> onClosed;
    private readonly TimeSpan sendTimeout;
    private readonly TimeProvider timeProvider;
    private readonly CancellationTokenSource pumpCancellation = new();
    private readonly object gate = new();
    private readonly Queue<PendingMessage> pendingMessages = new();
    private readonly CancellationToken pumpCancellationToken;
    /// <summary>
    /// Completed only when pumpWaiting was set, which wakes the parked pump.
    /// </summary>
    private readonly QueueCompletionSource queueSignal;
    /// <summary>
    /// Backs the ValueTask returned by SendAsync, with ReleaseCapacity as its completion callback.
    /// </summary>
    private readonly QueueCompletionSource capacitySignal;
    private IReadOnlyList<byte[]>? replacement;
    private Action? replacementPublished;
    /// <summary>
    /// TakePumpWaiting clears this flag under the lock, so only one caller signals a given wait.
    /// Calling SetResult twice on the same round of ManualResetValueTaskSourceCore throws.
    /// </summary>
    private bool pumpWaiting;
    private byte singleState;
    private ReadOnlyMemory<byte> single;
    private ReadOnlyMemory<byte> cancellable;
    private CancellationTokenRegistration singleCancellation;
    private Exception? closedFailure;
    private bool disposeStarted;
    private Task? inFlightSend;
    private readonly Task pumpTask;
    private readonly TaskCompletionSource closed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? closeWork;
    /// <summary>
    /// Incremented each time Publish overwrites a snapshot that TryTakeNext had not yet taken.
    /// </summary>
    private long generation;

    public V2SendGate(
        IDeviceTransport transport,
        Action<Exception?> onClosed,
        TimeSpan? sendTimeout = null,
        TimeProvider? timeProvider = null)
    {
        this.transport = transport ??
            throw new ArgumentNullException(nameof(transport));
        this.onClosed = onClosed ??
            throw new ArgumentNullException(nameof(onClosed));
        // A null timeout means infinite, while an explicit zero or negative value is rejected.
        if (sendTimeout is { } explicitTimeout &&
            explicitTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sendTimeout),
                "The send timeout must be positive.");
        }

        this.sendTimeout = sendTimeout ?? Timeout.InfiniteTimeSpan;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        pumpCancellationToken = pumpCancellation.Token;
        queueSignal = new QueueCompletionSource(operationCompleted: null);
        capacitySignal = new QueueCompletionSource(ReleaseCapacity);
        // The pump is started last, so every field is assigned before it runs.
        pumpTask = RunPumpAsync();
    }

    public Task Closed => closed.Task;

    /// <summary>
    /// Drops only the untaken snapshot and its callback; queued messages and the single message are
    /// unaffected.
    /// </summary>
    public void Invalidate()
    {
        lock (gate)
        {
            replacement = null;
            replacementPublished = null;
        }
    }

    /// <summary>
    /// Returns true when no untaken snapshot existed and false when this call replaced one. For
    /// example, two calls before the pump takes one return true, then false, and bump generation by
    /// 1. After failure or dispose it returns true without storing anything, so published is never
    /// invoked.
    /// </summary>
    public bool Publish(
        IReadOnlyList<byte[]> snapshot,
        Action? published = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        bool replaced;
        bool wakePump;
        lock (gate)
        {
            if (closedFailure is not null || disposeStarted)
            {
                return true;
            }

            replaced = replacement is not null;
            replacement = snapshot;
            replacementPublished = published;
            if (replaced)
            {
                Interlocked.Increment(ref generation);
            }

            wakePump = TakePumpWaiting();
        }

        if (wakePump)
        {
            // The signal is sent after leaving the lock; TakePumpWaiting already guaranteed that
            // this caller alone wakes the pump.
            queueSignal.SetResult();
        }

        return !replaced;
    }

    /// <summary>
    /// Both message parts must be non-empty. A token that is already canceled returns at once
    /// without changing state. A second call throws until the previous ValueTask's result has been
    /// read, because only then does ReleaseCapacity return the state to Idle. After Fail the call
    /// returns that failure, and after dispose it returns a canceled task.
    /// </summary>
    public ValueTask SendAsync(
        ReadOnlyMemory<byte> message,
        ReadOnlyMemory<byte>? cancellableMessage,
        CancellationToken cancellationToken)
    {
        if (message.IsEmpty ||
            (cancellableMessage is { } tokenMessage && tokenMessage.IsEmpty))
        {
            throw new ArgumentException(
                "V2 messages must not be empty");
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return ValueTask.FromCanceled(cancellationToken);
        }

        var wakePump = false;
        Exception? failure = null;
        var disposing = false;
        ValueTask result = default;
        lock (gate)
        {
            if (singleState != SingleIdle)
            {
                throw new InvalidOperationException(
                    "a V2 message is already pending");
            }

            failure = closedFailure;
            disposing = disposeStarted;
            if (failure is null && !disposing)
            {
                // Initialize comes before Task is read so the returned ValueTask carries the new
                // version.
                capacitySignal.Initialize();
                result = capacitySignal.Task;
                single = message;
                cancellable = cancellableMessage ?? ReadOnlyMemory<byte>.Empty;
                singleState = SingleQueued;
                wakePump = TakePumpWaiting();
            }
        }

        if (failure is not null)
        {
            return ValueTask.FromException(failure);
        }

        if (disposing)
        {
            return ValueTask.FromCanceled(new CancellationToken(true));
        }

        if (wakePump)
        {
            queueSignal.SetResult();
        }

        // Registration happens outside the lock, possibly after the pump has already taken or
        // finished the message. RegisterCancellation rechecks the state, and CompleteSingle acts
        // on cancellation only while the message is still Queued.
        if (cancellationToken.CanBeCanceled)
        {
            RegisterCancellation(cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// The first caller installs the close task through CompareExchange, and later or racing
    /// callers get that same task. The Task&lt;Task&gt; is created unstarted, so a losing racer
    /// never runs DisposeCoreAsync. RunSynchronously runs it on the calling thread up to its first
    /// await, and Unwrap tracks the inner async completion.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        var work = Volatile.Read(ref closeWork);
        if (work is not null)
        {
            return new ValueTask(work);
        }

        var ownedWork = new Task<Task>(DisposeCoreAsync);
        var unwrappedWork = ownedWork.Unwrap();
        work = Interlocked.CompareExchange(
            ref closeWork,
            unwrappedWork,
            null);
        if (work is not null)
        {
            return new ValueTask(work);
        }

        ownedWork.RunSynchronously(TaskScheduler.Default);
        return new ValueTask(unwrappedWork);
    }

    /// <summary>
    /// Setting disposeStarted under the lock makes Publish and SendAsync refuse work. Queued
    /// messages are then canceled, and the single message is canceled only if it is still Queued;
    /// one already Sending is left alone. The parked pump is woken, and finally the pump token is
    /// canceled and the pump awaited.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        PendingMessage[] queued;
        bool wakePump;
        lock (gate)
        {
            disposeStarted = true;
            replacement = null;
            replacementPublished = null;
            queued = pendingMessages.ToArray();
            pendingMessages.Clear();
            wakePump = TakePumpWaiting();
        }

        foreach (var pending in queued)
        {
            pending.Cancel();
        }

        CompleteSingle(new OperationCanceledException(), onlyIfQueued: true);
        if (wakePump)
        {
            queueSignal.SetResult();
        }

        await pumpCancellation.CancelAsync().ConfigureAwait(false);
        await pumpTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Closed completes immediately when no send is in flight, otherwise after that send ends in
    /// any state. Reading task.Exception marks a fault as observed, so it is not raised as an
    /// unobserved task exception.
    /// </summary>
    private void CompleteClosed()
    {
        var send = inFlightSend;
        if (send is null)
        {
            closed.TrySetResult();
            return;
        }

        send.ContinueWith(
            static (task, state) =>
            {
                _ = task.Exception;
                ((TaskCompletionSource)state!).TrySetResult();
            },
            closed,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static void InvokePublished(Action? published)
    {
        try
        {
            // Any exception thrown by the callback is discarded.
            published?.Invoke();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Mutates shared fields without taking gate itself. Queued messages whose Completion is
    /// already done, for example canceled through their token, are skipped. Taking the snapshot
    /// clears it, so the next Publish returns true. Taking the single message moves it to Sending.
    /// </summary>
    private bool TryTakeNext(out OutboundItem item)
    {
        while (pendingMessages.TryDequeue(out var pending))
        {
            if (!pending.Completion.IsCompleted)
            {
                item = new OutboundItem(
                    pending.Message,
                    pending,
                    default,
                    default,
                    null);
                return true;
            }

            pending.Cancel();
        }

        var snapshot = replacement;
        if (snapshot is not null)
        {
            item = new OutboundItem(
                snapshot,
                null,
                default,
                default,
                replacementPublished);
            replacement = null;
            replacementPublished = null;
            return true;
        }

        if (singleState == SingleQueued)
        {
            singleState = SingleSending;
            item = new OutboundItem(null, null, single, cancellable, null);
            return true;
        }

        item = default;
        return false;
    }

    private bool TakePumpWaiting()
    {
        var waiting = pumpWaiting;
        pumpWaiting = false;
        return waiting;
    }

    /// <summary>
    /// Completes the single message's ValueTask at most once. It acts on Queued, or on Sending only
    /// when onlyIfQueued is false. For example, a token firing during Sending passes true and is
    /// ignored, while Fail passes false and faults the send. The state stays Completed until the
    /// awaiter's GetResult runs ReleaseCapacity.
    /// </summary>
    private void CompleteSingle(Exception? failure, bool onlyIfQueued)
    {
        CancellationTokenRegistration registration;
        lock (gate)
        {
            if (singleState != SingleQueued)
            {
                if (onlyIfQueued || singleState != SingleSending)
                {
                    return;
                }
            }

            singleState = SingleCompleted;
            single = default;
            cancellable = default;
            registration = singleCancellation;
            singleCancellation = default;
        }

        // Disposing a registration waits for a running callback, and that callback locks gate, so
        // this call stays outside the lock.
        registration.Dispose();
        if (failure is null)
        {
            capacitySignal.SetResult();
            return;
        }

        capacitySignal.SetException(failure);
    }

    private void RegisterCancellation(CancellationToken cancellationToken)
    {
        // UnsafeRegister does not capture the ExecutionContext. If the token is already canceled,
        // the callback runs immediately, and the recheck below then disposes the registration.
        var registration = cancellationToken.UnsafeRegister(
            static (value, cancellationToken) =>
            {
                var gate = (V2SendGate)value!;
                gate.CompleteSingle(
                    new OperationCanceledException(cancellationToken),
                    onlyIfQueued: true);
            },
            this);

        var registered = false;
        lock (gate)
        {
            // The registration is kept only while the message is live; otherwise it is disposed at
            // once, so no callback outlives the message.
            if (singleState is SingleQueued or SingleSending)
            {
                singleCancellation = registration;
                registered = true;
            }
        }

        if (!registered)
        {
            registration.Dispose();
        }
    }

    private void ReleaseCapacity()
    {
        lock (gate)
        {
            // Only a Completed state moves back to Idle, so a release arriving in any other state
            // changes nothing.
            if (singleState == SingleCompleted)
            {
                singleState = SingleIdle;
            }
        }
    }

    /// <summary>
    /// Storing closedFailure makes later Publish and SendAsync calls return immediately. The
    /// finally block faults the current message, queued messages and the single message even if
    /// onClosed throws, and the single message is faulted even while Sending.
    /// </summary>
    private void Fail(Exception failure, PendingMessage? current)
    {
        PendingMessage[] queued;
        lock (gate)
        {
            closedFailure = failure;
            replacement = null;
            replacementPublished = null;
            queued = pendingMessages.ToArray();
            pendingMessages.Clear();
        }

        try
        {
            onClosed(failure);
        }
        finally
        {
            current?.Fault(failure);
            foreach (var pending in queued)
            {
                pending.Fault(failure);
            }

            CompleteSingle(failure, onlyIfQueued: false);
        }
    }
}
