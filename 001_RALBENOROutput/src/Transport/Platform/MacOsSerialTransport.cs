/*
 * Drives a macOS serial device through POSIX calls and dispatch sources. OpenAsync opens the
 * device non-blocking, applies an ioctl and raw termios settings, and creates a labelled dispatch
 * object that later per-call dispatch sources are created against. ReadAsync and WriteAsync each
 * build a single-use NativeReadWriteOperation that tries the syscall at once; on would-block it
 * arms a dispatch source whose event handler retries and whose cancellation handler completes the
 * awaited result. The state field moves Closed to Opening to Open to Closing through
 * compare-exchange, and operationCount lets CloseAsync wait for in-flight calls before it closes
 * the descriptor. Closing is never left, so OpenAsync cannot succeed again after a close.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks.Sources;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Output.Transport.Platform;

/// <summary>
/// macOS serial transport using POSIX termios and dispatch sources.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacOsSerialTransport : IDeviceTransport, IAsyncDisposable
{
    /// <summary>
    /// Cancelled by CloseAsync; its token is registered by every deferred operation, so closing
    /// cancels their dispatch sources.
    /// </summary>
    private readonly CancellationTokenSource shutdownSource = new();
    /// <summary>
    /// Captured up front because reading the Token property of a disposed CancellationTokenSource
    /// throws, and CloseAsync disposes the source while late operations may still read this.
    /// </summary>
    private readonly CancellationToken shutdownToken;
    /// <summary>
    /// Holds a MacOsSerialTransportState value as an int so Interlocked can change it atomically.
    /// </summary>
    private int state = (int)MacOsSerialTransportState.Closed;
    /// <summary>
    /// Equals InvalidDescriptor whenever no port is open; CloseAsync and CleanupHandles swap it out
    /// atomically so only one of them closes a given descriptor.
    /// </summary>
    private int descriptor = UnixNativeMethods.InvalidDescriptor;
    /// <summary>
    /// Dispatch object created in OpenAsync and passed as the target when each operation creates
    /// its own dispatch source; zero while closed.
    /// </summary>
    private nint readDispatchSource;
    /// <summary>
    /// Number of operations that have called BeginOperation but not yet EndOperation.
    /// </summary>
    private int operationCount;
    /// <summary>
    /// Published by CloseAsync; completed by whichever EndOperation brings operationCount to zero.
    /// </summary>
    private TaskCompletionSource? operationsDrained;

    public MacOsSerialTransport()
    {
        shutdownToken = shutdownSource.Token;
    }

    public string DevicePath { get; private set; } = string.Empty;

    /// <summary>
    /// Only Open counts; Opening and Closing both report false.
    /// </summary>
    public bool IsOpen => Volatile.Read(ref state) == (int)MacOsSerialTransportState.Open;

    /// <summary>
    /// All work is synchronous, so the returned ValueTask is always already complete.
    /// </summary>
    public ValueTask OpenAsync(string devicePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrEmpty(devicePath);

        var openingState = (int)MacOsSerialTransportState.Opening;
        // Only a Closed transport can begin opening, so a second concurrent open, an open of an
        // open port, or an open after CloseAsync throws here.
        if (Interlocked.CompareExchange(ref state, openingState, (int)MacOsSerialTransportState.Closed) != (int)MacOsSerialTransportState.Closed)
        {
            throw new InvalidOperationException(GetInvalidStateMessage());
        }

        // Set before the native open so every later error message names the device; it stays set
        // even when the open fails.
        DevicePath = devicePath;

        int openedDescriptor;
        do
        {
            // The port is opened non-blocking, so a read or write with nothing ready reports
            // would-block and waits on a dispatch source, and without becoming the controlling
            // terminal. Interrupted opens are retried; any other error reverts the state to Closed
            // before throwing.
            openedDescriptor = UnixNativeMethods.Open(devicePath, UnixNativeMethods.ReadWriteNoControllingTerminalFlags | UnixNativeMethods.NonBlockingFlag);
            // A failing open returns InvalidDescriptor and leaves the cause in errno, read just
            // below.
            if (openedDescriptor != UnixNativeMethods.InvalidDescriptor)
            {
                break;
            }

            var openError = Marshal.GetLastPInvokeError();
            if (openError == StandardErrorNumber.Interrupted)
            {
                continue;
            }

            // FailOpen reverts Opening to Closed, so the caller may retry the open.
            FailOpen();
            throw CreateIoException(openError, devicePath, "Could not open serial port");
        }
        while (true);

        nint dispatchSource;
        // Any failure from here until the handles are stored closes the new descriptor and reverts
        // the state, so a failed open leaves nothing allocated.
        try
        {
            ConfigureEnhancedMode(openedDescriptor, devicePath);
            ConfigureRawSerialMode(openedDescriptor, devicePath);

            var sourceLabel = "maestro.serial." + devicePath;
            dispatchSource = DispatchNativeMethods.CreateReadSource(sourceLabel, DispatchNativeMethods.BackgroundQueue);
            if (dispatchSource == nint.Zero)
            {
                throw new IOException("Unable to create serial read dispatch source for " + devicePath + ".");
            }
        }
        catch
        {
            TryRun(() => CloseDescriptor(openedDescriptor), "serial.closeAfterOpenFailed");
            FailOpen();
            throw;
        }

        // Both handles are stored before the state becomes Open; the compare-exchange below is a
        // full fence, so any thread that then reads Open in EnterOperation also sees these values.
        descriptor = openedDescriptor;
        readDispatchSource = dispatchSource;

        var completedOpenState = (int)MacOsSerialTransportState.Open;
        // CloseAsync may have switched Opening to Closing meanwhile; then the handles are released
        // here and CloseAsync, having found no operations, may race on the same fields, which
        // CleanupHandles resolves.
        if (Interlocked.CompareExchange(ref state, completedOpenState, openingState) != openingState)
        {
            CleanupHandles(openedDescriptor, dispatchSource);
            throw new InvalidOperationException("Serial transport opening for " + devicePath + " was closed before initialization completed.");
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Reverts only from Opening, so a Closing set by a concurrent CloseAsync is left in place.
    /// </summary>
    private void FailOpen()
    {
        Interlocked.CompareExchange(
            ref state,
            (int)MacOsSerialTransportState.Closed,
            (int)MacOsSerialTransportState.Opening);
    }

    /// <summary>
    /// Each handle is released only if the field still holds the expected value, so when CloseAsync
    /// has already swapped it out the release is skipped and nothing is freed twice.
    /// </summary>
    private void CleanupHandles(int expectedDescriptor, nint expectedDispatchSource)
    {
        if (Interlocked.CompareExchange(ref descriptor, UnixNativeMethods.InvalidDescriptor, expectedDescriptor) == expectedDescriptor)
        {
            TryRun(() => CloseDescriptor(expectedDescriptor), "serial.closeAfterOpenFailed");
        }

        if (Interlocked.CompareExchange(ref readDispatchSource, nint.Zero, expectedDispatchSource) == expectedDispatchSource)
        {
            TryRun(() => DispatchNativeMethods.Release(expectedDispatchSource), "serial.releaseAfterOpenFailed");
        }
    }

    /// <summary>
    /// The ioctl is retried while interrupted by a signal; any other errno becomes an IOException.
    /// </summary>
    private static void ConfigureEnhancedMode(int descriptor, string devicePath)
    {
        while (UnixNativeMethods.IoControl(descriptor, UnixNativeMethods.EnhancedMode) != 0)
        {
            var error = Marshal.GetLastPInvokeError();
            if (error != StandardErrorNumber.Interrupted)
            {
                throw CreateIoException(error, devicePath, "Could not configure serial port");
            }
        }
    }

    /// <summary>
    /// Reads the current termios settings, edits them and writes them back, retrying each call that
    /// a signal interrupts.
    /// </summary>
    private static void ConfigureRawSerialMode(int descriptor, string devicePath)
    {
        UnixNativeMethods.Termios terminalSettings;
        while (UnixNativeMethods.GetTerminalAttributes(descriptor, out terminalSettings) != 0)
        {
            var error = Marshal.GetLastPInvokeError();
            if (error != StandardErrorNumber.Interrupted)
            {
                throw CreateIoException(error, devicePath, "Could not read serial port settings");
            }
        }

        // Raw mode with VMIN 1 and VTIME 0 makes a read return as soon as one byte is available,
        // with no inter-byte timer. The control-flag mask clears bits that raw mode would
        // otherwise leave set.
        UnixNativeMethods.MakeRaw(ref terminalSettings);
        terminalSettings.c_cflag &= UnixNativeMethods.ControlFlagsMask;
        terminalSettings.SetControlCharacter(UnixNativeMethods.MinimumReadIndex, 1);
        terminalSettings.SetControlCharacter(UnixNativeMethods.ReadTimeoutIndex, 0);

        while (UnixNativeMethods.SetTerminalAttributes(
                   descriptor,
                   0,
                   in terminalSettings) != 0)
        {
            var error = Marshal.GetLastPInvokeError();
            if (error != StandardErrorNumber.Interrupted)
            {
                throw CreateIoException(error, devicePath, "Could not apply serial port settings");
            }
        }
    }

    /// <summary>
    /// Cancellation is checked before the operation is created; EnterOperation throws
    /// InvalidOperationException unless the transport is Open.
    /// </summary>
    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return EnterOperation(isWrite: true).WriteAsync(data, cancellationToken);
    }

    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return EnterOperation(isWrite: false).ReadAsync(buffer, cancellationToken);
    }

    /// <summary>
    /// Counted as an operation so CloseAsync waits for the flush to finish before closing the
    /// descriptor it uses.
    /// </summary>
    public ValueTask ResetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // BeginOperation precedes the state check, so a concurrent CloseAsync either sees this
        // call in operationCount or this call sees a non-Open state and throws.
        BeginOperation();

        try
        {
            var openedDescriptor = Volatile.Read(ref descriptor);
            if (Volatile.Read(ref state) != (int)MacOsSerialTransportState.Open || openedDescriptor == UnixNativeMethods.InvalidDescriptor)
            {
                throw new InvalidOperationException(CreateAccessMessage("reset an unopened serial port"));
            }

            // Retried while interrupted by a signal; other errors throw, and EndOperation still
            // runs in the finally block.
            while (UnixNativeMethods.Flush(openedDescriptor, UnixNativeMethods.DrainAndDiscardQueue) != 0)
            {
                var error = Marshal.GetLastPInvokeError();
                if (error != StandardErrorNumber.Interrupted)
                {
                    throw CreateIoException(error, DevicePath, "Could not reset serial port");
                }
            }

            return ValueTask.CompletedTask;
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// Exchange makes Closing final; a second or concurrent call returns at once without waiting
    /// for the first close to drain.
    /// </summary>
    public async ValueTask CloseAsync()
    {
        if (Interlocked.Exchange(ref state, (int)MacOsSerialTransportState.Closing) == (int)MacOsSerialTransportState.Closing)
        {
            return;
        }

        try
        {
            // Cancelling fires RequestBackgroundCancellation on every pending operation, whose
            // dispatch cancellation handler then calls Finish and EndOperation.
            shutdownSource.Cancel();
        }
        catch (Exception exception)
        {
            Breadcrumbs.Drop("serial.shutdown", "serial.close.cancelFailed", DevicePath + ": " + exception.GetType().Name + ": " + exception.Message);
        }

        // Asynchronous continuations keep the rest of CloseAsync from running inline on the
        // dispatch thread that calls EndOperation.
        var drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The completion source is published before operationCount is read, with a full fence
        // between; an EndOperation that reaches zero after the read therefore finds and completes
        // it, and one that reached zero before leaves a count of 0 here. TrySetResult tolerates
        // both paths firing.
        Volatile.Write(ref operationsDrained, drained);
        Interlocked.MemoryBarrier();

        var remainingOperations = Volatile.Read(ref operationCount);
        // Example: with one read pending the count is 1, the log entry is written, and the await
        // ends when that read's Finish calls EndOperation. Operations starting after this point
        // see Closing in TryStart and back out.
        if (remainingOperations == 0)
        {
            drained.TrySetResult();
        }
        else
        {
            Breadcrumbs.Drop("serial.shutdown", "serial.close.waiting", DevicePath + ": " + remainingOperations + " operations");
        }

        await drained.Task.ConfigureAwait(false);

        if (remainingOperations != 0)
        {
            Breadcrumbs.Drop("serial.shutdown", "serial.close.drained", DevicePath);
        }

        // Exchange guarantees the descriptor is closed once even if OpenAsync's CleanupHandles
        // runs concurrently.
        var openedDescriptor = Interlocked.Exchange(ref descriptor, UnixNativeMethods.InvalidDescriptor);
        if (openedDescriptor != UnixNativeMethods.InvalidDescriptor)
        {
            TryRun(() => CloseDescriptor(openedDescriptor), "serial.close");
        }

        var activeReadDispatchSource = Interlocked.Exchange(ref readDispatchSource, nint.Zero);
        if (activeReadDispatchSource != nint.Zero)
        {
            TryRun(() => DispatchNativeMethods.Release(activeReadDispatchSource), "serial.readRelease");
        }

        // Disposed last, after every operation has disposed its registration and linked source in
        // Finish.
        TryRun(shutdownSource.Dispose, "serial.close.disposeSource");
    }

#pragma warning disable VSTHRD103
    public ValueTask DisposeAsync() => CloseAsync();
#pragma warning restore VSTHRD103

    /// <summary>
    /// A failed close is logged with errno and not thrown, so the remaining cleanup still runs.
    /// </summary>
    private void CloseDescriptor(int descriptorToClose)
    {
        if (UnixNativeMethods.Close(descriptorToClose) == 0)
        {
            return;
        }

        Breadcrumbs.Drop(
            "serial.shutdown",
            "serial.close.failed",
            DevicePath + " errno=" + Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// Swallows and logs any exception, tagged with category, so one failing cleanup step does not
    /// skip the next.
    /// </summary>
    private void TryRun(Action action, string category)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Breadcrumbs.Drop(
                "serial.shutdown",
                "serial.cleanupFailed",
                category + " on " + DevicePath + ": " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private void BeginOperation()
    {
        Interlocked.Increment(ref operationCount);
    }

    /// <summary>
    /// When no close is in progress operationsDrained is null and reaching zero does nothing.
    /// </summary>
    private void EndOperation()
    {
        if (Interlocked.Decrement(ref operationCount) == 0)
        {
            Volatile.Read(in operationsDrained)?.TrySetResult();
        }
    }

    /// <summary>
    /// The descriptor and dispatch object are copied into the operation, so it keeps using the
    /// values seen here even after CloseAsync swaps the fields.
    /// </summary>
    private NativeReadWriteOperation EnterOperation(bool isWrite)
    {
        if (Volatile.Read(ref state) == (int)MacOsSerialTransportState.Open)
        {
            var openedDescriptor = Volatile.Read(ref descriptor);
            var activeReadDispatchSource = Volatile.Read(ref readDispatchSource);
            if (openedDescriptor != UnixNativeMethods.InvalidDescriptor && activeReadDispatchSource != nint.Zero)
            {
                return new NativeReadWriteOperation(
                    this,
                    openedDescriptor,
                    activeReadDispatchSource,
                    DevicePath,
                    isWrite);
            }
        }

        throw new InvalidOperationException(
            CreateAccessMessage(isWrite ? "write to an unopened serial port" : "read from an unopened serial port"));
    }

    /// <summary>
    /// Any value not matched, including Open, is reported as "open".
    /// </summary>
    private string CreateAccessMessage(string operation)
    {
        var currentDevice = DevicePath.Length == 0 ? "<unknown>" : "'" + DevicePath + "'";
        var currentState = Volatile.Read(ref state);
        string currentStateName;
        switch (currentState)
        {
            case (int)MacOsSerialTransportState.Closed: currentStateName = "closed"; break;
            case (int)MacOsSerialTransportState.Opening: currentStateName = "opening"; break;
            case (int)MacOsSerialTransportState.Closing: currentStateName = "closing"; break;
            default: currentStateName = "open"; break;
        }
        return "Cannot " + operation + " on device " + currentDevice + " in state '" + currentStateName + "'" + ".";
    }

    private string GetInvalidStateMessage()
    {
        var currentState = Volatile.Read(ref state);
        string currentStateName;
        switch (currentState)
        {
            case (int)MacOsSerialTransportState.Opening: currentStateName = "opening"; break;
            case (int)MacOsSerialTransportState.Open: currentStateName = "opened"; break;
            case (int)MacOsSerialTransportState.Closing: currentStateName = "closing"; break;
            default: currentStateName = "closed"; break;
        }
        var currentDevice = DevicePath.Length == 0 ? "<unknown>" : "'" + DevicePath + "'";
        return "Cannot open serial port; current state is '" + currentStateName + "' on device " + currentDevice + ".";
    }

    /// <summary>
    /// Marshal.GetPInvokeErrorMessage supplies the platform's text for the errno, which is also
    /// appended as a number.
    /// </summary>
    private static IOException CreateIoException(int errorCode, string devicePath, string operation)
    {
        var detail = string.IsNullOrEmpty(devicePath) ? "<unknown>" : "'" + devicePath + "'";
        return new IOException(operation + " on " + detail + ": " + Marshal.GetPInvokeErrorMessage(errorCode) + " (errno " + errorCode + ").");
    }

    /// <summary>
    /// Held in static fields so the delegates handed to native dispatch code stay reachable for as
    /// long as the type is loaded.
    /// </summary>
    private static readonly DispatchNativeMethods.DispatchHandlerCallback OnBackgroundReadReady = OnBackgroundReadReady_;
    private static readonly DispatchNativeMethods.DispatchHandlerCallback OnBackgroundCancellationReady = OnBackgroundCancellationReady_;

    /// <summary>
    /// Event handler for both read and write sources; context is the GCHandle pointer set in
    /// StartBackgroundOperation, and any exception is turned into a failed operation instead of
    /// escaping into native code.
    /// </summary>
    private static void OnBackgroundReadReady_(nint context)
    {
        var operation = NativeReadWriteOperation.Resolve(context);
        if (operation is null)
        {
            return;
        }

        try
        {
            operation.DrainBackgroundReadReadiness();
        }
        catch (Exception exception)
        {
            operation.FailBackgroundReadReadiness("drainReadReadiness", exception);
        }
    }

    /// <summary>
    /// Runs once after a source is cancelled; Finish delivers the stored result or a cancellation
    /// error and releases the source and handle.
    /// </summary>
    private static void OnBackgroundCancellationReady_(nint context)
    {
        var operation = NativeReadWriteOperation.Resolve(context);
        if (operation is null)
        {
            return;
        }

        try
        {
            operation.Finish();
        }
        catch (Exception exception)
        {
            Breadcrumbs.Drop(
                "serial.shutdown",
                "serial.operation.finishFailed",
                exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// One instance per read or write call and used once: the core is never reset, so its result
    /// can be awaited a single time with the version captured at construction.
    /// </summary>
    private sealed class NativeReadWriteOperation : IValueTaskSource<int>, IValueTaskSource
    {
        private readonly MacOsSerialTransport owner;
        private readonly int expectedDescriptor;
        private readonly nint expectedDispatchSource;
        private readonly string devicePath;
        private readonly bool isWrite;
        /// <summary>
        /// Guards backgroundHandler and cancellationRequested, which the token callback and
        /// StartBackgroundOperation may touch on different threads.
        /// </summary>
        private readonly object backgroundSync = new();
        private readonly short version;
        /// <summary>
        /// Awaiters of the returned ValueTask read status and result from this core through the
        /// IValueTaskSource members.
        /// </summary>
        private ManualResetValueTaskSourceCore<int> completion;
        private ReadOnlyMemory<byte> buffer;
        /// <summary>
        /// Bytes already written across partial writes; the next write starts at this offset.
        /// </summary>
        private int completedBytes;
        private CancellationTokenRegistration cancellationRegistration;
        private CancellationTokenSource? linkedCancellation;
        private CancellationToken operationCancellation;
        private nint backgroundHandler;
        private bool cancellationRequested;
        /// <summary>
        /// Keeps this object alive and maps the native context pointer back to it until Finish
        /// frees it.
        /// </summary>
        private GCHandle handle;
        /// <summary>
        /// completedSize, failure and completed hold the outcome until Finish hands it to the core.
        /// </summary>
        private int completedSize;
        private Exception? failure;
        private bool completed;

        internal NativeReadWriteOperation(
            MacOsSerialTransport owner,
            int expectedDescriptor,
            nint expectedDispatchSource,
            string devicePath,
            bool isWrite)
        {
            this.owner = owner;
            this.expectedDescriptor = expectedDescriptor;
            this.expectedDispatchSource = expectedDispatchSource;
            this.devicePath = devicePath;
            this.isWrite = isWrite;
            // Keeps the awaiter's continuation off the dispatch thread that calls Finish.
            completion.RunContinuationsAsynchronously = true;
            version = completion.Version;
        }

        /// <summary>
        /// Returns null for a zero context; otherwise recovers the operation from its GCHandle
        /// pointer.
        /// </summary>
        internal static NativeReadWriteOperation? Resolve(nint operationHandle)
        {
            return operationHandle == nint.Zero
                ? null
                : GCHandle.FromIntPtr(operationHandle).Target as NativeReadWriteOperation;
        }

        /// <summary>
        /// TryStart returns false when the work was deferred to a dispatch source, and the
        /// ValueTask then waits on this object; true means it finished at once with either a size
        /// or an error.
        /// </summary>
        internal ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            if (!TryStart(buffer, cancellationToken, out var immediateSize, out var immediateError))
            {
                return new ValueTask<int>(this, version);
            }

            if (immediateError is not null)
            {
                return ValueTask.FromException<int>(immediateError);
            }

            return new ValueTask<int>(immediateSize);
        }

        /// <summary>
        /// A write that completes at once reports no byte count; a deferred one awaits the same
        /// core that reads use.
        /// </summary>
        internal ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
        {
            if (!TryStart(buffer, cancellationToken, out _, out var immediateError))
            {
                return new ValueTask(this, version);
            }

            if (immediateError is not null)
            {
                return ValueTask.FromException(immediateError);
            }

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Every path that returns without arming a dispatch source disposes registrations and
        /// calls EndOperation in the finally block; only the deferred path keeps the count raised
        /// until Finish.
        /// </summary>
        private bool TryStart(
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken,
            out int immediateSize,
            out Exception? immediateError)
        {
            immediateSize = 0;
            immediateError = null;
            var success = false;
            owner.BeginOperation();

            try
            {
                if (!owner.IsOpen)
                {
                    throw new InvalidOperationException(owner.CreateAccessMessage(isWrite ? "write to a closing serial port" : "read from a closing serial port"));
                }

                this.buffer = buffer;
                operationCancellation = cancellationToken;

                // An empty buffer completes at once with size 0 and makes no syscall.
                if (buffer.Length == 0)
                {
                    return true;
                }

                if (TryInvokeNative(out immediateSize, out immediateError))
                {
                    return true;
                }

                CancellationToken cancellation;
                // A linked source is created only when the caller's token can be cancelled;
                // otherwise the shutdown token alone is enough.
                if (cancellationToken.CanBeCanceled)
                {
                    linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, owner.shutdownToken);
                    cancellation = linkedCancellation.Token;
                }
                else
                {
                    cancellation = owner.shutdownToken;
                }

                // If the token is already cancelled the callback runs right away, before a
                // dispatch source exists; it only sets cancellationRequested, and
                // StartBackgroundOperation then cancels the source it creates.
                cancellationRegistration = cancellation.UnsafeRegister(
                    static state => ((NativeReadWriteOperation)state!).RequestBackgroundCancellation(),
                    this);
                StartBackgroundOperation();
                success = true;
                return false;
            }
            finally
            {
                if (!success)
                {
                    try
                    {
                        DisposeCancellationRegistrations();
                    }
                    finally
                    {
                        owner.EndOperation();
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only on would-block, meaning retry later; true means finished, with size
        /// or error set. A read returns after one successful call, which may deliver fewer bytes
        /// than asked or 0. A write loops until the whole buffer is sent: for 10 bytes, a first
        /// write of 4 moves completedBytes to 4, the next call asks for 6 from offset 4, and on
        /// success size is 10. A would-block after 4 bytes returns false and the next readiness
        /// event resumes at offset 4.
        /// </summary>
        private unsafe bool TryInvokeNative(out int size, out Exception? error)
        {
            size = 0;
            error = null;

            while (true)
            {
                var requestedLength = buffer.Length - completedBytes;
                long transferred;
                int transferError;
                // The buffer is pinned only for the duration of the syscall.
                using (var memory = buffer.Slice(completedBytes).Pin())
                {
                    transferred = (isWrite
                            ? UnixNativeMethods.Write(expectedDescriptor, (nint)memory.Pointer, (nuint)requestedLength)
                            : UnixNativeMethods.Read(expectedDescriptor, (nint)memory.Pointer, (nuint)requestedLength))
                        .ToInt64();
                    // errno is captured immediately after the failing call, before other code can
                    // change it.
                    transferError = transferred < 0 ? Marshal.GetLastPInvokeError() : StandardErrorNumber.Success;
                }

                if (transferred < 0)
                {
                    if (transferError == StandardErrorNumber.Interrupted)
                    {
                        continue;
                    }

                    if (transferError == StandardErrorNumber.WouldBlock)
                    {
                        return false;
                    }

                    error = CreateIoException(transferError, devicePath, isWrite ? "Could not write serial port" : "Could not read serial port");
                    return true;
                }

                if (!isWrite)
                {
                    size = (int)transferred;
                    return true;
                }

                // A write that accepts no bytes without an error is treated as a failure, so the
                // loop cannot spin.
                if (transferred == 0)
                {
                    error = new IOException("Could not write serial port '" + devicePath + "' after " + requestedLength + " allocated-buffer bytes.");
                    return true;
                }

                completedBytes += (int)transferred;
                if (completedBytes == buffer.Length)
                {
                    break;
                }
            }

            size = completedBytes;
            return true;
        }

        /// <summary>
        /// The GCHandle is freed here if source creation fails; otherwise it is stored and freed by
        /// Finish. Context and both handlers are set before Activate, so no event arrives without
        /// them.
        /// </summary>
        private void StartBackgroundOperation()
        {
            var sourceType = isWrite ? DispatchNativeMethods.WriteSourceType : DispatchNativeMethods.ReadSourceType;
            var nextHandle = GCHandle.Alloc(this);
            var createdDispatchSource = DispatchNativeMethods.CreateSource(sourceType, (nuint)(uint)expectedDescriptor, nuint.Zero, expectedDispatchSource);
            if (createdDispatchSource == nint.Zero)
            {
                nextHandle.Free();
                throw new IOException("Could not create serial " + (isWrite ? "write" : "read") + " dispatch source for '" + devicePath + "'.");
            }

            handle = nextHandle;
            DispatchNativeMethods.SetContext(createdDispatchSource, GCHandle.ToIntPtr(nextHandle));
            DispatchNativeMethods.SetEventHandler(createdDispatchSource, OnBackgroundReadReady);
            DispatchNativeMethods.SetCancellationHandler(createdDispatchSource, OnBackgroundCancellationReady);
            DispatchNativeMethods.Activate(createdDispatchSource);

            // If cancellation was requested before backgroundHandler was published, the source is
            // cancelled here, so a request made during setup is not lost.
            lock (backgroundSync)
            {
                backgroundHandler = createdDispatchSource;
                if (cancellationRequested)
                {
                    DispatchNativeMethods.Cancel(createdDispatchSource);
                }
            }
        }

        /// <summary>
        /// May be called several times, from the token, after completion, or after a failure;
        /// Cancel is issued only while a handler is published, and Finish clears it so later calls
        /// do nothing.
        /// </summary>
        private void RequestBackgroundCancellation()
        {
            lock (backgroundSync)
            {
                cancellationRequested = true;
                if (backgroundHandler != nint.Zero)
                {
                    DispatchNativeMethods.Cancel(backgroundHandler);
                }
            }
        }

        /// <summary>
        /// Runs on each readiness event; a would-block leaves the source armed for the next event.
        /// Once an outcome is stored the source is cancelled, and the result reaches the awaiter
        /// only in Finish, after the cancellation handler runs.
        /// </summary>
        internal void DrainBackgroundReadReadiness()
        {
            if (completed)
            {
                return;
            }

            if (!TryInvokeNative(out var size, out var error))
            {
                return;
            }

            CompleteBackgroundOperation(size, error);
            RequestBackgroundCancellation();
        }

        /// <summary>
        /// Logs the exception, stores a wrapping IOException unless an outcome already exists, and
        /// cancels the source; a failure while doing so is only logged, since nothing may escape to
        /// native code.
        /// </summary>
        internal void FailBackgroundReadReadiness(string failureContext, Exception exception)
        {
            try
            {
                var breadcrumbMessage = (isWrite ? "write" : "read") + " on " + devicePath + ": " + exception.GetType().Name + ": " + exception.Message;
                Breadcrumbs.Drop("serial.shutdown", failureContext, breadcrumbMessage);
                if (!completed)
                {
                    var size = 0;
                    var dispatchCancelException = new IOException("Serial " + (isWrite ? "write" : "read") + " background completion failed for '" + devicePath + "'.", exception);
                    CompleteBackgroundOperation(size, dispatchCancelException);
                }
                RequestBackgroundCancellation();
            }
            catch (Exception cancelException)
            {
                Breadcrumbs.Drop(
                    "serial.shutdown",
                    "serial.operation.backgroundFailureCancelFailed",
                    devicePath + ": " + cancelException.GetType().Name + ": " + cancelException.Message);
            }
        }

        private void CompleteBackgroundOperation(int size, Exception? error)
        {
            completedSize = size;
            failure = error;
            completed = true;
        }

        /// <summary>
        /// Clearing backgroundHandler under the lock stops later cancellation requests from
        /// touching a source that is about to be released.
        /// </summary>
        internal void Finish()
        {
            try
            {
                nint handlerToCancel;
                lock (backgroundSync)
                {
                    handlerToCancel = backgroundHandler;
                    backgroundHandler = nint.Zero;
                }

                // With no stored outcome the source was cancelled before the transfer finished, so
                // a cancellation error is recorded.
                if (!completed)
                {
                    CompleteBackgroundOperation(0, CreateCancellationException(operationCancellation, owner.shutdownToken, isWrite, devicePath));
                }

                if (handlerToCancel != nint.Zero)
                {
                    DispatchNativeMethods.Release(handlerToCancel);
                }

                // ALLOC: Free only after the dispatch source cancellation handler runs.
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
                handle = default;
            }
            finally
            {
                // Registrations are disposed and EndOperation runs before the core completes, and
                // both happen even if releasing the source or freeing the handle throws.
                try
                {
                    DisposeCancellationRegistrations();
                }
                finally
                {
                    owner.EndOperation();
                }

                CompletePromise();
            }
        }

        /// <summary>
        /// Disposing a registration waits for its callback if that callback is running on another
        /// thread, so RequestBackgroundCancellation cannot run after this returns.
        /// </summary>
        private void DisposeCancellationRegistrations()
        {
            cancellationRegistration.Dispose();
            cancellationRegistration = default;

            linkedCancellation?.Dispose();
            linkedCancellation = null;
        }

        /// <summary>
        /// Delivers the outcome stored by CompleteBackgroundOperation: the failure if one was
        /// recorded, otherwise completedSize.
        /// </summary>
        private void CompletePromise()
        {
            if (!completed)
            {
                completion.SetException(new IOException("Serial " + (isWrite ? "write" : "read") + " operation did not drain for '" + devicePath + "'."));
            }
            else if (failure is not null)
            {
                completion.SetException(failure);
            }
            else
            {
                completion.SetResult(completedSize);
            }
        }

        /// <summary>
        /// A cancelled caller token takes precedence over shutdown; with neither cancelled the
        /// result is an IOException rather than OperationCanceledException.
        /// </summary>
        private static Exception CreateCancellationException(
            CancellationToken callerCancellation,
            CancellationToken shutdownCancellation,
            bool isWrite,
            string devicePath)
        {
            var direction = isWrite ? "write" : "read";
            if (callerCancellation.IsCancellationRequested)
            {
                return new OperationCanceledException("Serial " + direction + " operation was cancelled for '" + devicePath + "'.", callerCancellation);
            }

            if (shutdownCancellation.IsCancellationRequested)
            {
                return new OperationCanceledException("Serial " + direction + " operation was cancelled for '" + devicePath + "' because the transport is closing.", shutdownCancellation);
            }

            return new IOException("Serial " + direction + " operation was cancelled for '" + devicePath + "' without a cancellation request.");
        }

        /// <summary>
        /// These members forward to the core, which rejects any token other than the version
        /// captured at construction.
        /// </summary>
        public ValueTaskSourceStatus GetStatus(short token)
        {
            return completion.GetStatus(token);
        }

        public void OnCompleted(Action<object?> continuation, object? state, short token, ValueTaskSourceOnCompletedFlags flags)
        {
            completion.OnCompleted(continuation, state, token, flags);
        }

        public int GetResult(short token)
        {
            return completion.GetResult(token);
        }

        void IValueTaskSource.GetResult(short token)
        {
            _ = completion.GetResult(token);
        }
    }
}
