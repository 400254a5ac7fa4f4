using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Disposables;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Adapters;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Services;
using RALBENOR.Midi;
using RALBENOR.Mutations;
using RALBENOR.Mutations.DevicePatch;
using RALBENOR.Merge;
using RALBENOR.Merge.Security;
using RALBENOR.Output.Adapters;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Output.ArtNetScan;
using RALBENOR.Output.ArtNetSend;
using RALBENOR.Output.DeviceRegistry;
using RALBENOR.Output.Exceptions;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.Midi;
using RALBENOR.Output.Network;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.OutputDevices.ArtNet;
using RALBENOR.Output.OutputDevices.ESP;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Output.ProManaged;
using RALBENOR.Output.ProManaged.DinPixie;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Output.Usb;
using RALBENOR.Output.Usb.Platform;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using DORMEREL.Devices;
using ReactiveUI;
using IArtNetReceiver = RALBENOR.Output.ArtNetReceive.IArtNetReceiver;

namespace RALBENOR.Output;

/// <summary>
///     Handles output device communication via direct adapters.
/// </summary>
public sealed class OutputService : ReactiveObject, IOutputService
{
    private bool usbEnabledFlag;

    private bool artnetEnabledFlag;

    private bool footswitchEnabled;

    public bool UsbEnabledFlag
    {
        get => usbEnabledFlag;
        set => this.RaiseAndSetIfChanged(ref usbEnabledFlag, value);
    }

    public bool ArtnetEnabledFlag
    {
        get => artnetEnabledFlag;
        set => this.RaiseAndSetIfChanged(ref artnetEnabledFlag, value);
    }

    public bool FootswitchEnabled
    {
        get => footswitchEnabled;
        set => this.RaiseAndSetIfChanged(ref footswitchEnabled, value);
    }

    /// <summary>Optional poison store.</summary>
    public IPoisonStore? PoisonStore { get; set; }

    /// <summary>Density guard. When set, a patch state with more desired outputs than this value poisons the store.</summary>
    public int ExpectedMaxDevices { get; set; }

    private readonly object syncRoot = new();
    private volatile DeviceSnapshot? pendingSnapshot;
    private Timer? snapshotApplyTimer;
    private readonly ConcurrentDictionary<string, IOutputDevice> connectedDeviceRegistry;
    private readonly ConcurrentDictionary<string, RalbenorHwGatewayListener> ralbenorHwGatewayListeners = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> pendingRalbenorHwListenerStarts = new(StringComparer.Ordinal);

    /// <summary>
    ///     Immutable adapter store replaced atomically via volatile write on device config changes
    ///     so that the render thread can dispatch without holding a lock.
    /// </summary>
    private volatile ImmutableDictionary<string, IOutputAdapter> adapters =
        ImmutableDictionary<string, IOutputAdapter>.Empty
            .WithComparers(StringComparer.OrdinalIgnoreCase);

    private readonly object artNetSendSocketSync = new();
    private CompositeDisposable compositeDisposable = [];
    private CompositeDisposable compositeMidiDisposable = [];
    private readonly IUsbDeviceWatcher usbDeviceWatcher;
    private readonly IArtNetReceiver artNetReceiver;
    private readonly IArtNetSender artNetSender;
    private readonly ArtNetScanService artNetScanService;
    private readonly IRalbenorLogger ralbenorLogger;
    private IRalbenorLogger RalbenorLogger => ralbenorLogger;
    private readonly IOutputDeviceClassificator outputDeviceClassificator;
    public IOutputDeviceClassificator OutputDeviceClassificator => outputDeviceClassificator;
    private readonly IOutputHub outputHub;
    public IOutputHub OutputHub => outputHub;
    private readonly IDataFabric dataFabric;
    private readonly IDevicePatchStore patchStore;
    private readonly IMutationDispatcher dispatcher;
    private readonly INotificationService notificationService;
    private volatile bool artNetSendSocketBindFailed;
    private readonly IDeviceRegistry deviceRegistry;
    public IDeviceRegistry DeviceRegistry => deviceRegistry;
    private readonly DeviceScanOrchestrator deviceScanOrchestrator;
    private IDisposable? patchStoreSubscription;
    private volatile ushort artNetSendFromPort;
    private Socket? sharedArtNetSendSocket;
    private IOutputDeviceLogger? outputDeviceLogger;
    private readonly IFootswitchService footswitchService;
    private readonly ITimingProvider timingProvider;

    public OutputService(
        ITimingProvider timingProvider,
        IRalbenorLogger ralbenorLogger,
        IFilesystemProvider filesystemProvider,
        IDevicePatchStore patchStore,
        IMutationDispatcher dispatcher,
        INotificationService notificationService,
        IEnumerable<OutputConfig>? previousConfigs = null,
        ConcurrentDictionary<string, IOutputDevice>? outputDeviceRegistry = null,
        IOutputDeviceClassificator? deviceClassificator = null,
        IOutputHub? outputHub = null,
        IDataFabric? dataFabric = null,
        IArtNetReceiver? artNetReceiver = null,
        IArtNetSender? artNetSender = null,
        ArtNetScanService? artNetScanService = null)
    {
        this.timingProvider = timingProvider ??
                              throw new ArgumentNullException(nameof(timingProvider));

        this.ralbenorLogger = ralbenorLogger ?? throw new ArgumentNullException(nameof(ralbenorLogger));
        outputDeviceClassificator = deviceClassificator ?? new OutputDeviceClassificator();

        Guard.IsNotNull(filesystemProvider, nameof(filesystemProvider));

        Guard.IsNotNull(patchStore, nameof(patchStore));
        this.patchStore = patchStore;
        this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        this.notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        this.outputHub = outputHub ?? OutputFabric.Instance.OutputHub;
        this.dataFabric = dataFabric ?? DataFabric.Instance;
        footswitchService = new FootswitchService();

        this.connectedDeviceRegistry = outputDeviceRegistry ?? new ConcurrentDictionary<string, IOutputDevice>();
        this.usbDeviceWatcher = CreatePlatformUsbWatcher();

        this.artNetReceiver = artNetReceiver ??
                              throw new ArgumentNullException(nameof(artNetReceiver));

        this.artNetSender = artNetSender ??
                            throw new ArgumentNullException(nameof(artNetSender));

        this.artNetScanService = artNetScanService ??
                                 throw new ArgumentNullException(nameof(artNetScanService));

        this.artNetScanService.RalbenorLogger = ralbenorLogger;
        previousOutputConfigs = [];
        deviceRegistry = new DeviceRegistry.DeviceRegistry(timingProvider);
        // UsbWatcherBridge (hot-plug -> registry) stays out of the build: it rests on universe counts and serial markers the tree does not hold.

        // Attach the shared registry to the per-device statics.
        DeviceContainer.Instance.AttachDeviceRegistry(DeviceRegistry);
        // DinPixieUnitRegistry (DinPixie V2 units) stays out of the build with the V2 session.

        var deviceDetector = OutputFabric.Instance.GetEspDeviceDetector(ralbenorLogger);
        deviceScanOrchestrator = new DeviceScanOrchestrator(DeviceRegistry, this.artNetScanService, deviceDetector, timingProvider, ralbenorLogger, usbDeviceWatcher);
        DeviceRegistry.SnapshotChanged += OnRegistrySnapshotChanged;
        snapshotApplyTimer = new Timer(OnSnapshotApplyTimerElapsed);
        patchStoreSubscription = this.patchStore.StateChanged.Subscribe(ApplyDevicePatchState);

        usbDeviceWatcher.Start();
        Initialize(previousConfigs);
    }

