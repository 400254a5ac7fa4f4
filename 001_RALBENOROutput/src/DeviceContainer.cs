/*
 * Keeps one cached connected-device object per endpoint description and reconciles those objects
 * with discovery snapshots from an attached registry. GetConnectedDevice creates devices lazily
 * under a lock. A product-level endpoint whose address is missing from the latest live set gets an
 * offline placeholder; any other endpoint gets a transport-, FTDI- or UDP-backed device. Each
 * finished snapshot is diffed against the previous live set. Devices at vanished addresses are
 * removed and disposed in the background, with the disposal recorded in a pending-teardown task,
 * while reappearing addresses lose their placeholders so the next lookup builds a real device. The
 * address set and device-path map are swapped whole as immutable collections, so lock-free readers
 * see a consistent version.
 */
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Output.DeviceRegistry;
using RALBENOR.Output.FtdiInterop;
using RALBENOR.Output.Transport;
using RALBENOR.Output.Network;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Utils.Analytics;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output;

/// <summary>
/// Global singleton container for all devices. Handles dirty device disposing, recovering, and reconnecting.
/// </summary>
public sealed class DeviceContainer : IDeviceContainer
{
    #region Fields

    /// <summary>
    /// Global singleton cache for serial device references.
    /// </summary>
    private static readonly Lazy<DeviceContainer> _instance = new(() => new DeviceContainer());

    /// <summary>
    /// Global singleton cache for serial device references.
    /// </summary>
    public static DeviceContainer Instance => _instance.Value;

    /// <summary>
    /// Serial device reference cache
    /// </summary>
    private readonly ConcurrentDictionary<IDeviceEndpointDescription, IConnectedDevice> _connectedDeviceContainer = [];

    /// <summary>
    /// Serializes access to device creation and teardown operations.
    /// </summary>
    private readonly object _syncRoot = new();

    /// <summary>
    /// Interop logger interface.
    /// </summary>
    private IOutputDeviceLogger? _outputDeviceLogger;

    /// <summary>
    /// Registry snapshot listener.
    /// </summary>
    private IDeviceRegistry? _deviceRegistry;

    /// <summary>
    /// Creates a device implementation for a registered endpoint.
    /// </summary>
    private readonly Func<IDeviceEndpointDescription, IRalbenorLogger, IConnectedDevice> _deviceFactory;

    /// <summary>
    /// Known endpoint addresses observed in products and packages.
    /// </summary>
    private ImmutableHashSet<string> _knownAddresses = ImmutableHashSet.Create<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Native device paths keyed by the product-level device endpoint.
    /// </summary>
    private ImmutableDictionary<string, string> _devicePaths = ImmutableDictionary.Create<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Completes when pending device teardown work has finished.
    /// </summary>
    private Task _pendingTeardown = Task.CompletedTask;

    #endregion

    #region Constructors

    /// <summary>
    /// Without an injected factory, CreateConnectedDevice builds devices; the factory is never
    /// called for endpoints resolved as offline placeholders.
    /// </summary>
    internal DeviceContainer(Func<IDeviceEndpointDescription, IRalbenorLogger, IConnectedDevice>? deviceFactory = null) =>
        _deviceFactory = deviceFactory ?? CreateConnectedDevice;

    #endregion

    #region Methods

    /// <summary>
    /// Attaches the registry used for online/offline device reconciliation.
    /// </summary>
    public void AttachDeviceRegistry(IDeviceRegistry registry)
    {
        Guard.IsNotNull(registry);

        lock (_syncRoot)
        {
            // Attaching the same registry again does nothing, which avoids a duplicate event
            // subscription and a redundant reconcile.
            if (ReferenceEquals(_deviceRegistry, registry))
            {
                return;
            }

            if (_deviceRegistry != null)
            {
                // Unsubscribe from the previous registry so only one registry drives
                // reconciliation.
                _deviceRegistry.SnapshotChanged -= OnSnapshotChanged;
            }

            _deviceRegistry = registry;
            registry.SnapshotChanged += OnSnapshotChanged;
        }

        // Reconciles immediately against the registry's current snapshot, outside the lock,
        // because OnSnapshotChanged takes the lock itself.
        OnSnapshotChanged(registry.Snapshot);
    }

