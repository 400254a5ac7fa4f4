/*
 * Turns a raw transport into a connected device. Writes pass straight to the transport, and a
 * background loop copies incoming bytes into a message buffer. ConnectAsync starts that loop, and
 * DisposeAsync cancels it, closes the transport, waits for the loop to end and then disposes the
 * transport. An optional interop logger sees every chunk that is sent or received.
 */
using System.Buffers;

using CommunityToolkit.Diagnostics;

using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices;

namespace RALBENOR.Output.Transport
{
    public sealed class TransportBackedDevice : IConnectedDevice, IAsyncDisposable
    {
        private readonly IDeviceTransport _transport;
        private readonly string _devicePath;
        private readonly IRalbenorLogger _logger;

        private readonly CancellationTokenSource _cts = new();
        private readonly SemaphoreSlim _disposeGate = new(1, 1);

        private readonly byte[] _readBuffer = new byte[30]!;

        private Task? _readLoop;

        private volatile IOutputDeviceLogger? _deviceInteropLogger;

        /// <summary>
        /// Holds 0 while the device is live and is set to 1 by the first DisposeAsync call.
        /// </summary>
        private int _disposeState;

        private readonly IMessageBuffer _incomedMessages;

        public TransportBackedDevice(
            IDeviceTransport transport,
            string devicePath,
            IRalbenorLogger logger,
            IMessageBuffer? messageBuffer = null)
        {
            Guard.IsNotNull(transport);
            Guard.IsNotNullOrWhiteSpace(devicePath);
            Guard.IsNotNull(logger);

            this._transport = transport;
            this._devicePath = devicePath;
            this._logger = logger;
            this._incomedMessages = messageBuffer ?? new MessageBuffer("MB:" + devicePath);
        }

        /// <summary>
        /// Reports false as soon as disposal starts, even if the transport is still open.
        /// </summary>
        public bool IsConnected => !_disposed && _transport.IsOpen;

        public IMessageBuffer IncomedMessages => this._incomedMessages;

        public IOutputDeviceLogger? DeviceInteropLogger
        {
            get => this._deviceInteropLogger;
            set
            {
                this._deviceInteropLogger = value;
                // The setter also forwards the logger to the message buffer, so both log through
                // the same instance.
                this.IncomedMessages.ChangeLogger(value);
            }
        }

        private bool _disposed => Volatile.Read(ref _disposeState) > default(int);

        public ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            ObjectDisposedException.ThrowIf(this._disposed, this);

            this.DeviceInteropLogger?.LogSend(this._devicePath, data.ToArray());

            return this._transport.WriteAsync(data, cancellationToken);
        }

        public async ValueTask ConnectAsync(CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(this._disposed, this);

            if (this._readLoop is { IsCompleted: false })
            {
                return;
            }

            // Cancelling either the caller's token or the device's own source, which dispose does,
            // stops the loop. The caller's token keeps this control after the method returns.
            CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _cts.Token);

            CancellationToken token = linked.Token;

            // A new loop starts only when no earlier loop is still running, so the stored task is
            // the one awaited on dispose.
            this._readLoop = Task.Run(() => this.ReadLoop(token));

            await ValueTask.CompletedTask.ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            // Only the first caller swaps 0 for 1 and continues. Any later or concurrent call sees
            // 1 and returns at once, without waiting for teardown to finish.
            if (Interlocked.Exchange(ref this._disposeState, default(int) + 1) != default(int))
            {
                return;
            }

            try { this._cts.Cancel(); } catch (Exception e) { this._logger.LogException(e); }

            await this._disposeGate.WaitAsync().ConfigureAwait(false);

            try
            {
                try { await this._transport.CloseAsync().ConfigureAwait(false); } 
                catch (Exception e) { _logger.LogException(e); }

                // The loop is awaited after the close and before the dispose, so the transport is
                // never disposed while the loop may still be reading from it.
                Task? loop = this._readLoop;
                this._readLoop = null;

                if (loop != null)
                {
                    await loop.ConfigureAwait(false);
                }

                await this._transport.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                this._cts.Dispose();
                this._disposeGate.Release();
            }
        }

        private async Task ReadLoop(CancellationToken ct)
        {
            // Cancellation ends the loop silently, I/O errors are logged as info, and any other
            // exception is logged in full. None of these reach the DisposeAsync that awaits the
            // loop.
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    int read = await this._transport.ReadAsync(this._readBuffer, ct).ConfigureAwait(false);
                    // A zero-byte read counts as end of stream. The loop logs it and stops, and it
                    // runs again only after another ConnectAsync call.
                    if (read == 0)
                    {
                        this._logger.LogInfo(nameof(ReadLoop) + _devicePath);

                        break;
                    }

                    // The chunk is copied because the next read reuses _readBuffer, and each read
                    // yields at most the buffer's length.
                    var data = this._readBuffer.AsSpan(0, read).ToArray();

                    this.DeviceInteropLogger?.LogReceive(_devicePath, data);

                    this._incomedMessages.AddData(data);
                }
            }
            catch (OperationCanceledException) {}
            catch (IOException e) 
            {
                this._logger.LogInfo($"{nameof(ReadLoop)} {_devicePath} : {e.Message}");
            }
            catch (Exception e)
            {
                this._logger.LogException(e);
                this._logger.LogInfo($"{nameof(ReadLoop)} {_devicePath} : {e.Message}");
            }
        }
    }
}