    #region ScanAsync

    /// <inheritdoc />
    public async Task ScanForDevicesAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (DeviceRegistry.IsScanning)
            {
                return;
            }

            await Task.Run(async () =>
            {
                ResetFootSwitch();
                OutputDeviceClassificator.ClearDeviceCache();
                connectedDeviceRegistry.ForEach(device => device.Value.Close());
                connectedDeviceRegistry.Clear();

                foreach (RalbenorHwGatewayListener listener in ralbenorHwGatewayListeners.Values)
                {
                    listener.Dispose();
                }

                ralbenorHwGatewayListeners.Clear();
                await deviceScanOrchestrator.ScanAsync(cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ralbenorLogger.LogException(exception);
        }
    }

    #endregion

    #region DispatchFrameAsync

    /// <inheritdoc />
    /// <remarks>
    ///     Reads the immutable adapter and routing snapshots once so an in-flight dispatch is
    ///     unaffected by a concurrent device config change.
    /// </remarks>
    public async ValueTask DispatchFrameAsync(IOutputSnapshot snapshot, CancellationToken ct)
    {
        var currentAdapters = adapters;
        var routing = patchStore.Current.Routing;
        await OutputServiceDispatcher.DispatchAsync(currentAdapters, routing, snapshot, ct, null).ConfigureAwait(false);
    }

    #endregion

    /// <inheritdoc />
    public void Shutdown()
    {
        // Swap to an empty adapter store first so that an in-flight render tick sees nothing to dispatch.
        adapters = ImmutableDictionary<string, IOutputAdapter>.Empty
            .WithComparers(StringComparer.OrdinalIgnoreCase);

        try
        {
            sharedArtNetSendSocket?.Dispose();
            sharedArtNetSendSocket = null;
        }
        catch (Exception)
        {
            // Do not fail the process if the socket cannot be disposed.
        }

        try
        {
            connectedDeviceRegistry.ForEach(device =>
            {
                try
                {
                    device.Value.Close();
                }
                catch (Exception)
                {
                }
            });
            connectedDeviceRegistry.Clear();
        }
        catch (Exception)
        {
            // Even if the devices cannot be closed, the registry can be cleared.
        }

        try
        {
            outputHub.Dispose();
        }
        catch (Exception)
        {
        }

        try
        {
            usbDeviceWatcher.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    ///     Diffs the desired set of enabled and connected outputs (drawn from the post-mutation
    ///     patch state) against the currently open adapter store. Adapters for surviving outputs
    ///     are reused unchanged. Adapters no longer in the desired set are closed and disposed.
    ///     Newly desired outputs have adapters created and opened.
    /// </summary>
    /// <remarks>
    ///     Re-evaluates <c>UsbEnabledFlag</c>/<c>ArtnetEnabledFlag</c>, the footswitch and the
    ///     RalbenorHw listeners from the same post-patch state.
    /// </remarks>
    private void ApplyDevicePatchState(DevicePatchState state)
    {
        // Reads the adapter store once; every diff below is taken against this snapshot, and the
        // new store is published in a single volatile write so the render thread never sees a
        // half-built map.
        ImmutableDictionary<string, IOutputAdapter> previous = this.adapters;
        ImmutableDictionary<string, IOutputAdapter>.Builder builder = previous.ToBuilder();
        var desired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<IOutputAdapter>? toDispose = null;

        // Adapter keys are output addresses compared case-insensitively, so two devices that share
        // an output address share one adapter entry and the first one to create it wins.
        foreach (DeviceConfigState config in state.Devices)
        {
            DeviceRuntimeState? runtime = null;
            foreach (DeviceRuntimeState candidate in state.RuntimeStates)
            {
                if (candidate.DeviceId == config.DeviceId)
                {
                    runtime = candidate;
                    break;
                }
            }

            // A child device sends through its parent's wire, so a non-empty AddressForOutput
            // replaces the device's own address as the key.
            string address = config.AddressForOutput.Length > 0 ? config.AddressForOutput : config.Address;
            // A device without a runtime record, or one that is disabled or disconnected, is left
            // out of the desired set, and any adapter it had is disposed further down.
            if (runtime is not { IsEnabled: true, IsConnected: true })
            {
                continue;
            }

            desired.Add(address);

            // A surviving output keeps its open adapter. It is not rebuilt even if other config
            // fields changed, so only a change of address or connectivity reopens it.
            if (builder.ContainsKey(address))
            {
                continue;
            }

            // The adapter is created for the device that owns the wire for this output.
            DeviceConfigState? owner = OutputConnection.Owner(config, state.Devices);
            // CreateAdapter returns null for unsupported methods and on any failure. Such an
            // output stays in the desired set without an adapter, and it is tried again on the
            // next state change.
            IOutputAdapter? adapter = owner is null ? null : CreateAdapter(owner);
            if (adapter is null)
            {
                continue;
            }

            // The adapter is opened before it goes into the builder, so the render thread can only
            // ever see adapters that are already open.
            adapter.Open();
            builder[address] = adapter;
        }

        foreach (string oldAddress in previous.Keys)
        {
            if (desired.Contains(oldAddress))
            {
                continue;
            }

            // Remove returns false when the address was never in the builder. This guards the
            // dispose list against double entries.
            if (!builder.Remove(oldAddress))
            {
                continue;
            }

            toDispose ??= [];
            toDispose.Add(previous[oldAddress]);
        }

        // The new store is published before the old adapters are closed, so a render tick that
        // reads the new store never touches a closed adapter. A dispatch already in flight may
        // still hold the old snapshot.
        this.adapters = builder.ToImmutable();

        if (toDispose is not null)
        {
            foreach (IOutputAdapter adapter in toDispose)
            {
                adapter.Close();
                adapter.Dispose();
            }
        }

        // The density guard fires only when a store is set and ExpectedMaxDevices is positive.
        // With the default of 0 it is off. For example, max 8 with 9 desired outputs poisons the
        // store, while 8 desired outputs do not.
        switch (PoisonStore, ExpectedMaxDevices)
        {
            case var (store, max) when store is not null && max > 0 && desired.Count > max:
                store.Poison(PoisonSource.BehavioralQuarantine);
                break;
        }

        // This second pass uses the same post-patch state. A flag is set by any enabled device
        // whatever its connectivity, unlike the adapter pass, which also needs IsConnected.
        var usbFlag = false;
        var artNetFlag = false;
        DeviceConfigState? connectedFootswitchState = null;
        foreach (DeviceConfigState config in state.Devices)
        {
            DeviceRuntimeState? runtime = null;
            foreach (DeviceRuntimeState candidate in state.RuntimeStates)
            {
                if (candidate.DeviceId == config.DeviceId)
                {
                    runtime = candidate;
                    break;
                }
            }

            // A connected RalbenorHw is taken as the footswitch even while it is disabled, and it is
            // checked before the enabled filter. A standalone RalbenorFootswitch must be both enabled
            // and connected. The first match in device order wins.
            if (connectedFootswitchState is null &&
                runtime is not null &&
                runtime.IsConnected &&
                config.Type == DeviceType.RalbenorHw)
            {
                connectedFootswitchState = config;
            }

            if (runtime is null || !runtime.IsEnabled)
            {
                continue;
            }

            if (config.Method == OutputMethod.Serial)
            {
                usbFlag = true;
            }

            if (config.Method is OutputMethod.ArtNet or OutputMethod.ArtNetBroadCast)
            {
                artNetFlag = true;
            }

            if (connectedFootswitchState is null &&
                runtime.IsConnected &&
                config.Type == DeviceType.RalbenorFootswitch)
            {
                connectedFootswitchState = config;
            }
        }

        UsbEnabledFlag = usbFlag;
        ArtnetEnabledFlag = artNetFlag;

        if (connectedFootswitchState is not null)
        {
            OutputConfig outputConfig = AdaptDeviceConfigStateToOutputConfig(connectedFootswitchState);
            // Only RalbenorHw reports HasFootswitch. The adapted config always claims connected, so
            // CheckFootSwitch then rests on the classificator alone.
            outputConfig.HasFootswitch = connectedFootswitchState.Type == DeviceType.RalbenorHw;
            CheckFootSwitch(outputConfig);
        }
        else if (FootswitchEnabled)
        {
            ResetFootSwitch();
        }

        ApplyConnectivityAndFootswitch(state);
    }

    /// <summary>
    ///     RalbenorHw listener lifecycle is driven by <see cref="DeviceRuntimeState.IsConnected" />.
    ///     A connected RalbenorHw device gets an <see cref="RalbenorHwGatewayListener" /> started in the background
    ///     so the caller is not blocked; listeners of devices that are no longer connected are disposed.
    /// </summary>
    private void ApplyConnectivityAndFootswitch(DevicePatchState state)
    {
        var desiredRalbenorHwDeviceIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (DeviceConfigState config in state.Devices)
        {
            if (config.Type != DeviceType.RalbenorHw)
            {
                continue;
            }

            DeviceRuntimeState? runtime = null;
            foreach (DeviceRuntimeState candidate in state.RuntimeStates)
            {
                if (candidate.DeviceId == config.DeviceId)
                {
                    runtime = candidate;
                    break;
                }
            }

            if (runtime is null || !runtime.IsConnected)
            {
                continue;
            }

            desiredRalbenorHwDeviceIds.Add(config.DeviceId);

            // TryAdd on the pending set makes sure only one background start runs per device. A
            // second patch state that arrives while a start is in flight skips it.
            if (ralbenorHwGatewayListeners.ContainsKey(config.DeviceId) ||
                !pendingRalbenorHwListenerStarts.TryAdd(config.DeviceId, 0))
            {
                continue;
            }

            string deviceId = config.DeviceId;
            OutputConfig adapted = AdaptDeviceConfigStateToOutputConfig(config);
            // The serial number is preferred as the listener endpoint, and the address is used
            // when the serial number is empty.
            string endpoint = config.SerialNumber.Length > 0 ? config.SerialNumber : config.Address;

            // The listener is started off the calling thread so the patch-state callback is not
            // blocked by opening the device. Failures are only logged, and the device is retried
            // on the next state change because the finally block clears the pending mark.
            _ = Task.Run(() =>
                {
                    try
                    {
                        var listener = new RalbenorHwGatewayListener(
                            OutputDeviceClassificator.GetRalbenorHwDevice(adapted, OutputHub),
                            DeviceRegistry,
                            deviceId,
                            endpoint);

                        // If a listener for this id appeared meanwhile, it is overwritten without
                        // being disposed.
                        if (!ralbenorHwGatewayListeners.TryAdd(deviceId, listener))
                        {
                            ralbenorHwGatewayListeners[deviceId] = listener;
                        }

                        RalbenorLogger.LogDebug("Started ralbenorHw listener for device " + deviceId);
                    }
                    catch (Exception exception)
                    {
                        RalbenorLogger.LogInfo("Could not start ralbenorHw listener for " + deviceId + " — " + exception.Message);
                    }
                    finally
                    {
                        _ = pendingRalbenorHwListenerStarts.TryRemove(deviceId, out _);
                    }
                });
        }

        // Stale ids are gathered first and removed afterwards, so the concurrent dictionary is not
        // changed by this method while it is being enumerated.
        List<string>? staleIds = null;
        foreach (KeyValuePair<string, RalbenorHwGatewayListener> entry in ralbenorHwGatewayListeners)
        {
            if (desiredRalbenorHwDeviceIds.Contains(entry.Key))
            {
                continue;
            }

            staleIds ??= [];
            staleIds.Add(entry.Key);
        }

        if (staleIds is null)
        {
            return;
        }

        foreach (string deviceId in staleIds)
        {
            RalbenorLogger.LogDebug("Stopping ralbenorHw listener for device " + deviceId);
            if (ralbenorHwGatewayListeners.TryRemove(deviceId, out RalbenorHwGatewayListener? listener))
            {
                listener.Dispose();
            }
        }
    }

    private Socket? AcquireArtNetSendSocket()
    {
        // This check is done without the lock as a fast path. Once a bind has failed, ArtNet
        // adapters fall back to their own sockets until the port is changed again, which clears
        // this flag.
        if (artNetSendSocketBindFailed)
        {
            return null;
        }

        var lockTaken = false;
        try
        {
            System.Threading.Monitor.Enter(artNetSendSocketSync, ref lockTaken);

            // The flag and the socket are checked again under the lock, so callers that race here
            // create and bind at most one shared socket.
            if (artNetSendSocketBindFailed)
            {
                return null;
            }

            if (sharedArtNetSendSocket is not null)
            {
                return sharedArtNetSendSocket;
            }

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // Each socket option is best effort. A platform that rejects one still gets a socket,
            // and only a bind failure disables sharing.
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
            catch (SocketException)
            {
            }

            try
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.Broadcast, true);
            }
            catch (SocketException)
            {
            }

            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            }
            catch (SocketException)
            {
            }

            try
            {
                // Binds to all interfaces on the configured source port. A port already in use
                // ends up in the catch below.
                socket.Bind(new IPEndPoint(IPAddress.Any, artNetSendFromPort));
            }
            catch (SocketException exception)
            {
                socket.Dispose();
                artNetSendSocketBindFailed = true;
                ralbenorLogger.LogException(exception);
                ralbenorLogger.LogDebug($"ArtNet output adapters failed to bind source port {artNetSendFromPort}; the port may already be in use.");
                // Users are notified once per port, because the flag set above makes every later
                // call return before it reaches this point until the port changes.
                notificationService.Notify(
                    new AppNotification(
                        Title: "ArtNet output could not start",
                        Message: "ArtNet output could not use port {Port}. Close the application using that port, then try again.",
                        Level: NotificationLevel.Error,
                        MessageArgs: [artNetSendFromPort]));
                return null;
            }

            sharedArtNetSendSocket = socket;
            return socket;
        }
        finally
        {
            if (lockTaken)
            {
                System.Threading.Monitor.Exit(artNetSendSocketSync);
            }
        }
    }

