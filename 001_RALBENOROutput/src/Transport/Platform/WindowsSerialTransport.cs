/*
 * Drives a Windows serial device through overlapped Win32 I/O bound to the .NET thread pool.
 * OpenAsync moves an integer state from Closed through Opening to Open, opening the device
 * exclusively and setting its queues, line settings and timeouts. Each ReadAsync or WriteAsync
 * then builds a one-shot OverlappedIoSource that pins the buffer, issues the native call and
 * completes a ValueTask from the thread-pool completion callback. Every transfer and every
 * ResetAsync is counted in activeTransferCount. CloseAsync cancels pending I/O, waits for that
 * count to reach zero, and only then disposes the binding, the handle and the terminal
 * cancellation source; the state stays at Closing afterwards, so the instance cannot be opened
 * again.
 */
using System;
using System.Buffers;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using Microsoft.Win32.SafeHandles;
using RALBENOR.Output.Transport;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Output.Transport.Platform;

[SupportedOSPlatform("windows")]
public sealed partial class WindowsSerialTransport : IDeviceTransport, IAsyncDisposable
{
    /// <summary>
    /// With both read interval and multiplier at uint.MaxValue, a total constant above zero and
    /// below uint.MaxValue makes ReadFile return at once with any buffered bytes, or wait for the
    /// first byte up to this many milliseconds. A timed-out read completes with zero bytes, which
    /// the read loop below retries.
    /// </summary>
    private const uint ReadTotalTimeoutMilliseconds = uint.MaxValue - 1;

    /// <summary>
    /// Cancelled by CloseAsync; every transfer links to it, so closing aborts all pending reads and
    /// writes.
    /// </summary>
    private readonly CancellationTokenSource terminalCancellation = new();
    /// <summary>
    /// Captured once because reading Token from a disposed source throws, and CloseAsync disposes
    /// the source while completions may still read this token.
    /// </summary>
    private readonly CancellationToken terminalCancellationSnapshot;
    /// <summary>
    /// Held as an int so Interlocked can switch between TransportState values atomically.
    /// </summary>
    private int state = (int)TransportState.Closed;
    private SafeFileHandle? handle;
    private ThreadPoolBoundHandle? boundHandle;
    /// <summary>
    /// Raised by each transfer start and each reset, lowered when it finishes; CloseAsync waits for
    /// zero.
    /// </summary>
    private int activeTransferCount;
    /// <summary>
    /// Null until CloseAsync publishes it; LeaveTransfer completes it when the count drops to zero.
    /// </summary>
    private TaskCompletionSource? terminalTransferDrain;
    /// <summary>
    /// One cached delegate is passed to every native overlapped allocation instead of a new one per
    /// transfer.
    /// </summary>
    private static readonly unsafe IOCompletionCallback CompletionCallback = CompleteTransfer;

    public WindowsSerialTransport()
    {
        terminalCancellationSnapshot = terminalCancellation.Token;
    }

    public string DevicePath { get; private set; } = string.Empty;
    public bool IsOpen => Volatile.Read(ref state) == (int)TransportState.Open;

