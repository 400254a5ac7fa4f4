using System.Buffers;
using System.Reflection;
using System.Runtime.InteropServices;
using CommunityToolkit.Diagnostics;

using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices;

using DORMEREL.Devices;

namespace RALBENOR.Output.FtdiInterop;

/// <summary>
/// Provides an FTDI D2XX implementation of <see cref="IConnectedDevice"/> for high-performance
/// (async-native), DORMEREL endpoints
/// <br/>
/// Instances own unmanaged FTD2XX resources; call <see cref="DisposeAsync"/> to close the endpoint,
/// stop the receive pump, and dispose associated resources. Lifecycle operations are serialized internally.
/// </summary>
internal sealed class Ftd2xxNetDevice : IConnectedDevice, IAsyncDisposable
{
    #region Private Fields

    /// <summary>
    /// Serializes connect/close/dispose state transitions for this unmanaged resource wrapper.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);

    /// <summary>
    /// Cancels the connection-owned read pump when this object is disposed.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();

    /// <summary>
    /// Cancels the current read pump when transport lifecycle changes (reconnect/close).
    /// Only accessed while _lifecycleGate is held.
    /// </summary>
    private CancellationTokenSource? _connectionCts;

    /// <summary>
    /// The background read pump task for the current connection.
    /// Only accessed while _lifecycleGate is held.
    /// </summary>
    private Task? _readPump;

    /// <summary>
    /// The D2XX wrapper instance. Volatile because the read pump thread reads it
    /// while the lifecycle thread writes it (during close/reconnect).
    /// </summary>
    private volatile IFtdi2xxWrapper? _ftdi;

    /// <summary>
    /// Retains an optional traffic logger for diagnostic hooks.
    /// </summary>
    private volatile IOutputDeviceLogger? _deviceInteropLogger;

    /// <summary>
    /// 0 until disposed; then 1
    /// </summary>
    private int _disposedFlag;

    /// <summary>
    /// Most recently created FTD2XX wrapper.
    /// </summary>
    private static IFtdi2xxWrapper? _wrapper;

    #endregion

    #region Properties

    /// <summary>
    /// Delay between read attempts before checking the transport for buffered data.
    /// </summary>
    public TimeSpan DataReadDelay { get; } = TimeSpan.FromMilliseconds(AppConstraints.MinOfUpdateMscOrMin);

    /// <summary>
    /// Time/delay provider used by the read pump.
    /// </summary>
    private ITimingProvider TimingProvider { get; }

    /// <summary>
    /// Device endpoint descriptor containing the endpoint identifier and serial number used for opening and reconnection.
    /// </summary>
    private IDeviceEndpointDescription Endpoint { get; }

    /// <summary>
    /// Emulation logger used for operational and diagnostic messages from the device implementation.
    /// </summary>
    private IRalbenorLogger Logger { get; }

    /// <inheritdoc/>
    public IOutputDeviceLogger? DeviceInteropLogger
    {
        get => _deviceInteropLogger;
        set
        {
            _deviceInteropLogger = value;
            // The message buffer is given the same logger, so both the send path and the receive
            // path log through one instance.
            IncomedMessages.ChangeLogger(value);
        }
    }

    /// <inheritdoc/>
    public IMessageBuffer IncomedMessages { get; }