    private IOutputAdapter? CreateAdapter(DeviceConfigState config)
    {
        try
        {
            if (config.Method is OutputMethod.ArtNet or OutputMethod.ArtNetBroadCast)
            {
                if (IPAddress.TryParse(config.Address, out IPAddress? parsedAddress))
                {
                    // Port 0 means no fixed source port, so each adapter gets its own socket. A
                    // failed shared bind falls through to the same path.
                    if (artNetSendFromPort > 0)
                    {
                        Socket? artNetSendSocket = AcquireArtNetSendSocket();

                        if (artNetSendSocket is not null)
                        {
                            return new ArtNetOutputAdapter(parsedAddress, artNetSendSocket);
                        }
                    }

                    return new ArtNetOutputAdapter(parsedAddress);
                }
            }

            if (config.Method == OutputMethod.Serial)
            {
                if (config.Type == DeviceType.RalbenorHw)
                {
                    return CreateRalbenorHwAdapter(config);
                }

                return CreateUsbDmxAdapter(config);
            }

            return null;
        }
        catch (Exception exception)
        {
            RalbenorLogger.LogException(exception);
            RalbenorLogger.LogDebug(
                $"Could not create output adapter for device {config.DeviceId}: ({config.Method}) at {config.Address}");
            return null;
        }
    }