    /// <summary>
    /// Waits for teardown work observed through device container APIs.
    /// </summary>
    public Task WaitForPendingTeardownAsync()
    {
        lock (_syncRoot)
        {
            // Returns the chain recorded so far; teardowns tracked after this call are not part of
            // the returned task.
            return _pendingTeardown;
        }
    }

    /// <summary>
    /// Reconciles container-owned connections with live device discovery.
    /// </summary>
    private void OnSnapshotChanged(DeviceSnapshot snapshot)
    {
        // Snapshots taken mid-scan are skipped, so a partly filled device list cannot make cached
        // devices look offline and trigger teardown.
        if (snapshot.IsScanning)
        {
            return;
        }

        lock (_syncRoot)
        {
            // The old set is kept for the diff: with previous {A,B} and live {B,C}, A is torn
            // down, C is restored and B is left alone.
            var previousAddresses = _knownAddresses;
            var liveAddresses = GetLiveAddresses(snapshot);

            _knownAddresses = liveAddresses;
            // Replaced together with the address set under the lock, so CreateConnectedDevice,
            // which reads this map through Volatile.Read, sees paths matching the current
            // addresses.
            _devicePaths = GetDevicePaths(snapshot);

            foreach (var address in previousAddresses)
            {
                if (liveAddresses.Contains(address))
                {
                    continue;
                }

                TeardownOfflineAddress(address);
            }

            foreach (var address in liveAddresses)
            {
                if (previousAddresses.Contains(address))
                {
                    continue;
                }

                RestoreOnlineAddress(address);
            }
        }
    }

    private static ImmutableDictionary<string, string> GetDevicePaths(DeviceSnapshot snapshot)
    {
        var builder = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in snapshot.Devices)
        {
            // Only non-disconnected devices with both an address and a path are mapped; if an
            // address appears twice, the later entry wins.
            if (device.ConnectionState == DeviceConnectionState.Disconnected ||
                string.IsNullOrEmpty(device.Address) ||
                string.IsNullOrEmpty(device.DevicePath))
            {
                continue;
            }

            builder[device.Address] = device.DevicePath;
        }

