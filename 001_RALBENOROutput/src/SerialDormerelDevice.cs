/*
 * Base for serial DMX devices. It subscribes its subclass's OnDataReceived to the Serial port and
 * offers send and request-reply methods over it. CheckDevice briefly swaps that subscription for
 * ReceiveCheckDeviceResponse, which judges the next chunk of bytes, reports through the callback
 * and restores the normal handler. The predicate request overload collects replies through another
 * temporary subscription into a shared buffer guarded by a lock, polling every 100 ms up to ten
 * times. The filter overload polls InputMessageBuffer instead. Sends reconnect first when the port
 * is down, and calls without a locker create their own lock and release it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RALBENOR.Output.Footswitch;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices.MessageFilters;
using System.Runtime.CompilerServices;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.ProManaged;
using Serilog;

namespace RALBENOR.Output
{
    /// <inheritdoc />
    /// <summary>
    /// Represent DMX output dormerel device that is based on MessageFilter and MessageHandlers and managed with IOHub
    /// </summary>
    public abstract class SerialDormerelDevice : OutputDevice
    {
        /// <summary>
        /// A frame is 4 bytes plus payload: the start byte, two length bytes, the payload and the
        /// end byte. The header is the first 3 of those.
        /// </summary>
        public const int MessageFrameSize = 4;
        public const int MessageHeaderSize = 3;

        /// <summary>
        /// Used when the filter request overload gets a null filter.
        /// </summary>
        private ReturnAllMessageFilter DefaultMessageFilter { get; } = new();

        protected readonly Serial _port;
        /// <summary>
        /// Filled by OnSentDataReceived on the port's thread and drained by the predicate request
        /// overload. Every access goes through _receivedDataLock.
        /// </summary>
        private readonly List<byte> _receivedData = new();
        private readonly object _receivedDataLock = new();
        /// <summary>
        /// _onCheckComplete and _checkDeviceLocker belong to the one CheckDevice in progress, and
        /// ReceiveCheckDeviceResponse reads them.
        /// </summary>
        private Action<bool> _onCheckComplete;
        private IOutputDeviceLocker _checkDeviceLocker;
        protected IOutputDeviceLocker _locker;
        /// <summary>
        /// True while a predicate request waits for its reply. Later predicate requests poll until
        /// it clears.
        /// </summary>
        private bool _waitingForReplay;

        protected SerialDormerelDevice(Serial port) : this(port, null)
        {
        }

        protected SerialDormerelDevice(Serial port, IFootswitch footswitch)
        {
            Footswitch = footswitch;
            MessageBuffer = Array.Empty<byte>();
            _port = port;
            _port.DataReceived += OnDataReceived;
            // The port name is captured once here. If the port has no name yet, PortName stays
            // empty, and locks and logs use that value.
            PortName = _port.Name ?? string.Empty;
        }

        public override bool IsConnected => _port.IsConnected;

        protected abstract void OnDataReceived(object sender, byte[] data);
        protected byte[] MessageBuffer { get; set; }
        protected abstract void SendCheckDeviceMessage(IOutputDeviceLocker deviceLocker);
        public abstract bool VerifyCheckDeviceResponse(byte[] data, IOutputDeviceLocker deviceLocker);

        public void CheckDevice(Action<bool> onTestComplete, IOutputDeviceLocker deviceLocker)
        {
            var lastLocker = _locker;
            try
            {
                _checkDeviceLocker = deviceLocker;
                _locker = deviceLocker;
                _onCheckComplete = onTestComplete;
                // The swap happens before the check message is sent, so the reply reaches
                // ReceiveCheckDeviceResponse and not OnDataReceived.
                _port.DataReceived -= OnDataReceived;
                _port.DataReceived += ReceiveCheckDeviceResponse;
                SendCheckDeviceMessage(deviceLocker);
            }
            finally
            {
                // _locker holds deviceLocker only while the check message is sent, and the earlier
                // value comes back even if sending throws.
                _locker = lastLocker;
            }
        }

        private void ReceiveCheckDeviceResponse(object sender, byte[] data)
        {
            try
            {
                // Whatever arrives first decides the result, whether or not it holds a whole
                // reply.
                var isDeviceHealthy = VerifyCheckDeviceResponse(data, _checkDeviceLocker);
                SerilogLogger.Instance.LogDeviceInterop($"CheckDevice: {isDeviceHealthy}. Port: {PortName}. Data: {BitConverter.ToString(data)}");
                var onTestComplete = _onCheckComplete;
                if ( onTestComplete != null )
                {
                    if ( !isDeviceHealthy )
                    {
                        // This result is only logged and does not change what the callback
                        // receives.
                        var isBrokenDevice = AnswerFromBrokenDevice(data);
                        SerilogLogger.Instance.LogInfo($"CheckDevice IsBrokenDevice: {isBrokenDevice}. Port: {PortName}. Data: {BitConverter.ToString(data)}");
                    }

                    onTestComplete(isDeviceHealthy);
                }
            }
            finally
            {
                // Runs even if verification or the callback throws, so normal data handling always
                // resumes and the check state is cleared.
                _port.DataReceived -= ReceiveCheckDeviceResponse;
                _port.DataReceived += OnDataReceived;
                _checkDeviceLocker = null;
            }
        }

        protected virtual bool AnswerFromBrokenDevice(byte[] data) => ProManagedDevice.CorruptedDeviceAnswer(data);

        public void Detach()
        {
            // Detaches both handlers, so no more port data reaches this device. The port itself
            // stays open.
            _port.DataReceived -= OnDataReceived;
            _port.DataReceived -= ReceiveCheckDeviceResponse;
            _checkDeviceLocker = null;
        }

        public override void Close()
        {
            _port.Close();
        }

        public override void Open()
        {
            _port.Open();
        }

        /// <summary>
        /// async void returns to the caller at the first await, and errors are logged here because
        /// no caller can observe them.
        /// </summary>
        protected async void SendThroughPort(byte[] data, IOutputDeviceLocker deviceLocker)
        {
            try
            {
                await SendRawDataAsync(data, deviceLocker, CancellationToken.None).ConfigureAwait(false);
            }
            catch ( Exception e )
            {
                SerilogLogger.Instance.LogException(e);
            }
        }

        private (int messageStartIndex, int messageEndIndex) FindCompleteMessageIndex(byte[] data, byte startOfMessage, byte endOfMessage)
        {
            // This device's length offset and frame size are passed through, so subclass overrides
            // change how frames are found.
            return DmxUsbDevice.FindCompleteMessageIndex(data, startOfMessage, endOfMessage, GetMessageLenghtOffset(), GetMessageFrameSize());
        }

        /// <summary>
        /// The size of the frame of the message received from the device
        /// This value is added to the message payload size, to determine the next message position
        /// </summary>
        protected virtual int GetMessageFrameSize() => MessageFrameSize;

        /// <summary>
        /// 3 - 2 = 1, the index of the first length byte right after the start byte.
        /// </summary>
        protected virtual int GetMessageLenghtOffset() => MessageHeaderSize - 2;

        protected byte[] GetCompletedMessage(byte[] data, byte startOfMessage, byte endOfMessage, out int endOfMessageIndex)
        {
            var (messageStartIndex, messageEndIndex) = FindCompleteMessageIndex(data, startOfMessage, endOfMessage);

            // The end index is reported even when no start was found. A caller can use -1 to stop
            // scanning.
            endOfMessageIndex = messageEndIndex;

            if ( messageStartIndex == -1 )
                return Array.Empty<byte>();

            var lastMessageIndex = messageEndIndex + 1;
            // The slice includes both markers. A message found at indexes 1 to 5 returns 5 bytes,
            // and endOfMessageIndex is 5.
            var messageArray = RuntimeHelpers.GetSubArray(data, messageStartIndex..lastMessageIndex);
            return messageArray;
        }

        public override IOutputDeviceLocker CreateOutputLock()
        {
            return new OutputDeviceLocker(PortName);
        }

        public override ValueTask SendRawDataAsync(byte[] data, CancellationToken cancellationToken)
        {
            return SendRawDataAsync(data, null, cancellationToken);
        }

        private void OnSentDataReceived(object sender, byte[] e)
        {
            lock ( _receivedDataLock )
            {
                _receivedData.AddRange(e);
            }

            // The entry uses local time and is written after the bytes are stored.
            DeviceInteropLogger?.LogReceive(this, DateTime.Now, e);
        }

        public override async ValueTask SendRawDataAsync(byte[] data, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            if ( data == null )
                throw new ArgumentNullException(nameof(data));
            // With an external locker, localLock is null and the finally block unlocks nothing.
            // The caller owns that lock.
            var localLock = Lock(deviceLocker);

            try
            {
                if ( !IsConnected )
                {
                    await ReconnectAsync(deviceLocker, cancellationToken).ConfigureAwait(false);
                }

                // Cancellation is checked after any reconnect and before writing, so a cancelled
                // token sends nothing. Send drops the data if the port is still not connected.
                cancellationToken.ThrowIfCancellationRequested();
                _port.Send(data);
                DeviceInteropLogger?.LogSend(this, DateTime.Now, data);
            }
            finally
            {
                if ( deviceLocker == null )
                {
                    localLock?.Unlock();
                }
            }
        }

        public override ValueTask<byte[]> SendRawRequestAsync(byte[] request, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            if ( request == null )
                throw new ArgumentNullException(nameof(request));
            // The first non-empty data collected ends the wait.
            return SendRawRequestAsync(request, d => d.Any(), deviceLocker, cancellationToken);
        }

        private IOutputDeviceLocker Lock(IOutputDeviceLocker externalLock)
        {
            IOutputDeviceLocker localLock = null;
            if ( externalLock == null )
            {
                localLock = CreateOutputLock();
            }

            // Null is returned when the caller supplied a locker. Callers release only the lock
            // created here.
            return localLock;
        }

        public override async ValueTask<byte[]> SendRawRequestAsync(byte[] request, Func<byte[], bool> expectingDataPredicate, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            if ( request == null )
                throw new ArgumentNullException(nameof(request));

            if ( expectingDataPredicate == null )
                throw new ArgumentNullException(nameof(expectingDataPredicate));

            var localLock = Lock(deviceLocker);
            try
            {
                while ( _waitingForReplay )
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                // The handler is attached before sending, so a quick reply is not missed. The
                // buffer is cleared so that older bytes are not taken as the reply.
                _port.DataReceived += OnSentDataReceived;
                lock ( _receivedDataLock )
                {
                    _waitingForReplay = true;
                    _receivedData.Clear();
                }

                // When this method created the lock, the send reuses it. When the caller gave a
                // locker, localLock is null, so the send creates and releases its own lock.
                await SendRawDataAsync(request, localLock, cancellationToken).ConfigureAwait(false);
                var receivedDataBuffer = new List<byte>();
                var receivedDataArray = Array.Empty<byte>();
                for ( var retry = 0; retry < 10; retry++ )
                {
                    try
                    {
                        lock ( _receivedDataLock )
                        {
                            // Bytes accumulate across passes, so the predicate sees everything
                            // received since the send. A reply arriving as 3 bytes and then 5 is
                            // tested at 3, then 8.
                            receivedDataBuffer.AddRange(_receivedData);
                            _receivedData.Clear();
                            receivedDataArray = receivedDataBuffer.ToArray();
                        }

                        if ( expectingDataPredicate(receivedDataArray) )
                            break;

                        // Cleared on a failed test, so after ten misses, about one second of
                        // delays, the result is empty rather than partial. A cancelled token
                        // throws from Task.Delay.
                        receivedDataArray = Array.Empty<byte>();
                        if ( cancellationToken.IsCancellationRequested )
                            break;
                    }
                    catch ( Exception exception )
                    {
                        // A throwing predicate is logged and tried again on the next pass.
                        Log.Error(exception, $"Error on checking expecting data.");
                    }

                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                }

                var result = receivedDataArray;
                _port.DataReceived -= OnSentDataReceived;

                lock ( _receivedDataLock )
                {
                    _waitingForReplay = false;
                }

                return result;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Repeats the cleanup for the error path. Removing a handler that was already
                // removed has no effect.
                _port.DataReceived -= OnSentDataReceived;
                _waitingForReplay = false;
                if ( deviceLocker == null )
                {
                    localLock.Unlock();
                }
            }
        }

        public override async ValueTask<byte[]> SendRawRequestAsync(byte[] request, DORMEREL.Devices.MessageFilters.IMessageFilter messageFilter, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(request, nameof(request));
            // Null selects the default filter.
            var filter = messageFilter ?? DefaultMessageFilter;
            var localLock = Lock(deviceLocker);
            try
            {
                await SendRawDataAsync(request, localLock, cancellationToken).ConfigureAwait(false);
                var receivedDataArray = Array.Empty<byte>();
                for ( var retry = 0; retry < 10; retry++ )
                {
                    try
                    {
                        // Replies are read from InputMessageBuffer through the filter, not from
                        // _receivedData, and this overload does not wait on _waitingForReplay.
                        receivedDataArray = InputMessageBuffer.GetNextMessage(filter);
                        // The first non-empty message or a cancellation ends polling. After ten
                        // empty passes the result is an empty array.
                        if ( receivedDataArray.Any() || cancellationToken.IsCancellationRequested )
                            break;
                    }
                    catch ( Exception exception )
                    {
                        Log.Error(exception, $"Error on checking expecting data.");
                    }

                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                }

                var result = receivedDataArray;
                _port.DataReceived -= OnSentDataReceived;

                lock ( _receivedDataLock )
                {
                    _waitingForReplay = false;
                }

                return result;
            }
            catch
            {
                throw;
            }
            finally
            {
                _waitingForReplay = false;
                if ( deviceLocker == null )
                {
                    localLock?.Unlock();
                }
            }
        }
    }
}