    private IOutputAdapter? CreateUsbDmxAdapter(DeviceConfigState config)
    {
        try
        {
            OutputConfig outputConfig = AdaptDeviceConfigStateToOutputConfig(config);
            // Connected devices are shared by address, so an RalbenorHw and a USB adapter at the same
            // address reuse one open connection.
            IOutputDevice oldAdapter = GetOrAddConnectedDevice(outputConfig);

            if (oldAdapter is DmxOutputProManagedDeviceAdapter proManagedAdapter)
            {
                IProManagedDevice driver = proManagedAdapter.ProDevice;

                // Only device types that support per-universe addressing and have a Pixie driver
                // get the Pixie adapter. Other managed drivers send everything on universe 0.
                if (DeviceUniverseCapabilities.SupportsPerUniverseAddressing(config.Type) &&
                    driver is IPixieDriver pixieDriver)
                {
                    // DinPixieOutputAdapter (V1 or V2 by the unit registry) stays out of the build with
                    // the DinPixie V2 session; its V1 path is this patched-universe adapter.
                    return new UsbDmxOutputAdapter(config.Address, pixieDriver.SendPatchedUniverseAsync, true);
                }

                // The universe argument is ignored, and every frame goes to driver universe 0.
                return new UsbDmxOutputAdapter(config.Address, (_, data, ct) => driver.SendDmxAsync(0, data, ct));
            }

            return new UsbDmxOutputAdapter(config.Address, (_, data, ct) => oldAdapter.SendRawDataAsync(data, ct));
        }
        catch (Exception exception)
        {
            RalbenorLogger.LogException(exception);
            return null;
        }
    }