        return builder.ToImmutable();
    }

    private static ImmutableHashSet<string> GetLiveAddresses(DeviceSnapshot snapshot)
    {
        var builder = ImmutableHashSet.CreateBuilder<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in snapshot.Devices)
        {
            // Disconnected devices and empty addresses are excluded; the set compares addresses
            // case-insensitively.
            if (device.ConnectionState == DeviceConnectionState.Disconnected || string.IsNullOrEmpty(device.Address))
            {
                continue;
            }

            builder.Add(device.Address);
        }

        return builder.ToImmutable();
    }

    private void TeardownOfflineAddress(string address)
    {
        Breadcrumbs.Drop("DEVICE_TEARDOWN_REASON", nameof(DeviceContainer), address);
        foreach (var kvp in _connectedDeviceContainer)
        {
            // Only DeviceEndpointDescription keys are matched by address, so FTDI and UDP devices
            // are never torn down here. TryRemove with the pair succeeds only if key and value
            // still match, so an entry already removed or replaced by another thread is skipped
            // and not disposed.
            if (kvp.Key is not DeviceEndpointDescription || !MatchesAddress(kvp.Key.Endpoint, address) || !_connectedDeviceContainer.TryRemove(kvp))
            {
                continue;
            }

            // Disposal is started but not awaited; TrackTeardown logs any failure and adds the
            // task to the pending chain.
            TrackTeardown(kvp.Value.DisposeAsync(), "Async device disposal failed for " + kvp.Key.Endpoint);
        }
    }

    private void RestoreOnlineAddress(string address)
    {
        foreach (var kvp in _connectedDeviceContainer)
        {
            // Only offline placeholders are dropped; real devices cached for the address stay.
            // With the placeholder gone, the next GetConnectedDevice call runs the factory.
            if (kvp.Value is OfflineConnectedDevice && kvp.Key is DeviceEndpointDescription && MatchesAddress(kvp.Key.Endpoint, address))
            {
                _connectedDeviceContainer.TryRemove(kvp);
            }
        }
    }

    private void TrackTeardown(ValueTask teardown, string context)
    {
        var teardownTask = ObserveTeardownAsync(teardown, context);
        lock (_syncRoot)
        {
            // A chain that already completed successfully is replaced by the new task. A chain
            // that is still running is combined with the new task through WhenAll, so awaiting
            // WaitForPendingTeardownAsync covers every disposal still in flight.
            _pendingTeardown = _pendingTeardown.IsCompletedSuccessfully
                ? teardownTask
                : Task.WhenAll(_pendingTeardown, teardownTask);
        }
    }

    private static async Task ObserveTeardownAsync(ValueTask teardown, string context)
    {
        try
        {
            // Disposal exceptions are logged with the endpoint context and not rethrown, so a
            // failed disposal does not fault the tracked task.
            await teardown.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SerilogLogger.Instance.LogException(ex);
            SerilogLogger.Instance.LogInfo(context + ": " + ex.Message);
        }
    }

    private bool IsOnlineAddress(string endpoint)
    {
        var registry = Volatile.Read(ref _deviceRegistry);
        if (registry == null)
        {
            // With no registry attached there is no discovery data, so every address counts as
            // online and the real factory is used.
            return true;
        }

        var knownAddresses = Volatile.Read(ref _knownAddresses);
        return knownAddresses.Contains(endpoint);
    }

    private static bool MatchesAddress(string endpoint, string address) =>
        string.Equals(endpoint, address, StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc/>
    public IConnectedDevice GetConnectedDevice(IDeviceEndpointDescription endpoint, IRalbenorLogger logger)
    {
        // Lock-free fast path for an endpoint that is already cached.
        if (_connectedDeviceContainer.TryGetValue(endpoint, out var existingDevice))
        {
            return existingDevice;
        }

        lock (_syncRoot)
        {
            // Checked again under the lock because another thread may have created the device
            // after the first lookup; this keeps a single device per endpoint.
            if (_connectedDeviceContainer.TryGetValue(endpoint, out existingDevice))
            {
                return existingDevice;
            }

            // Only product-level endpoints can become offline placeholders; FTDI and UDP endpoints
            // always go through the factory.
            var device = endpoint is DeviceEndpointDescription && !IsOnlineAddress(endpoint.Endpoint)
                ? new OfflineConnectedDevice(endpoint.Endpoint)
                : _deviceFactory(endpoint, logger);

            // New devices get the current interop logger, matching what ChangeLogger set on the
            // devices already cached.
            device.DeviceInteropLogger = _outputDeviceLogger;
            _connectedDeviceContainer[endpoint] = device;
            return device;
        }
    }

    private IConnectedDevice CreateConnectedDevice(IDeviceEndpointDescription endpoint, IRalbenorLogger logger)
    {
        if (endpoint is DeviceEndpointDescription)
        {
            var devices = Volatile.Read(ref _devicePaths);
            // An address with no native path in the latest snapshot yields an empty string, which
            // triggers the fallback below.
            var nativePath = devices.TryGetValue(endpoint.Endpoint, out var devicePath) ? devicePath : string.Empty;
            if (nativePath.Length == 0)
            {
                Breadcrumbs.Drop("DEVICE_PATH_LOOKUP_MISS", nameof(DeviceContainer), endpoint.Endpoint);
                // Falls back to deriving a path from the endpoint text itself, after recording the
                // lookup miss as a breadcrumb.
                nativePath = NormalizeFtdiDevicePath(endpoint.Endpoint);
            }

            return new TransportBackedDevice(
                DeviceTransportFactory.Create(nativePath),
                nativePath,
                logger);
        }

        if (endpoint is Ftd2xxNetDeviceEndpointDescription)
        {
            return new Ftd2xxNetDevice(endpoint, logger);
        }

        if (endpoint is UdpEndpointDescription)
        {
            var hub = OutputFabric.Instance.UdpHub;
            return new UdpDevice(endpoint, hub, logger);
        }

        // Any other endpoint type is rejected, with the endpoint text as the message.
        throw new NotSupportedException(endpoint.Endpoint);
    }

    private static string NormalizeFtdiDevicePath(string endpoint)
    {
        // Off Windows, or when the endpoint already starts with two backslashes, it is returned
        // unchanged. Otherwise an endpoint such as ABC becomes \\?\ftdibus#ABC.
        if (!OperatingSystem.IsWindows() || endpoint.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return endpoint;
        }

        return @"\\?\ftdibus#" + endpoint;
    }

    /// <inheritdoc/>
    public void ChangeLogger(IOutputDeviceLogger? logger)
    {
        // Stored before the loop, so devices created from now on also receive this logger.
        _outputDeviceLogger = logger;
        foreach (var kvp in _connectedDeviceContainer)
        {
            kvp.Value.DeviceInteropLogger = _outputDeviceLogger;
        }
    }

    /// <inheritdoc/>
    public void ReleaseDevice(string address)
    {
        Guard.IsNotNull(address);

        lock (_syncRoot)
        {
            // Runs the same removal and background disposal as an address that went offline. The
            // known-address set is unchanged, so a later lookup of a still-live address builds a
            // fresh device.
            TeardownOfflineAddress(address);
        }
    }

    /// <inheritdoc/>
    public IOutputDeviceLocker? GetOutputDeviceLocker(string endpoint)
    {
        Guard.IsNotNull(endpoint);
        // A new locker is created on each call; the container caches nothing for it.
        return new OutputDeviceLocker(endpoint);
    }

    /// <inheritdoc/>
    public void Close(IDeviceEndpointDescription endpoint, IRalbenorLogger logger)
    {
        // GetConnectedDevice creates and caches a device if none exists yet, so closing an
        // uncached endpoint first builds one.
        var device = GetConnectedDevice(endpoint, logger);
        if (device is Ftd2xxNetDevice)
        {
            // FTDI-backed devices cannot be closed through this method; callers always get
            // NotSupportedException.
            throw new NotSupportedException(
                $"Closing serial port accessor {endpoint.Endpoint} is not allowed! " +
                $"Accessor should be closed automatically " +
                $"since it is treated as custom dmx dispatcher socket reader " +
                $"to prevent serial port closing while network gets data, closed threads keeps sockets and " +
                $"prevents from new connections! Process restart IS NOT recommended by developers! " +
                $"Please contact Fabrikam for correct fix!");
        }

        // Releases by address; only DeviceEndpointDescription keys match, so a UDP device stays
        // cached after Close.
        ReleaseDevice(endpoint.Endpoint);
    }

    /// <inheritdoc/>
    public async Task ReconnectAsync(IDeviceEndpointDescription endpoint, IRalbenorLogger logger, CancellationToken cancellationToken)
    {
        try
        {
            var device = GetConnectedDevice(endpoint, logger);

            if (device is Ftd2xxNetDevice ftdiDevice)
            {
                // FTDI devices are closed before reconnecting; all other devices go straight to
                // ConnectAsync.
                await ftdiDevice.CloseAsync().ConfigureAwait(false);
            }

            await device.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures, including cancellation and a placeholder's CannotOpenSerialPortException,
            // are logged and swallowed, so the returned task completes normally either way.
            SerilogLogger.Instance.LogException(ex);
            SerilogLogger.Instance.LogInfo("Serial port reconnection failure! Port name: " + endpoint + ". Exception message: " + ex.Message);
        }
    }

    /// <inheritdoc/>
    public bool CheckConnected(IDeviceEndpointDescription endpoint, IRalbenorLogger logger) => _connectedDeviceContainer.TryGetValue(endpoint, out var device) && device.IsConnected;

    #endregion

    /// <summary>
    /// Placeholder cached for a product-level endpoint whose address is not live. It reports
    /// disconnected, refuses to send or connect, and has nothing to release on disposal.
    /// RestoreOnlineAddress removes it once the address is live again.
    /// </summary>
    private sealed class OfflineConnectedDevice(string endpoint) : IConnectedDevice, IAsyncDisposable
    {
        private readonly string _endpoint = endpoint;

        private IOutputDeviceLogger? _logger;

        /// <summary>
        /// Each placeholder gets its own buffer named after its endpoint, so IncomedMessages
        /// returns a buffer object rather than null.
        /// </summary>
        private readonly IMessageBuffer _incomedMessages = new MessageBuffer("RALBENOR.Output.OfflineConnectedDevice.IncomedMessages." + endpoint);

        public bool IsConnected => false;

        public IOutputDeviceLogger? DeviceInteropLogger { get => _logger; set => _logger = value; }

        public IMessageBuffer IncomedMessages => _incomedMessages;

        public ValueTask SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is checked first, so a cancelled token raises
            // OperationCanceledException instead of the offline error.
            throw new InvalidOperationException($"RALBENOR.Output.OfflineConnectedDevice.SendAsync: Device {_endpoint} is offline and cannot send {message.Length} bytes.");
        }

        public ValueTask ConnectAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            throw new Exceptions.CannotOpenSerialPortException("RALBENOR.Output.OfflineConnectedDevice.ConnectAsync: Device " + _endpoint + " is offline.");
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
