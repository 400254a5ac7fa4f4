/*
 * Adapts a pro-managed DMX output device to IOutputDevice by forwarding each operation to two
 * shared services. The output hub carries sends, locks and incoming-message handlers, and the
 * device container handles connection lookup, reconnection and release. The constructor builds one
 * endpoint description from the config. Every hub and container call made after construction
 * passes it as the device key, except Close, which releases by port name. Request methods register
 * a handler on the hub, send through it, then poll that handler until it reports a message.
 * Callers get a locker from CreateOutputLockAsync and pass it into the locked send, request and
 * reconnect overloads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.ProManaged;
using DORMEREL.Devices;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;

#nullable enable
namespace RALBENOR.Output.OutputDevices
{
    public sealed class DmxOutputProManagedDeviceAdapter : IOutputDevice
    {
        private readonly OutputConfig _config;

        private readonly IProManagedDevice _dmpDevice;

        private readonly IDeviceContainer _deviceContainer;

        private readonly IRalbenorLogger _logger;

        private readonly IOutputHub _outputHub;

        private readonly ITimingProvider _timingProvider;

        private readonly IDeviceEndpointDescription _deviceEndpointDescription;

        /// <summary>
        /// Holds only the ProManaged method, and GetSupportedMethods returns this list itself
        /// rather than a copy.
        /// </summary>
        private readonly List<OutputMethod> _outputMethods = [OutputMethod.ProManaged];

        private IOutputDeviceLogger? _deviceInteropLogger;
        private DeviceType _deviceType;

        public DmxOutputProManagedDeviceAdapter(
            OutputConfig config,
            IOutputDeviceClassificator outputDeviceClassificator,
            IOutputHub outputHub,
            IDeviceContainer deviceContainer,
            IRalbenorLogger logger,
            ITimingProvider timingProvider)
        {
            // Every dependency is checked before any is stored, so a null argument throws before
            // the classificator or hub is asked to create anything.
            Guard.IsNotNull(config);
            Guard.IsNotNull(outputDeviceClassificator);
            Guard.IsNotNull(outputHub);
            Guard.IsNotNull(deviceContainer);
            Guard.IsNotNull(logger);
            Guard.IsNotNull(timingProvider);

            _config = config;
            _outputHub = outputHub;
            _deviceContainer = deviceContainer;
            _logger = logger;
            // The classificator builds the device from the hub and config, and the adapter keeps
            // it only to expose it through ProDevice.
            _dmpDevice = outputDeviceClassificator.CreateProManagedDevice(outputHub, config);
            _timingProvider = timingProvider;
            // This reads through the _outputHub_ and _config_ properties, so it must stay after
            // the fields they return are assigned above. Moved earlier, it would call on a null
            // hub.
            _deviceEndpointDescription = _outputHub_.CreateDeviceEndpointDescription(_config_);
            // DeviceType starts from the config but has a public setter, while PortName is fixed
            // here to the config address and is what Close releases.
            DeviceType = config.Type;
            PortName = config.Address;
        }

        private OutputConfig _config_ =>
            _config;

        internal IProManagedDevice ProDevice =>
            _dmpDevice_;

        private IProManagedDevice _dmpDevice_ =>
            _dmpDevice;

        private IDeviceContainer _deviceContainer_ =>
            _deviceContainer;

        private IRalbenorLogger _logger_ =>
            _logger;

        private IOutputHub _outputHub_ =>
            _outputHub;

        private ITimingProvider _timingProvider_ =>
            _timingProvider;

        private IDeviceEndpointDescription _deviceEndpointDescription_ =>
            _deviceEndpointDescription;

        public IOutputDeviceLogger? DeviceInteropLogger
        {
            get => _deviceInteropLogger;
            set => _deviceInteropLogger = value;
        }

        public DeviceType DeviceType
        {
            get => _deviceType;
            set => _deviceType = value;
        }

        public string PortName { get; }

        public bool IsConnected
        {
            get
            {
                var isConnected = false;

                // Any exception from the connected-device lookup is logged at info level and
                // reported as not connected, so this getter does not throw from that lookup.
                try
                {
                    isConnected = GetConnectedDevice().IsConnected;
                }
                #pragma warning disable CA1031
                catch (Exception e)
                #pragma warning restore CA1031
                {
                    _logger_.LogInfo(e.Message);
                }

                return isConnected;
            }
        }

        public event DataReceivedHandler? DataReceived;

        // ── lifecycle ────────────────────────────────────────────────────────

        public void Close() =>
            _deviceContainer_.ReleaseDevice(PortName);

        /// <summary>
        /// Holds the caller's locker around the unlocked ReconnectAsync overload and releases it
        /// even when reconnecting throws or is cancelled.
        /// </summary>
        public async Task ReconnectAsync(IOutputDeviceLocker deviceLock, CancellationToken cancellationToken)
        {
            await deviceLock.LockAsync(cancellationToken).ConfigureAwait(false);

            // The lock is taken before the try, so if LockAsync throws or is cancelled, Unlock is
            // not called for a lock that was never held.
            try
            {
                await ReconnectAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                deviceLock.Unlock();
            }
        }

        /// <summary>
        /// Returns the hub's lock for this endpoint. Callers pass it into the locked
        /// SendRawDataAsync, SendRawRequestAsync and ReconnectAsync overloads.
        /// </summary>
        public ValueTask<IOutputDeviceLocker> CreateOutputLockAsync(CancellationToken cancellationToken) =>
            _outputHub_.LockAsync(_deviceEndpointDescription_, cancellationToken);

        // ── reading ──────────────────────────────────────────────────────────

        public string GetName() =>
            _config_.DeviceName;

        public ICollection<OutputMethod> GetSupportedMethods() =>
            _outputMethods;

        // ── connection ───────────────────────────────────────────────────────

        public Task ReconnectAsync(CancellationToken cancellationToken) =>
            _deviceContainer_
                .ReconnectAsync(_deviceEndpointDescription_, _logger_, cancellationToken);

        // ── streaming ────────────────────────────────────────────────────────

        public ValueTask SendRawDataAsync(byte[] data, CancellationToken cancellationToken) =>
            _outputHub_.SendAsync(_deviceEndpointDescription_, data, cancellationToken);

        public ValueTask SendRawDataAsync(byte[] data, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken) =>
            _outputHub_.SendAsync(_deviceEndpointDescription_, data, deviceLocker, cancellationToken);

        /// <summary>
        /// Sends <paramref name="request"/>, waits for an incoming response matching
        /// <paramref name="expectingDataPredicate"/>, and returns its bytes.
        /// The predicate receives the raw byte frame.
        /// </summary>
        public async ValueTask<byte[]> SendRawRequestAsync(
            byte[] request,
            Func<byte[], bool> expectingDataPredicate,
            IOutputDeviceLocker deviceLocker,
            CancellationToken cancellationToken)
        {
            // ReturnAllMessageFilter lets every incoming frame reach the handler, which leaves the
            // choice of reply entirely to the predicate.
            var filter = new ReturnAllMessageFilter();
            var handler = new PredicateMessageHandler(filter, expectingDataPredicate);

            // The handler is registered before the request goes out, so a reply that arrives as
            // soon as the send completes is still seen.
            _outputHub_.AddIncomedMessageHandler(_deviceEndpointDescription_, filter, handler);
            
            await _outputHub_.SendAsync(_deviceEndpointDescription_, request, deviceLocker, cancellationToken).ConfigureAwait(false);

            // Polls every 37 ms until a matching frame arrives; the wait has no timeout and ends
            // early only when the token is cancelled.
            while (!handler.MessageReady)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await _timingProvider_.DelayAsync(37).ConfigureAwait(false);
            }

            return handler.Message;
        }

        public async ValueTask<byte[]> SendRawRequestAsync(byte[] request, IMessageFilter messageFilter, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
        {
            // Here the caller's filter does the selecting that the predicate does in the overload
            // above, and this handler supplies the bytes that pass it.
            var handler = new ReturnAllMessageHandler();

            _outputHub_.AddIncomedMessageHandler(_deviceEndpointDescription_, messageFilter, handler);

            await _outputHub_.SendAsync(_deviceEndpointDescription_, request, deviceLocker, cancellationToken).ConfigureAwait(false);

            // Same 37 ms polling as above; the token also ends the wait.
            while (!handler.MessageReady)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await _timingProvider_.DelayAsync(37).ConfigureAwait(false);
            }

            return handler.Message;
        }

        /// <summary>
        /// IsConnected is the only caller here, and it catches whatever this lookup throws.
        /// </summary>
        private IConnectedDevice GetConnectedDevice() =>
            _deviceContainer_.GetConnectedDevice(_deviceEndpointDescription_, _logger_);
    }
}