    /// <summary>
    ///     Creates an output adapter for an RalbenorHw device. DMX goes out through the managed driver,
    ///     universe device updates through <see cref="IRalbenorHwDevice.SendDmxUniverseDeviceUpdateAsync" />.
    ///     Devices without a managed driver fall back to <see cref="CreateUsbDmxAdapter" />.
    /// </summary>
    private IOutputAdapter? CreateRalbenorHwAdapter(DeviceConfigState config)
    {
        try
        {
            OutputConfig outputConfig = AdaptDeviceConfigStateToOutputConfig(config);
            IOutputDevice connectedDevice = GetOrAddConnectedDevice(outputConfig);

            // A device that is not pro-managed has no managed driver, so it falls back to the
            // plain USB path.
            if (connectedDevice is not DmxOutputProManagedDeviceAdapter proManagedAdapter)
            {
                return CreateUsbDmxAdapter(config);
            }

            IProManagedDevice driver = proManagedAdapter.ProDevice;
            IRalbenorHwDevice ralbenorHwDevice = OutputDeviceClassificator.GetRalbenorHwDevice(outputConfig, OutputHub);

            return new RalbenorHwConnectionAdapter(
                config.Address,
                (_, data, ct) => driver.SendDmxAsync(0, data, ct),
                (data, destination, port, ct) => ralbenorHwDevice.SendDmxUniverseDeviceUpdateAsync(data, destination, port, ct));
        }
        catch (Exception exception)
        {
            RalbenorLogger.LogException(exception);
            return null;
        }
    }

    /// <summary>
    /// The adapted config always marks the device enabled and connected. Callers must filter on
    /// runtime state themselves.
    /// </summary>
    private static OutputConfig AdaptDeviceConfigStateToOutputConfig(DeviceConfigState config) => new()
    {
        Address = config.Address,
        Type = config.Type,
        Method = config.Method,
        Name = config.DisplayName,
        DeviceName = config.DisplayName,
        UniverseCount = config.UniverseCount,
        IsEnabled = true,
        IsConnected = true
    };

    /// <inheritdoc />
    public Task ReconnectAsync(IOutputDevice device) => ReconnectAsync(device, CancellationToken.None);

    /// <inheritdoc />
    public async Task ReconnectAsync(IOutputDevice device, CancellationToken cancellationToken)
    {
        Guard.IsNotNull(device, nameof(device));

        try
        {
            await device.ReconnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            RalbenorLogger.LogException(exception);
            RalbenorLogger.LogInfo("Could not reconnect device: " + exception.Message);
        }
    }

    /// <summary>
    ///     Supports synchronization of Logger instance across shared classes.
    /// </summary>
    public IOutputDeviceLogger? OutputDeviceLogger
    {
        get => outputDeviceLogger;

        set
        {
            outputDeviceLogger = value;
            connectedDeviceRegistry.ForEach(i => i.Value.DeviceInteropLogger = outputDeviceLogger);

            DeviceContainer.Instance.ChangeLogger(outputDeviceLogger);
        }
    }

    /// <inheritdoc />
    public IFootswitch GetOrCreateFootswitch(OutputConfig config)
    {
        Guard.IsNotNull(config, nameof(config));
        // Only one footswitch adapter stays alive at a time. The previous one is disposed even if
        // no implementation matches and this call then throws.
        compositeDisposable.Dispose();
        compositeDisposable = [];

        // DMXIS is checked first, so a config that both checks accept gets the DMXIS footswitch.
        if (outputDeviceClassificator.IsDmxis(config))
        {
            var footswitch = new DmxisFootswitch();
            var adapter = new DmxisFootswitchAdapter(config, footswitch, outputHub);
            compositeDisposable.Add(adapter);

            return footswitch;
        }
        else
        {
            if (outputDeviceClassificator.IsRalbenorHwDevice(config))
            {
                var footswitch = new RalbenorHwFootswitch();
                var adapter = new RalbenorHwFootswitchAdapter(config, footswitch, outputHub);
                compositeDisposable.Add(adapter);

                return footswitch;
            }
        }

        throw new NotSupportedException("Could not find a valid Footswitch implementation for OutputConfig: "
                                        + config.DeviceName);
    }

    /// <inheritdoc />
    public IMidiDevice GetOrCreateMidiDevice(OutputConfig config)
    {
        Guard.IsNotNull(config, nameof(config));
        // As with footswitches, only the latest MIDI adapter is kept, and the earlier one is
        // disposed before classification.
        compositeMidiDisposable.Dispose();
        compositeMidiDisposable = [];

        if (outputDeviceClassificator.IsRalbenorHwDevice(config))
        {
            var midi = new RalbenorHwDeviceMidi();
            var adapter = new RalbenorHwDeviceMidiAdapter(config, midi, outputHub, DeviceFabric.Instance);
            compositeMidiDisposable.Add(adapter);

            return midi;
        }

        throw new NotSupportedException("Could not find a valid Midi implementation for OutputConfig: "
                                        + config.DeviceName);
    }

    private OutputConfig[] previousOutputConfigs;

    private void SetPreviouslyStoredConfigs(IEnumerable<OutputConfig> outputConfigs)
    {
        previousOutputConfigs = [.. outputConfigs];
        DeviceRegistry.LoadSavedPreferences(previousOutputConfigs);
    }