    /// <summary>
    /// True if the current FTDI handle's port open.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            var ftdi = _ftdi;
            // The field is read into a local once, so the null check and IsOpen apply to the same
            // wrapper even while a close clears the field.
            return !IsDisposed && ftdi is not null && ftdi.IsOpen;
        }
    }

    /// <summary>
    /// True once <see cref="DisposeAsync"/> has completed/observed disposal.
    /// </summary>
    private bool IsDisposed => Volatile.Read(in _disposedFlag) > 0;

    #endregion

    #region ctor

    /// <summary>
    /// Initializes a new instance of the <see cref="Ftd2xxNetDevice"/> class.
    /// </summary>
    /// <param name="messageBuffer">Optional buffer for incoming messages; if not provided a new one is created.</param>
    /// <param name="timingProvider">Optional timing provider for read pump delays; if not provided a new one is created.</param>
    public Ftd2xxNetDevice(IDeviceEndpointDescription endpoint,
                           IRalbenorLogger logger,
                           IMessageBuffer? messageBuffer = null,
                           ITimingProvider? timingProvider = null)
    {
        Guard.IsNotNull(endpoint);
        Guard.IsNotNull(logger);

        Endpoint = endpoint;
        Logger = logger;
        IncomedMessages = messageBuffer ?? new MessageBuffer($"Buffer of messages for {endpoint.Endpoint}");
        TimingProvider = timingProvider ?? new TimingProvider();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Sends data asynchronously by writing the provided bytes to the connected FTDI transport
    /// and optionally notifying the configured logger before sending.
    /// </summary>
    /// <param name="data">The bytes to send.</param>
    /// <param name="cancellationToken">A token to observe for cancellation.</param>
    /// <returns>A completed <see cref="ValueTask"/> on successful send; faulted with <see cref="InvalidOperationException"/>, <see cref="IOException"/>, or <see cref="OperationCanceledException"/> when applicable.</returns>
    public ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(IsDisposed, this);

        // The logged payload is always a copy, taken before the connection check, so a send that
        // later fails is still logged.
        _deviceInteropLogger?.LogSend(Endpoint.Endpoint, data.ToArray());

        var ftdi = _ftdi;
        if (ftdi is null || !ftdi.IsOpen) throw new InvalidOperationException($"FTDI device '{Endpoint.Endpoint}' is not connected.");

        // FTD2XX_NET wants a byte[] (not ReadOnlyMemory<byte>), so we need a contiguous writable buffer.
        // Allocate new copy if the supplied data is not backed by an array.
        var writeBuffer = AsWritableArray(data);

        var bytesWritten = (uint)0;
        // Write is a synchronous call, and the method returns a completed ValueTask. The token is
        // checked only on entry.
        var result = ftdi.Write(writeBuffer, data.Length, ref bytesWritten);
        if (result != Ftdi2xxWrapper.FT_STATUS.FT_OK)
        {
            throw new IOException($"FTDI write failed: required {data.Length} byte(s) for device '{Endpoint.Endpoint}' with status {result}");
        }

        // FT_Write may accept fewer bytes than we wrote (due to internal buffering / time limits).
        // For this layer we choose to treat partial writes as an error so callers don't silently lose bytes.
        if (bytesWritten != data.Length)
        {
            throw new IOException($"FTDI write did not complete for device '{Endpoint.Endpoint}': wrote {bytesWritten}/{data.Length} byte(s).");
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Opens the FTDI device, configures the serial parameters and starts the background receive pump.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token that can cancel the connect operation. Cancellation begins at the first observation after the wait is entered, and the caller receives OperationCanceledException.</param>
    /// <returns>A ValueTask that completes when the device has been opened, configured, and the read pump has been started. Exceptions from lifecycle operations are captured inside the ValueTask.</returns>
    /// <exception cref="ObjectDisposedException">Thrown as the ValueTask if the object has been disposed.</exception>
    /// <exception cref="OperationCanceledException">Returned as the ValueTask representing cancellation if the operation is canceled.</exception>
    public async ValueTask ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(IsDisposed, this);

        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);

            // If we're already open, don't thrash the port; keep the current connection.
            var existing = _ftdi;
            // An open handle is kept as it is. A handle that exists but is closed falls through
            // and is replaced by a newly created wrapper.
            if (existing is not null && existing.IsOpen)
            {
                return;
            }

            // Stop any prior pump before re-opening.
            await StopReadPumpAsync().ConfigureAwait(false);

            // This is checked again after the possibly long wait for the old pump, before any new
            // handle is opened.
            cancellationToken.ThrowIfCancellationRequested();

            var ftdi = CreateFtdi2xxWrapper(TimingProvider, Logger);
            // This is assigned before OpenAndConfigure, so if opening throws, _ftdi holds an
            // unopened wrapper and IsConnected reports false. A later connect then replaces it.
            _ftdi = ftdi;            

            try
            {
                OpenAndConfigure(ftdi, Endpoint.Endpoint);
            }
            catch
            {
                ftdi.Close();
                throw;
            }

            // The connection source is linked to the lifetime source, so disposal stops the pump
            // even without a separate close.
            _connectionCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            var pumpToken = _connectionCts.Token;
            // The pump receives this wrapper explicitly rather than reading _ftdi, so clearing
            // _ftdi during close cannot hand it a null mid-loop.
            _readPump = Task.Run(() => RunReadPumpAsync(ftdi, pumpToken), CancellationToken.None);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Closes the device connection unless the device has already been disposed.
    /// </summary>
    public async ValueTask CloseAsync()
    {
        // Closing after disposal does nothing. Disposal has already closed the handle.
        if (IsDisposed) return;

        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await CloseCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Stops the read pump and closes the FTDI handle.
    /// </summary>
    private async Task CloseCoreAsync()
    {
        // 1) Stop the pump first so we don't have a reader thread touching the handle mid-close.
        await StopReadPumpAsync().ConfigureAwait(false);

        // 2) Close the underlying FTDI handle.
        var ftdi = _ftdi;
        // sever connection to host device when stopped executing
        _ftdi = null;

        if (ftdi is not null)
        {
            var close = ftdi.Close();
            // A bad close status is only logged, so close and dispose still finish when the device
            // reports an error.
            if (close != Ftdi2xxWrapper.FT_STATUS.FT_OK)
            {
                Logger.LogInfo($"FTDI close for device '{Endpoint.Endpoint}' returned {close}");
            }
        }
    }

    /// <summary>
    /// Performs an ordered disposal that cancels ongoing operations, stops the read pump, closes resources, and releases gates.
    /// Exceptions from the teardown steps are logged and not rethrown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first caller gets past this exchange. Later or concurrent calls return at once,
        // so the token source is never cancelled or disposed twice.
        if (Interlocked.Exchange(ref _disposedFlag, 1) != 0) return;

        try
        {
            // Cancelling the lifetime source first also cancels every linked connection source, so
            // a running pump begins to exit before the gate is awaited.
            _lifetimeCts.Cancel();
        }
        catch (Exception e)
        {
            Logger.LogException(e);
        }

        // Waiting on the gate means disposal cannot overlap a connect or close that is already in
        // progress, and the handle is closed only after that operation has finished.
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await CloseCoreAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Don't let disposal explode; log and continue.
            Logger.LogException(e);
        }
        finally
        {
            // This runs after the close, so no linked connection source created from this token is
            // still in use when it is disposed.
            _lifetimeCts.Dispose();
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Stops the read pump by cancelling its token (if any), awaiting its completion (if any), and disposing the cancellation source if created.
    /// </summary>
    private async Task StopReadPumpAsync()
    {
        // Both fields are cleared before anything is awaited, so a failure in the pump cannot
        // leave stale references behind. Callers hold the lifecycle gate, and a later connect
        // starts from null.
        var cts = _connectionCts;
        var pump = _readPump;

        _connectionCts = null;
        _readPump = null;

        if (cts is not null)
        {

            try
            {
                cts.Cancel();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        // A pump that exits through a failed read has already returned normally, and
        // RunReadPumpAsync catches every exception, so this await does not throw from the pump's
        // own errors.
        if (pump is not null)
        {
            // If the pump blocks, the await below stalls until the pump observes the token.
            await pump.ConfigureAwait(false);
        }

        // The source is disposed only after the pump has finished, so the pump never observes a
        // disposed token.
        cts?.Dispose();
    }

    /// <summary>
    /// Opens the specified FTDI device by serial number and configures it using a sequence of D2XX calls.
    /// </summary>
    /// <param name="ftdi">The FTDI wrapper to open and configure; must be a valid, non-null device instance.</param>
    /// <param name="serialNumber">The device serial number (text) used to open the device via OpenBySerialNumber.</param>
    private static void OpenAndConfigure(IFtdi2xxWrapper ftdi, string serialNumber)
    {
        // Open the port by serial number.
        var open = ftdi.OpenBySerialNumber(serialNumber);
        if (open != Ftdi2xxWrapper.FT_STATUS.FT_OK)
        {
            throw new IOException($"Failed to open FTDI device with serial '{serialNumber}': {open}");
        }

        // Configure the serial link for DMX512.
        // These names come straight from D2XX (FT_SetBaudRate, FT_SetDataCharacteristics, FT_SetFlowControl, FT_SetTimeouts).
        // DMX RDM - 250000BAD - 8bits - 1 stop - none parity

        // Baud + 8N1 + flow control.
        var stats = ftdi.SetBaudRate(250000);
        if (stats != Ftdi2xxWrapper.FT_STATUS.FT_OK) throw new IOException($"FTDI SetBaudRate failed: {stats}");

        stats = ftdi.SetDataCharacteristics(FTD2XX_NET.FTDI.FT_DATA_BITS.FT_BITS_8,
                                            FTD2XX_NET.FTDI.FT_STOP_BITS.FT_STOP_BITS_1,
                                            FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_NONE);
        if (stats != Ftdi2xxWrapper.FT_STATUS.FT_OK) throw new IOException($"FTDI SetDataCharacteristics failed: {stats}");

        // 0x11 and 0x13 are passed as the event and error characters, together with RTS/CTS flow
        // control.
        stats = ftdi.SetFlowControl(FTD2XX_NET.FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0x11, 0x13);
        if (stats != Ftdi2xxWrapper.FT_STATUS.FT_OK) throw new IOException($"FTDI SetFlowControl failed: {stats}");

        // Basic RD/WR timeouts (ms). The read pump still uses the sleep-check-read approach to avoid waiting forever.
        stats = ftdi.SetTimeouts((uint)AppConstraints.UsbDeviceReadWriteTimeout.TotalMilliseconds,
                                 (uint)AppConstraints.UsbDeviceReadWriteTimeout.TotalMilliseconds);
        if (stats != Ftdi2xxWrapper.FT_STATUS.FT_OK) throw new IOException($"FTDI SetTimeouts failed: {stats}");
    }

    /// <summary>
    /// Reads bytes from the FTDI device and publishes them until cancellation or the first failure.
    /// </summary>
    /// <param name="ftdi">FTDI wrapper to read from.</param>
    /// <param name="cancellationToken">Token to stop the pump.</param>
    private async Task RunReadPumpAsync(IFtdi2xxWrapper ftdi, CancellationToken cancellationToken)
    {
        uint normRx = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Yield to the OS between polls so the pump does not spin-wait and keeps CPU usage low.
                // The delay is skipped only when the previous poll found data, so pending bytes are drained quickly.
                if (normRx == 0) await TimingProvider.DelayAsync(DataReadDelay, cancellationToken).ConfigureAwait(false);

                var status = ftdi.GetRxBytesAvailable(ref normRx);
                if (status != Ftdi2xxWrapper.FT_STATUS.FT_OK)
                {
                    Logger.LogInfo($"{nameof(RunReadPumpAsync)}: device '{Endpoint.Endpoint}': querying available bytes failed with status {status}");
                    return;
                }
                // A zero count goes back to the loop head, where it triggers the delay.
                if (normRx == 0) continue;

                var copy = 0U;
                // A fresh array is made on every read because it is handed to the message buffer
                // and the logger, so it cannot be reused.
                var rx = new byte[normRx];
                status = ftdi.Read(rx, normRx, ref copy);                
                if (status != Ftdi2xxWrapper.FT_STATUS.FT_OK)
                {
                    Logger.LogInfo($"{nameof(RunReadPumpAsync)}: device '{Endpoint.Endpoint}': reading {normRx} byte(s) failed with status {status}");
                    return;
                }

                // If FT_GetRxBytesAvailable() returned RxBytes > 0 but FT_Read() reports 0 bytes read,
                // treat this as benign and simply continue polling.
                if (copy == 0)
                {
                    // Resetting the count here forces the delay on the next iteration. Without it,
                    // the loop would spin without delay while the device keeps reporting bytes it
                    // does not deliver.
                    normRx = 0;
                    continue;
                }

                // Trim the buffer to the actual amount of data read if necessary
                if (copy != normRx) rx = rx.AsSpan(0, (int)copy).ToArray();

                _deviceInteropLogger?.LogReceive(Endpoint.Endpoint, rx);
                IncomedMessages.AddData(rx);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected exit path from read pump.
        }
        catch (Exception ce)
        {
            Logger.LogException(ce);
            Logger.LogInfo($"{nameof(RunReadPumpAsync)}: device '{Endpoint.Endpoint}': {ce.Message}");
        }
    }

    /// <summary>
    /// Gets a writable byte array that represents the same buffer contents as the supplied read-only memory.
    /// </summary>
    /// <param name="data">The read-only buffer to expose as an array or contiguous copy.</param>
    /// <returns>
    /// A byte array containing the same data as <paramref name="data"/>. If the input is backed by an existing array with a zero offset, that array is returned; otherwise a new array containing a copy of the data is returned.
    /// </returns>
    private static byte[] AsWritableArray(ReadOnlyMemory<byte> data)
    {
        // If the memory is backed by an array with offset 0, we can use it directly.
        if (MemoryMarshal.TryGetArray(data, out var segment))
        {
            // A nonzero offset would make the write start at the wrong byte, because Write is
            // given only the array and a length. Such data is copied instead.
            if (segment.Array is not null && segment.Offset == 0)
            {
                // The caller's own array is passed to Write with data.Length. Any extra bytes past
                // that length are not sent.
                return segment.Array;
            }
        }

        // Otherwise, allocate a contiguous copy.
        return data.ToArray();
    }

    /// <summary>
    /// Creates a new FTDI D2XX wrapper, falls back to <see cref="FtdiSample"/> on Windows when no devices are found, and logs the device count.
    /// </summary>
    /// <param name="timingProvider">An ITimingProvider instance passed to the wrapper.</param>
    /// <param name="logger">An IRalbenorLogger for logging basic device information.</param>
    /// <returns>FTDI wrapper instance</returns>
    private static IFtdi2xxWrapper CreateFtdi2xxWrapper(ITimingProvider timingProvider, IRalbenorLogger logger)
    {
        Guard.IsNotNull(timingProvider);
        Guard.IsNotNull(logger);

        // An empty path is passed when the entry assembly or its directory cannot be found.
        var pathOfExecutable = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty;
        // Each call builds its own wrapper so devices never share a handle. The static field has
        // no lock and keeps only the last one assigned.
        // set default startup device
        var ftdi = (IFtdi2xxWrapper)new Ftdi2xxWrapper(timingProvider, pathOfExecutable, logger);
        _wrapper = ftdi;
        var bytesAvailable = 0U;
        Ftdi2xxWrapper.FT_STATUS stats;

        stats = ftdi.GetNumberOfDevices(ref bytesAvailable);
        logger.LogInfo($"FTDI devices on line are now - {bytesAvailable}, stats {stats}");

        // It might happen on windows that dlls are not linked properly.
        if (timingProvider.IsWindowsPlatform() && bytesAvailable == 0)
        {
            // The fallback is used only on Windows and only when no devices are counted. The count
            // is taken even when the status is not FT_OK.
            ftdi = new FtdiSample();
            stats = ftdi.GetNumberOfDevices(ref bytesAvailable);
            logger.LogInfo($"FTDI (fallback) devices on line are now - {bytesAvailable}, stats {stats}");
        }

        return ftdi;
    }

    #endregion
}