    /// <summary>
    /// Runs synchronously and returns a completed ValueTask. Only a Closed instance may open; on
    /// any failure the handles made so far are disposed and the state goes back to Closed, unless a
    /// close has already moved it on.
    /// </summary>
    public ValueTask OpenAsync(string devicePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrEmpty(devicePath);

        // Claiming Opening first means two concurrent opens cannot both create handles; the loser
        // is rejected with a message naming the current phase.
        if (Interlocked.CompareExchange(ref state, (int)TransportState.Opening, (int)TransportState.Closed) is not (int)TransportState.Closed)
        {
            throw new InvalidOperationException(OpenRejectedMessage());
        }

        // Recorded before the native call so error and rejection messages can name the device.
        DevicePath = devicePath;
        // Share mode 0 opens the port exclusively, and the overlapped flag is required both for
        // the thread-pool binding and for the asynchronous ReadFile and WriteFile calls.
        SafeFileHandle openedHandle = NativeMethods.CreateFileW(
            devicePath,
            NativeMethods.GenericRead | NativeMethods.GenericWrite,
            0,
            nint.Zero,
            NativeMethods.OpenExisting,
            NativeMethods.FileFlagOverlapped,
            nint.Zero);

        // GetLastPInvokeError is read before Dispose so no later call can overwrite the error
        // code.
        if (openedHandle.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            openedHandle.Dispose();
            ResetOpeningAfterOpenFailure();
            throw NewOperationFailure(error, devicePath, "open serial");
        }

        ThreadPoolBoundHandle boundStreamHandle;
        try
        {
            // Binding routes completions of every overlapped operation on this handle to
            // CompletionCallback on a pool thread. An ArgumentException here is rethrown as
            // IOException carrying the device path.
            boundStreamHandle = ThreadPoolBoundHandle.BindHandle(openedHandle);
        }
        catch (ArgumentException exception)
        {
            openedHandle.Dispose();
            ResetOpeningAfterOpenFailure();
            throw new IOException($"Failed to bind serial device '{devicePath}' to the .NET thread pool.", exception);
        }
        catch
        {
            openedHandle.Dispose();
            ResetOpeningAfterOpenFailure();
            throw;
        }

        try
        {
            // Queues first, then line settings, then timeouts; only the queue step can fail
            // without aborting the open.
            ConfigureQueues(openedHandle, devicePath);
            ConfigureSerial(openedHandle, devicePath);
            ConfigureTimeouts(openedHandle, devicePath);
        }
        catch
        {
            // The binding is disposed before the file handle it wraps, the same order CloseAsync
            // uses.
            boundStreamHandle.Dispose();
            openedHandle.Dispose();
            ResetOpeningAfterOpenFailure();
            throw;
        }

        // Fields are published before the state becomes Open, so any caller that sees Open in
        // PrepareTransfer also finds both handles.
        handle = openedHandle;
        boundHandle = boundStreamHandle;

        // Fails only if CloseAsync replaced Opening with Closing while the device was being set
        // up; the new handles are then released here instead of being left open.
        if (Interlocked.CompareExchange(ref state, (int)TransportState.Open, (int)TransportState.Opening) != (int)TransportState.Opening)
        {
            CleanupAfterRejectedOpen(openedHandle, boundStreamHandle);
            throw new InvalidOperationException($"Serial device '{devicePath}' was cancelled during opening.");
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Changes nothing if the state is no longer Opening, so a close that started meanwhile keeps
    /// its Closing state.
    /// </summary>
    private void ResetOpeningAfterOpenFailure()
    {
        Interlocked.CompareExchange(ref state, (int)TransportState.Closed, (int)TransportState.Opening);
    }

    /// <summary>
    /// Clears a field only if it still holds this open's object, then disposes both with failures
    /// logged instead of thrown, since an exception is already being raised to the caller.
    /// </summary>
    private void CleanupAfterRejectedOpen(SafeFileHandle stream, ThreadPoolBoundHandle boundStreamHandle)
    {
        Interlocked.CompareExchange(ref boundHandle, null, boundStreamHandle);
        Interlocked.CompareExchange(ref handle, null, stream);
        SafeClose(boundStreamHandle.Dispose, "dispose rejected-open serial thread-pool binding");
        SafeClose(stream.Dispose, "dispose rejected-open serial file handle");
    }

    private static void ConfigureSerial(SafeFileHandle handle, string path)
    {
        // The length field is filled before reading so the driver knows which structure size it is
        // given.
        var dcb = new NativeMethods.DcbExtlen
        {
            DCBlength = (uint)Marshal.SizeOf<NativeMethods.DcbExtlen>()
        };

        // Starting from the driver's current settings keeps every field not assigned below
        // unchanged.
        if (!NativeMethods.GetCommState(handle, ref dcb))
        {
            throw NewOperationFailure(Marshal.GetLastPInvokeError(), path, "read modem status");
        }

        // Written again so the length sent to SetCommState is this structure's size whatever
        // GetCommState left there.
        dcb.DCBlength = (uint)Marshal.SizeOf<NativeMethods.DcbExtlen>();
        // Result is 8 data bits, no parity, one stop bit, binary mode, with no hardware or
        // XON/XOFF flow control, no error-character replacement, no null stripping and no abort on
        // error.
        dcb.BaudRate = NativeMethods.UsbSypBaud;
        dcb.ByteSize = 8;
        dcb.Parity = NativeMethods.NoParity;
        dcb.StopBits = NativeMethods.OneStopBit;
        dcb.SetValue(NativeMethods.FlagBinary, 1, 1);
        dcb.SetValue(NativeMethods.FlagParity, 1, 0);
        dcb.SetValue(NativeMethods.FlagOutxCtsFlow, 1, 0);
        dcb.SetValue(NativeMethods.FlagOutxDsrFlow, 1, 0);
        dcb.SetValue(NativeMethods.FlagDsrSensitivity, 1, 0);
        dcb.SetValue(NativeMethods.FlagOutx, 1, 0);
        dcb.SetValue(NativeMethods.FlagInx, 1, 0);
        dcb.SetValue(NativeMethods.FlagErrorChar, 1, 0);
        dcb.SetValue(NativeMethods.FlagNull, 1, 0);
        dcb.SetValue(NativeMethods.FlagAbortOnError, 1, 0);
        // DTR and RTS are two-bit fields, hence the mask 3; value 1 raises each line and holds it
        // for as long as the port is open.
        dcb.SetValue(NativeMethods.FlagDtrControl, 3, 1);
        dcb.SetValue(NativeMethods.FlagRtsControl, 3, 1);

        if (!NativeMethods.SetCommState(handle, ref dcb))
        {
            throw NewOperationFailure(Marshal.GetLastPInvokeError(), path, "configure UART");
        }
    }

    /// <summary>
    /// A failure here is only logged, leaving the driver's own queue sizes in place and letting the
    /// open continue.
    /// </summary>
    private static void ConfigureQueues(SafeFileHandle handle, string path)
    {
        if (!NativeMethods.SetupComm(handle, InputQueueSize, OutputQueueSize))
        {
            string category = "serial";
            string operation = "configure queues";
            Breadcrumbs.Drop(
                category,
                operation,
                $"{path} could not set queue sizes during configure: Win32={Marshal.GetLastPInvokeError()}");
        }
    }

    /// <summary>
    /// Reads return as soon as data is available or after the long total timeout; a write of any
    /// length is bounded by WriteTotalTimeoutMilliseconds alone because its multiplier is 0.
    /// </summary>
    private static void ConfigureTimeouts(SafeFileHandle handle, string path)
    {
        var timeouts = new NativeMethods.CommTimeouts
        {
            ReadIntervalTimeout = uint.MaxValue,
            ReadTotalTimeoutMultiplier = uint.MaxValue,
            ReadTotalTimeoutConstant = ReadTotalTimeoutMilliseconds,
            WriteTotalTimeoutMultiplier = 0,
            WriteTotalTimeoutConstant = WriteTotalTimeoutMilliseconds
        };

        // If the write timeout expires, the write completes successfully with fewer bytes, which
        // Complete reports as an IOException.
        if (!NativeMethods.SetCommTimeouts(handle, ref timeouts))
        {
            throw NewOperationFailure(Marshal.GetLastPInvokeError(), path, "configure timeouts");
        }
    }

    /// <summary>
    /// Each call creates its own OverlappedIoSource; the task fails if fewer than all bytes were
    /// written.
    /// </summary>
    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return PrepareTransfer(forWrite: true).WriteAsync(data, cancellationToken);
    }
    /// <summary>
    /// Never completes with zero: a timed-out read with no data is reissued until at least one byte
    /// arrives, the token is cancelled or the transport closes.
    /// </summary>
    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValueTask<int> first = PrepareTransfer(forWrite: false).ReadAsync(buffer, cancellationToken);
        // Fast path: when the first read has already finished with data, the count is returned
        // without an async state machine.
        if (first.IsCompletedSuccessfully)
        {
            int count = first.Result;
            // Zero means the read timeout elapsed with nothing received, so the loop takes over.
            return count > 0 ? new ValueTask<int>(count) : ReadContinuousAsync(buffer, cancellationToken);
        }
        return ReadAwaitedAsync(first, buffer, cancellationToken);
    }