    private void Initialize(IEnumerable<OutputConfig>? outputConfigs)
    {
        try
        {
            SetPreviouslyStoredConfigs(outputConfigs ?? []);

            OutputConfig[] loadedPreviousOutputConfigs = [.. previousOutputConfigs];
            ClaudeDebugLog.Write(
                $"[OutputService.Initialize] previousOutputConfigs={loadedPreviousOutputConfigs.Length}");
            if (loadedPreviousOutputConfigs.Length > 0)
            {
                // Stored configs are merged onto the current patch state and pushed through the
                // store. That raises StateChanged and so runs ApplyDevicePatchState during
                // construction, because the subscription is made before Initialize.
                DevicePatchState patchState = OutputConfigXmlAdapter.FromXmlDtos(loadedPreviousOutputConfigs, patchStore.Current);
                ClaudeDebugLog.Write(
                    $"[OutputService.Initialize] seeded patch bindings={patchState.Bindings.Count} devices={patchState.Devices.Count}");

                // Seed the patch store with the stored configs.
                patchStore.Update(_ => patchState);
            }
        }
        catch (Exception exception)
        {
            ralbenorLogger.LogException(exception);
        }
    }

    private void OnRegistrySnapshotChanged(DeviceSnapshot snapshot)
    {
        // Only the latest snapshot is kept. A burst of registry changes fires the timer at once,
        // and a firing picks up whatever snapshot is newest by then, so intermediate snapshots may
        // be skipped.
        pendingSnapshot = snapshot;
        snapshotApplyTimer?.Change(0, Timeout.Infinite);
    }

    private void OnSnapshotApplyTimerElapsed(object? _)
    {
        ApplyPendingSnapshot();
    }

    private void ApplyPendingSnapshot()
    {
        // Translate the registry snapshot into patch-store device records on the UI thread.
        DeviceSnapshot? snapshot = pendingSnapshot;
        if (snapshot is null)
        {
            return;
        }

        _ = TimingProvider.ExecuteInUIThreadAsync(() =>
        {
            try
            {
                var configStates = new List<DeviceConfigState>();
                var runtimeStates = new List<DeviceRuntimeState>();

                foreach (ResolvedDevice device in snapshot.Devices)
                {
                    string deviceId = device.DeviceId;

                    // Resolve the parent's address for the address-for-output.
                    string addressForOutputValue = "";
                    // A child's AddressForOutput stays empty if its parent is not in the same
                    // snapshot. ApplyDevicePatchState then falls back to the child's own address.
                    if (device.ParentDeviceId.Length > 0)
                    {
                        foreach (ResolvedDevice candidate in snapshot.Devices)
                        {
                            if (candidate.DeviceId != device.ParentDeviceId)
                            {
                                continue;
                            }

                            addressForOutputValue = candidate.Address;
                            break;
                        }
                    }

                    configStates.Add(new DeviceConfigState
                    {
                        DeviceId = deviceId,
                        DisplayName = device.DisplayName ?? "",
                        Address = device.Address ?? "",
                        MacAddress = device.MacAddress ?? "",
                        SerialNumber = device.SerialNumber ?? "",
                        NetworkMask = device.NetworkMask ?? "",
                        Type = device.DeviceType,
                        Method = device.OutputMethod,
                        UniverseCount = device.UniverseCount,
                        OutputUniverseNumbers = new ImmutableListWithValueSemantics<ushort>(
                            device.OutputUniverseNumbers.IsDefault
                                ? new List<ushort>()
                                : device.OutputUniverseNumbers.ToList()),
                        IsConfigurable = device.IsConfigurable,
                        AddressForOutput = addressForOutputValue,
                        ParentDeviceId = device.ParentDeviceId ?? ""
                    });

                    runtimeStates.Add(new DeviceRuntimeState
                    {
                        DeviceId = deviceId,
                        IsConnected = device.ConnectionState != RALBENOR.Data.Models.Devices.DeviceConnectionState.Disconnected,
                        IsEnabled = device.IsEnabled,
                        CanBeEnabledByUser = true,
                        HasFootswitch = false,
                        HasMidi = false
                    });
                }

                dispatcher.Dispatch(
                    new ApplyDiscoverySnapshot(configStates, runtimeStates, PreserveStoreIsEnabled: true),
                    IntentSource.Engine);
            }
            catch (Exception exception)
            {
                ralbenorLogger.LogException(exception);
            }
        }, CancellationToken.None);
    }

    #region DeviceConnection

    /// <summary>
    ///     Tells the application to check the Foot Switch and pick it up as the main IFootSwitch instance globally.
    /// </summary>
    /// <param name="outputConfig">The OutputConfig value to check for Footswitch capabilities.</param>
    public void CheckFootSwitch(OutputConfig outputConfig)
    {
        // A null config or one that is not connected is ignored without resetting the current
        // footswitch. Callers reset it explicitly.
        if (outputConfig?.IsConnected == true && outputDeviceClassificator.IsFootswitchDevice(outputConfig))
        {
            IFootswitch fsw = GetOrCreateFootswitch(outputConfig);

            FootswitchService.UseFootswitch(fsw);
            FootswitchEnabled = true;
        }
    }

    /// <summary>
    ///     Resets the Footswitch implementation available in the Service. A new Footswitch will override the implementation
    ///     see <see cref="FootswitchService.UseFootswitch" />.
    /// </summary>
    public void ResetFootSwitch()
    {
        FootswitchService.UseFootswitch(null);
        FootswitchEnabled = false;
    }

    private IOutputDevice GetOrAddConnectedDevice(OutputConfig config)
    {
        lock (syncRoot)
        {
            // The lock makes lookup and creation one step, so two callers never create two
            // connections for the same address. The registry is keyed by exact address, unlike the
            // adapter store.
            connectedDeviceRegistry.TryGetValue(config.Address, out IOutputDevice? connectedAdapter);

            if (connectedAdapter is null)
            {
                connectedAdapter = CreateConnectedDevice(config);

                if (connectedAdapter is null)
                {
                    // CreateConnectedDevice throws instead of returning null for unsupported
                    // configs. This guard covers a null result only.
                    throw new Exception("Could not create connection for device: " + config.DeviceName + " at " +
                                        config.Address);
                }

                if (!connectedDeviceRegistry.TryAdd(config.Address, connectedAdapter))
                {
                    _ = connectedDeviceRegistry.TryAdd(config.Address, connectedAdapter);
                }
            }

            // The logger is set on every lookup, so connections created before a logger change
            // still pick up the current logger.
            connectedAdapter.DeviceInteropLogger = OutputDeviceLogger;
            return connectedAdapter;
        }
    }

    #endregion

    #region Factory

    /// <summary>
    ///     Returns a collection of object descriptions for ArtNet input devices that can be selected by the user.
    /// </summary>
    /// <returns>The object descriptions.</returns>
    public IEnumerable<IDeviceDescription> GetArtNetInputDevices() =>
        ArtNetSend.ArtNetNetworkHelper.GetArtNetInputDevices();

    /// <summary>
    ///     Returns a collection of object descriptions for output devices that can be selected as a DMX input.
    /// </summary>
    /// <returns>The object descriptions.</returns>
    public IEnumerable<IDeviceDescription> GetDmxInputDevices()
    {
        return patchStore.Current.Devices
            .Where(device => outputDeviceClassificator.SupportsDmxInput(new OutputConfig
            {
                Type = device.Type,
                Method = device.Method
            }))
            .Select(device => new DmxInputDeviceDescription(new OutputConfig
            {
                Address = device.Address,
                Type = device.Type,
                Method = device.Method,
                Name = device.DisplayName,
                DeviceName = device.DisplayName
            }))
            .ToArray();
    }

    /// <summary>
    ///     Creates an object which can handle the connection with the given Device Description. It is the caller's
    ///     responsibility to dispose the created object.
    /// </summary>
    /// <param name="deviceDescription">The Object which describes the Device for the ArtNet connection.</param>
    /// <returns>The receiver instance which must be disposed by the caller.</returns>
    public IUniverseReceiver CreateReceiver(IDeviceDescription deviceDescription)
    {
        Guard.IsNotNull(deviceDescription, nameof(deviceDescription));

        return deviceDescription switch
        {
            // ArtNetFeedbackSubscription needs a NetworkAddressClassificator, which rests on hidden
            // values (bb/bc) and stays out of the build.
            ArtNetDeviceDescription artNetDeviceDescription => throw new NotSupportedException(
                $"{artNetDeviceDescription.Name}: Art-Net feedback needs the network address classificator, which is not in the build"),
            DmxInputDeviceDescription dmxInputDeviceDescription =>
                CreateReceiver(outputDeviceClassificator.IsDmxUsbProMk2(dmxInputDeviceDescription.Config)
                    ? new DmxUsbProMk2Device(outputDeviceClassificator, dmxInputDeviceDescription.Config, outputHub)
                    : CreateDmxUsbDevice(dmxInputDeviceDescription.Config)),
            _ => throw new NotSupportedException(deviceDescription.GetType().Name)
        };
    }

    /// <summary>
    ///     Creates an instance of an object that can access a USB DMX output device to send DMX data. It is the caller's
    ///     responsibility to dispose the returned instance.
    /// </summary>
    /// <param name="config">The Config value holding the device configuration.</param>
    /// <returns>An instance of the access object.</returns>
    public IDmxUsbDevice CreateDmxUsbDevice(OutputConfig config) =>
        new DmxUsbDevice(outputDeviceClassificator, config, outputHub);

    /// <summary>
    ///     Creates an object which receives DMX data from the given USB DMX device. It is the caller's
    ///     responsibility to dispose the created object.
    /// </summary>
    /// <param name="dmxUsbDevice">The IDmxUsbDevice value describing access to the DMX device.</param>
    /// <returns>The receiver instance which must be disposed by the caller.</returns>
    public IUniverseReceiver CreateReceiver(IDmxUsbDevice dmxUsbDevice) => new DmxUniverseReceiver(dmxUsbDevice);

    /// <summary>
    ///     Creates a localhost Art-Net receiver description using the given name.
    /// </summary>
    /// <param name="name">The receiver name.</param>
    /// <returns>The receiver description.</returns>
    public IDeviceDescription CreateLocalhostArtNetReceiverDescription(string name)
    {
        Guard.IsNotNull(name, nameof(name));

        return new ArtNetDeviceDescription(
            name,
            "Localhost Art-Net Receiver",
            IPAddress.Loopback.ToString(),
            IPAddress.Broadcast.ToString()) { Port = ArtNetDmxData.DefaultPort };
    }

    private IOutputDevice? CreateConnectedDevice(OutputConfig config)
    {
        RalbenorLogger.LogDebug("CreateConnectedDevice: " + config + " on Thread: "
                           + Environment.CurrentManagedThreadId);

        // Pro-managed devices take precedence over plain FTDI devices when both checks match.
        if (outputDeviceClassificator.IsProManagable(config))
        {
            return new DmxOutputProManagedDeviceAdapter(
                config,
                outputDeviceClassificator,
                outputHub,
                DeviceContainer.Instance,
                ralbenorLogger,
                timingProvider);
        }

        if (outputDeviceClassificator.IsFtdiDevice(config))
        {
            return new DmxOutputDevice(
                outputHub.CreateDeviceEndpointDescription(config),
                outputHub,
                DeviceContainer.Instance,
                timingProvider,
                ralbenorLogger,
                config.Type,
                config.DeviceName);
        }

        throw new NotSupportedException($"Could not find a valid driver interface for OutputConfig: {config}");
    }

    /// <summary>
    ///     Builds <see cref="OutputConfig" /> DTOs from the current patch store. The shell layer owns
    ///     persistence timing and serializer selection, so the service only supplies the DTO projection.
    /// </summary>
    public IEnumerable<OutputConfig> GetConfigsToStore() =>
        OutputConfigXmlAdapter.ToXmlDtos(patchStore.Current);

    #endregion

    #region Properties

    /// <summary>
    ///     Facade exposing available Footswitch.
    /// </summary>
    public IFootswitchService FootswitchService => footswitchService;

    /// <summary>
    ///     Facade on top of System.Reactive.Concurrency.IScheduler aware of the SynchronizationContext.
    /// </summary>
    public ITimingProvider TimingProvider => timingProvider;