    /// <summary>
    /// Slow path for a first read that is still pending; it awaits the read, then falls back to the
    /// loop on a zero count.
    /// </summary>
    private async ValueTask<int> ReadAwaitedAsync(ValueTask<int> first, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        int count = await first.ConfigureAwait(false);
        return count > 0 ? count : await ReadContinuousAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each round makes a new single-use source, because an OverlappedIoSource completes only once.
    /// </summary>
    private async ValueTask<int> ReadContinuousAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int count = await PrepareTransfer(forWrite: false).ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (count > 0)
            {
                return count;
            }
        }
    }
    /// <summary>
    /// Runs synchronously, but it counts as a transfer so that CloseAsync cannot dispose the handle
    /// while the native calls below use it.
    /// </summary>
    public ValueTask ResetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Counted before the state check, so either this check sees a non-Open state or CloseAsync
        // sees the count and waits.
        EnterTransfer();
        try
        {
            SafeFileHandle? stream = handle;
            if (Volatile.Read(ref state) != (int)TransportState.Open || stream is null || stream.IsClosed)
            {
                throw new InvalidOperationException(RejectedStateMessage("Reset"));
            }

            // Takes the line out of a break condition so transmission can resume.
            if (!NativeMethods.EscapeCommFunction(stream, NativeMethods.ClrBreak))
            {
                throw NewOperationFailure(Marshal.GetLastPInvokeError(), DevicePath, "clear break");
            }

            // Clearing the device error flags lets reads and writes proceed after a line error;
            // the error and status details are discarded.
            if (!NativeMethods.ClearCommError(stream, out _, out _))
            {
                throw NewOperationFailure(Marshal.GetLastPInvokeError(), DevicePath, "clear communication state");
            }

            return ValueTask.CompletedTask;
        }
        finally
        {
            LeaveTransfer();
        }
    }

    /// <summary>
    /// A second call returns at once without waiting for the first close to finish. Teardown order
    /// is cancel, drain, then dispose, so no completion can touch a freed binding or handle.
    /// </summary>
    public async ValueTask CloseAsync()
    {
        // Exchange rather than a compare lets close start from any state, including Opening, which
        // makes a concurrent OpenAsync clean up its own handles.
        if (Interlocked.Exchange(ref state, (int)TransportState.Closing) == (int)TransportState.Closing)
        {
            return;
        }

        try
        {
            // Fires every linked per-transfer token, whose callbacks cancel their own pending
            // operations.
            terminalCancellation.Cancel();
        }
        catch (Exception exception)
        {
            Breadcrumbs.Drop("serial", "teardown cancel failed",
                $"{DevicePath}: {exception.GetType().Name}: {exception.Message}");
        }

        SafeFileHandle? closingHandle = handle;
        if (closingHandle is not null)
        {
            // Passing no overlapped cancels all outstanding I/O on the handle, from any thread.
            CancelPendingIo(closingHandle);
        }

        // Asynchronous continuations keep the rest of this close from running inline on the
        // completion thread that reaches zero inside LeaveTransfer.
        TaskCompletionSource drainCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Volatile.Write(ref terminalTransferDrain, drainCompletion);
        // The full fence orders publishing the drain source before reading the count, so either
        // LeaveTransfer sees the source or this read sees zero; if both happen, the second
        // TrySetResult does nothing.
        Interlocked.MemoryBarrier();

        // For example, with two reads pending the count is 2; the first completion lowers it to 1,
        // the second to 0 and sets the result, which resumes this method.
        int drainInitialCount = Volatile.Read(ref activeTransferCount);
        if (drainInitialCount == 0)
        {
            drainCompletion.TrySetResult();
        }
        else
        {
            Breadcrumbs.Drop("serial", "teardown waiting for transfers",
                $"{DevicePath}: {drainInitialCount} active transfer(s) still draining at close");
        }

        await drainCompletion.Task.ConfigureAwait(false);

        if (drainInitialCount != 0)
        {
            Breadcrumbs.Drop("serial", "teardown transfers drained", DevicePath);
        }

        // The binding goes before the handle, and each step is guarded so that one failure does
        // not skip the rest.
        SafeClose(() => boundHandle?.Dispose(), "dispose serial thread-pool binding");
        boundHandle = null;
        SafeClose(() => closingHandle?.Dispose(), "dispose serial file handle");
        handle = null;
        SafeClose(terminalCancellation.Dispose, "dispose serial terminal cancellation");
    }

    /// <summary>
    /// Disposal is closing; repeated disposal returns at once through the Closing check.
    /// </summary>
    public ValueTask DisposeAsync() => CloseAsync();

    /// <summary>
    /// Logs a failing teardown step instead of throwing, so later steps still run.
    /// </summary>
    private void SafeClose(Action action, string step)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Breadcrumbs.Drop("serial", "teardown step failed",
                $"{step} failed on {DevicePath}: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Errors are logged, never thrown, because this runs during teardown.
    /// </summary>
    private unsafe void CancelPendingIo(SafeFileHandle stream)
    {
        if (stream.IsInvalid || stream.IsClosed)
        {
            return;
        }

        try
        {
            // Returns false with ERROR_NOT_FOUND when nothing is pending, which is expected and
            // not logged.
            if (NativeMethods.CancelIoEx(stream, null))
            {
                return;
            }

            int error = Marshal.GetLastPInvokeError();
            if (error is not NativeMethods.ErrorNotFound)
            {
                Breadcrumbs.Drop("serial", "teardown cancel failed",
                    $"{DevicePath} CancelIoEx during teardown failed: Win32={error}");
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Paired with LeaveTransfer; every increment must be matched once or CloseAsync never
    /// finishes.
    /// </summary>
    private void EnterTransfer()
    {
        Interlocked.Increment(ref activeTransferCount);
    }

    private void LeaveTransfer()
    {
        if (Interlocked.Decrement(ref activeTransferCount) is 0)
        {
            // Reaching zero before any close has started finds no drain source, which is fine:
            // CloseAsync then reads zero itself.
            Volatile.Read(ref terminalTransferDrain)?.TrySetResult();
        }
    }

    /// <summary>
    /// Takes both handles at this moment into the source, so the operation keeps using them even
    /// after CloseAsync clears the fields.
    /// </summary>
    private OverlappedIoSource PrepareTransfer(bool forWrite)
    {
        if (Volatile.Read(ref state) is (int)TransportState.Open
            && boundHandle is ThreadPoolBoundHandle preparedBoundHandle
            && handle is SafeFileHandle preparedHandle)
        {
            return new OverlappedIoSource(this, preparedBoundHandle, preparedHandle, DevicePath, forWrite);
        }

        throw new InvalidOperationException(RejectedStateMessage(forWrite ? "Write" : "Read"));
    }

    /// <summary>
    /// The state is read again here, so it can differ from the value that caused the rejection; the
    /// default arm covers Open and any other value.
    /// </summary>
    private string RejectedStateMessage(string operation)
    {
        string portDescription = DevicePath.Length is 0 ? "(path not recorded)" : $"'{DevicePath}'";
        string phase = Volatile.Read(ref state) switch
        {
            (int)TransportState.Closed => "closed",
            (int)TransportState.Opening => "still opening",
            (int)TransportState.Closing => "closing",
            _ => "no longer open"
        };

        return $"Serial transport cannot start {operation}: device {portDescription} is {phase}.";
    }

    /// <summary>
    /// The default arm covers Closed, seen only if the state changed again after the failed claim.
    /// </summary>
    private string OpenRejectedMessage()
    {
        string phase = Volatile.Read(ref state) switch
        {
            (int)TransportState.Opening => "still opening",
            (int)TransportState.Open => "already open",
            (int)TransportState.Closing => "closing",
            _ => "in an unexpected state"
        };
        string portDescription = DevicePath.Length is 0 ? "(path not recorded)" : $"'{DevicePath}'";

        return $"Serial transport could not be opened: it is {phase} for device {portDescription}.";
    }

    /// <summary>
    /// Win32Exception supplies the system message text for the error code and stays attached as the
    /// inner exception.
    /// </summary>
    private static IOException NewOperationFailure(int errorCode, string devicePath, string operation)
    {
        var win32 = new Win32Exception(errorCode);
        string port = string.IsNullOrEmpty(devicePath) ? "(path not recorded)" : $"'{devicePath}'";
        return new IOException($"Serial {operation} on device {port} failed: {win32.Message} (Win32 error {errorCode}).", win32);
    }

    /// <summary>
    /// Runs on a pool thread for every overlapped operation that did not fail synchronously,
    /// including one that completed synchronously, since the handle is bound to the thread pool.
    /// </summary>
    private static unsafe void CompleteTransfer(uint errorCode, uint count, NativeOverlapped* nativeOverlapped)
    {
        // The state object is the OverlappedIoSource passed when the native overlapped was
        // allocated.
        var source = (OverlappedIoSource)ThreadPoolBoundHandle.GetNativeOverlappedState(nativeOverlapped)!;
        ulong outcome = OverlappedIoSource.PackOutcome(errorCode, count);
        // Whichever of the starting thread and this callback arrives second completes the operation.
        if (Interlocked.Exchange(ref source.completionOutcome, outcome) != 0)
        {
            source.CompleteTransfer(errorCode, count);
        }
    }

    /// <summary>
    /// One instance per transfer: it owns the pinned buffer, native overlapped, cancellation
    /// registration and linked token source from Start until completion, then backs exactly one
    /// ValueTask.
    /// </summary>
    private sealed unsafe class OverlappedIoSource : IValueTaskSource<int>, IValueTaskSource
    {
        private readonly WindowsSerialTransport instance;
        private readonly ThreadPoolBoundHandle eventSource;
        private readonly SafeFileHandle boundHandle;
        private readonly string devicePath;
        private readonly bool isWrite;
        /// <summary>
        /// The core is never reset, so the version taken at construction stays valid for the single
        /// ValueTask handed out.
        /// </summary>
        private readonly short operationVersion;
        /// <summary>
        /// 0 means neither side has arrived, 1 means Start has finished, and any value with bit 63
        /// set is an outcome packed by the callback.
        /// </summary>
        internal ulong completionOutcome;
        /// <summary>
        /// A mutable struct kept in a non-readonly field so calls on it change this instance's
        /// state rather than a copy.
        /// </summary>
        private ManualResetValueTaskSourceCore<int> operation;
        private NativeOverlapped* nativeOverlapped;
        private System.Buffers.MemoryHandle pinnedMemory;
        private CancellationTokenRegistration cancellation;
        private CancellationTokenSource? linkedCancellation;
        private CancellationToken observedCancellation;
        private int requestedLength;

        internal OverlappedIoSource(
            WindowsSerialTransport instance,
            ThreadPoolBoundHandle eventSource,
            SafeFileHandle boundHandle,
            string devicePath,
            bool isWrite)
        {
            this.instance = instance;
            this.eventSource = eventSource;
            this.boundHandle = boundHandle;
            this.devicePath = devicePath;
            this.isWrite = isWrite;
            // Awaiting code then never runs inline on the completion thread inside SetResult or
            // SetException.
            operation.RunContinuationsAsynchronously = true;
            operationVersion = operation.Version;
        }

        /// <summary>
        /// Bit 63 keeps the value nonzero even for error 0 and count 0. For example, error 0 and
        /// count 5 pack to 0x8000000500000000, which ReleaseStartOwnership unpacks to error 0 and
        /// count 5.
        /// </summary>
        internal static ulong PackOutcome(uint errorCode, uint count)
        {
            return 1UL << 63 | (ulong)count << 32 | errorCode;
        }

        /// <summary>
        /// Both entry points return a task backed by this source; any failure before the native
        /// call completes throws from Start instead.
        /// </summary>
        internal ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            Start(buffer, cancellationToken);
            return new ValueTask<int>(this, operationVersion);
        }

        internal ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
        {
            Start(buffer, cancellationToken);
            return new ValueTask(this, operationVersion);
        }

        /// <summary>
        /// On success or pending I/O the operation's resources pass to the completion path; on any
        /// other outcome they are freed here and the transfer is uncounted before the exception
        /// leaves.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000", Justification = "The overlapped source deliberately owns the linked cancellation until the native operation releases this state.")]
        private void Start(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
        {
            bool ownershipTransferred = false;
            // Counted before the open check so a concurrent CloseAsync either sees this transfer
            // or this check sees the closing state.
            instance.EnterTransfer();
            try
            {
                // Checks again because the state may have changed since PrepareTransfer.
                if (!instance.IsOpen)
                {
                    throw new InvalidOperationException(instance.RejectedStateMessage(isWrite ? "Write" : "Read"));
                }

                requestedLength = buffer.Length;
                observedCancellation = cancellationToken;
                CancellationToken operationCancellation;
                // A linked source is created only when the caller's token can be cancelled;
                // otherwise the terminal token alone is enough, and nothing extra needs disposing.
                if (cancellationToken.CanBeCanceled)
                {
                    linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        instance.terminalCancellationSnapshot);
                    operationCancellation = linkedCancellation.Token;
                }
                else
                {
                    operationCancellation = instance.terminalCancellationSnapshot;
                }

                // The buffer must stay pinned until the completion callback, because the kernel
                // reads or writes it after this method returns.
                pinnedMemory = buffer.Pin();
                // The Unsafe variant does not carry the execution context into the callback, and
                // the pinning is left to the memory handle.
                nativeOverlapped = eventSource.UnsafeAllocateNativeOverlapped(CompletionCallback, this, null);

                bool completedSynchronously = isWrite
                    ? NativeMethods.WriteFile(boundHandle, (byte*)pinnedMemory.Pointer, (uint)buffer.Length, nint.Zero, nativeOverlapped)
                    : NativeMethods.ReadFile(boundHandle, (byte*)pinnedMemory.Pointer, (uint)buffer.Length, nint.Zero, nativeOverlapped);
                // A synchronous success still queues a completion to the pool, so the result is
                // delivered through the same handshake as pending I/O.
                if (completedSynchronously)
                {
                    ownershipTransferred = true;
                    return;
                }

                // Read immediately after the native call so no later call can overwrite it.
                int error = Marshal.GetLastPInvokeError();
                if (error is NativeMethods.ErrorIoPending)
                {
                    ownershipTransferred = true;
                    RegisterCancellation(operationCancellation);
                    return;
                }
                // An abort before the operation was queued is turned into a cancellation or
                // IOException, whichever NewOperationCancellation picks.
                if (error is NativeMethods.ErrorOperationAborted)
                {
                    throw NewOperationCancellation(cancellationToken, instance.terminalCancellationSnapshot, isWrite, devicePath);
                }

                throw NewOperationFailure(error, devicePath, isWrite ? "write" : "read");
            }
            finally
            {
                // When ownership moved on, the completion path owns cleanup; otherwise no
                // completion will arrive, so the overlapped and pin are freed here.
                if (ownershipTransferred)
                {
                    ReleaseStartOwnership();
                }
                else
                {
                    // The nested finally uncounts the transfer even if freeing the handles throws.
                    try
                    {
                        DisposeOperationHandles();
                    }
                    finally
                    {
                        instance.LeaveTransfer();
                    }
                }
            }
        }

        /// <summary>
        /// Completes the handshake with the callback: whichever arrives second runs
        /// CompleteTransfer, so cleanup never starts before Start has stored the cancellation
        /// registration.
        /// </summary>
        private void ReleaseStartOwnership()
        {
            // A nonzero value can only be an outcome packed by the callback, which arrived first
            // and left completion to this thread.
            ulong outcome = Interlocked.Exchange(ref completionOutcome, 1UL);
            if (outcome != 0)
            {
                // The low 32 bits carry the error; bits 32 to 62 carry the count once the marker
                // bit 63 is masked off.
                CompleteTransfer((uint)outcome, (uint)(outcome >> 32) & 0x7FFFFFFFu);
            }
        }

        /// <summary>
        /// Runs exactly once per operation, from either the callback or ReleaseStartOwnership.
        /// </summary>
        internal unsafe void CompleteTransfer(uint errorCode, uint count)
        {
            // Values are captured before the handles are freed and the transfer is uncounted,
            // which may let CloseAsync proceed.
            CancellationToken cancellationAtCompletion = observedCancellation;
            CancellationToken terminalAtCompletion = instance.terminalCancellationSnapshot;
            int requested = requestedLength;

            // Native resources are freed and the transfer uncounted before the result is
            // published, so a resumed awaiter finds this operation fully released.
            try
            {
                DisposeOperationHandles();
            }
            finally
            {
                instance.LeaveTransfer();
            }

            Complete(errorCode, count, cancellationAtCompletion, terminalAtCompletion, requested);
        }

        /// <summary>
        /// A read may succeed with any count, including 0 after a timeout; a write must report
        /// exactly the requested length.
        /// </summary>
        private void Complete(uint errorCode, uint count, CancellationToken cancellationAtCompletion, CancellationToken terminalAtCompletion, int requested)
        {
            if (errorCode is 0)
            {
                // A short write with success means the write timeout expired, for example 10 of 64
                // bytes sent before it ran out.
                if (isWrite && count != requested)
                {
                    operation.SetException(new IOException(
                        $"Serial write on device '{devicePath}' returned success with an incomplete count ({count}/{requested}); " +
                        $"the write timeout is {WriteTotalTimeoutMilliseconds} ms."));
                    return;
                }

                operation.SetResult((int)count);
                return;
            }

            // Aborted operations are classified by which token was cancelled, not reported as a
            // plain device error.
            if (errorCode is NativeMethods.ErrorOperationAborted)
            {
                operation.SetException(NewOperationCancellation(
                    cancellationAtCompletion,
                    terminalAtCompletion,
                    isWrite,
                    devicePath));
                return;
            }

            operation.SetException(NewOperationFailure(
                (int)errorCode,
                devicePath,
                isWrite ? "write" : "read"));
        }

        /// <summary>
        /// The caller's token wins when both were cancelled; an abort with neither cancelled
        /// becomes an IOException, not a cancellation.
        /// </summary>
        private static Exception NewOperationCancellation(
            CancellationToken cancellation,
            CancellationToken terminalCancellation,
            bool isWrite,
            string devicePath)
        {
            string operation = isWrite ? "write" : "read";
            if (cancellation.IsCancellationRequested)
            {
                return new OperationCanceledException($"Serial {operation} on device '{devicePath}' was cancelled by the caller.", cancellation);
            }
            if (terminalCancellation.IsCancellationRequested)
            {
                return new OperationCanceledException($"Serial {operation} on device '{devicePath}' was cancelled because its transport instance closed.", terminalCancellation);
            }
            return new IOException($"Serial {operation} on device '{devicePath}' was aborted by Windows before the caller or transport cancelled it.");
        }

        /// <summary>
        /// Reached only for pending I/O; a token already cancelled runs the callback at once during
        /// registration, before completion can free the overlapped.
        /// </summary>
        private void RegisterCancellation(CancellationToken cancellationToken)
        {
            // The terminal token can always be cancelled, so this return is only a guard.
            if (!cancellationToken.CanBeCanceled)
            {
                return;
            }

            try
            {
                // UnsafeRegister skips capturing the execution context; the static lambda receives
                // this instance as state instead of capturing it.
                cancellation = cancellationToken.UnsafeRegister(static owner => ((OverlappedIoSource)owner!).CancelIfObjectStillValid(), this);
            }
            catch (Exception exception)
            {
                Breadcrumbs.Drop(
                    "serial",
                    "cancellation registration failed",
                    $"{(isWrite ? "Write" : "Read")} on device {devicePath}: {exception.GetType().Name}: {exception.Message}");
                // Without a registration, an already-cancelled token is still honoured by
                // cancelling directly.
                if (cancellationToken.IsCancellationRequested)
                {
                    CancelIfObjectStillValid();
                }
            }
        }

        /// <summary>
        /// Cancels only this operation's I/O, by passing its own overlapped.
        /// </summary>
        private void CancelIfObjectStillValid()
        {
            NativeOverlapped* nativeOverlapped = this.nativeOverlapped;
            SafeFileHandle stream = boundHandle;
            // A null overlapped means completion has already freed it, so there is nothing left to
            // cancel.
            if (nativeOverlapped == null || stream.IsInvalid || stream.IsClosed)
            {
                return;
            }

            try
            {
                // Windows can legitimately complete an overlapped I/O between
                // the ordinary cancellation observation and this call. The
                // documented native-layer condition is ERROR_NOT_FOUND, and the
                // callback remains the sole completion path.
                if (NativeMethods.CancelIoEx(stream, nativeOverlapped))
                {
                    return;
                }

                int error = Marshal.GetLastPInvokeError();
                if (error is NativeMethods.ErrorNotFound)
                {
                    return;
                }
                Breadcrumbs.Drop("serial", "cancellation failed",
                    $"{(isWrite ? "Write" : "Read")} cancellation on device {devicePath} failed: Win32={error}");
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Each field is reset to its default after release, so a repeated call does nothing.
        /// </summary>
        private unsafe void DisposeOperationHandles()
        {
            // Disposing the registration first waits for any running cancellation callback, so the
            // overlapped is not freed while CancelIoEx might still use it.
            cancellation.Dispose();
            cancellation = default;
            linkedCancellation?.Dispose();
            linkedCancellation = null;
            pinnedMemory.Dispose();
            pinnedMemory = default;
            // The overlapped is freed last, after its buffer is unpinned, and only once.
            if (nativeOverlapped != null)
            {
                eventSource.FreeNativeOverlapped(nativeOverlapped);
                nativeOverlapped = null;
            }
        }

        /// <summary>
        /// All IValueTaskSource members defer to the core, which checks that the token matches its
        /// version.
        /// </summary>
        public ValueTaskSourceStatus GetStatus(short token) => operation.GetStatus(token);
        public void OnCompleted(Action<object?> continuation, object? state, short token, ValueTaskSourceOnCompletedFlags flags)
            => operation.OnCompleted(continuation, state, token, flags);
        public int GetResult(short token) => operation.GetResult(token);
        void IValueTaskSource.GetResult(short token) => operation.GetResult(token);
    }
}