    #endregion

    /// <summary>
    ///     Updates the ArtNet send source UDP port and rebinds the ArtNet output adapters.
    /// </summary>
    /// <param name="artNetSendFromPort">The source UDP port for ArtNet output.</param>
    public void UpdateArtNetSendFromPort(ushort artNetSendFromPort)
    {
        // Setting the same port again does nothing, so open adapters and the socket are not
        // needlessly rebuilt.
        if (this.artNetSendFromPort == artNetSendFromPort)
        {
            return;
        }

        this.artNetSendFromPort = artNetSendFromPort;
        artNetSendSocketBindFailed = false;
        ReopenArtNetOutputAdapters();
    }

    /// <summary>
    ///     Replaces the ArtNet output adapters and the shared send socket so every ArtNet output is
    ///     rebound to <see cref="artNetSendFromPort" />.
    /// </summary>
    private void ReopenArtNetOutputAdapters()
    {
        // The old socket is detached first so AcquireArtNetSendSocket binds a new one. It is
        // disposed last, after the adapters that use it are closed.
        Socket? previousSocket = sharedArtNetSendSocket;
        sharedArtNetSendSocket = null;

        ImmutableDictionary<string, IOutputAdapter> currentAdapters = adapters;
        ImmutableDictionary<string, IOutputAdapter>.Builder builder = currentAdapters.ToBuilder();
        List<IOutputAdapter>? toDispose = null;

        foreach (KeyValuePair<string, IOutputAdapter> entry in currentAdapters)
        {
            (string address, IOutputAdapter adapter) = entry;
            if (adapter is not ArtNetOutputAdapter)
            {
                continue;
            }

            toDispose ??= [];
            toDispose.Add(adapter);

            // An ArtNet adapter whose key is not an IP address, such as a child's key, is removed
            // and not recreated. It comes back on the next patch state.
            if (IPAddress.TryParse(address, out IPAddress? parsedAddress))
            {
                ArtNetOutputAdapter replacement;
                Socket? artNetSendSocket = artNetSendFromPort > 0 ? AcquireArtNetSendSocket() : null;
                if (artNetSendSocket is not null)
                {
                    replacement = new ArtNetOutputAdapter(parsedAddress, artNetSendSocket);
                }
                else
                {
                    replacement = new ArtNetOutputAdapter(parsedAddress);
                }

                // Replacements are opened before the store is published, as in
                // ApplyDevicePatchState.
                replacement.Open();
                builder[address] = replacement;
            }
            else
            {
                _ = builder.Remove(address);
            }
        }

        adapters = builder.ToImmutable();

        if (toDispose is not null)
        {
            foreach (IOutputAdapter adapter in toDispose)
            {
                adapter.Close();
                adapter.Dispose();
            }
        }

        previousSocket?.Dispose();
    }

    private static IUsbDeviceWatcher CreatePlatformUsbWatcher()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsUsbDeviceWatcher();
        }

        // MacOsUsbDeviceWatcher stays out of the build (MacNativeMethods and UsbDeviceBroadcastReplay
        // are not in the tree), so macOS falls back to the null watcher.
        return new NullUsbDeviceWatcher();
    }

    /// <summary>
    ///     Walks every serial device in the patch model that is not behind an RalbenorHw, resolves or creates
    ///     its connection, reconnects it when it is down and dispatches the connectivity values that differ
    ///     from the patch state. Errors inside the probe are caught and logged.
    /// </summary>
    public async Task ProbeUsbConnectionsAsync(CancellationToken cancellationToken)
    {
        DevicePatchState patchSnapshot = patchStore.Current;
        List<(string DeviceId, bool IsConnected)>? diffs = null;

        foreach (DeviceConfigState device in patchSnapshot.Devices)
        {
            // Devices behind an RalbenorHw are reached through the RalbenorHw, so they have no serial
            // connection of their own to probe.
            if (device.Method != OutputMethod.Serial || OutputConnection.IsBehindRalbenorHw(device.Type))
            {
                continue;
            }

            try
            {
                // This may open a new connection for a device that has none yet. A serial port
                // that cannot be opened surfaces as CannotOpenSerialPortException.
                IOutputDevice connectedAdapter = GetOrAddConnectedDevice(AdaptDeviceConfigStateToOutputConfig(device));
                bool isConnected = connectedAdapter.IsConnected;
                if (!isConnected)
                {
                    await ReconnectAsync(connectedAdapter, cancellationToken).ConfigureAwait(false);
                    isConnected = connectedAdapter.IsConnected;
                }

                DeviceRuntimeState? runtime = null;
                foreach (DeviceRuntimeState candidate in patchSnapshot.RuntimeStates)
                {
                    if (candidate.DeviceId == device.DeviceId)
                    {
                        runtime = candidate;
                        break;
                    }
                }

                // Only values that differ from the patch state are dispatched, and a device with
                // no runtime record is never reported.
                if (runtime is not null && runtime.IsConnected != isConnected)
                {
                    diffs ??= [];
                    diffs.Add((device.DeviceId, isConnected));
                }
            }
            catch (CannotOpenSerialPortException)
            {
                DeviceRuntimeState? runtime = null;
                foreach (DeviceRuntimeState candidate in patchSnapshot.RuntimeStates)
                {
                    if (candidate.DeviceId == device.DeviceId)
                    {
                        runtime = candidate;
                        break;
                    }
                }

                // A port that cannot be opened counts as disconnected, but this is reported only
                // if the patch state still says the device is connected.
                if (runtime is not null && runtime.IsConnected)
                {
                    diffs ??= [];
                    diffs.Add((device.DeviceId, false));
                }
            }
            catch (Exception exception)
            {
                ralbenorLogger.LogException(exception);
            }
        }

        // All changes go out in one mutation, and nothing is dispatched when every device agrees
        // with the patch state.
        if (diffs is not null)
        {
            dispatcher.Dispatch(new SetDeviceConnectivity(diffs), null);
        }
    }
}
