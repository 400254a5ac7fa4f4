using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageHandlers;
using RALBENOR.Data;
using RALBENOR.Data.Logger;


namespace RALBENOR.Output.Network;

/// <summary>
/// Owns one UDP client per local port, shared by the listeners and the sends on that port. The same
/// client that receives also sends, so both use the bound port as the source port.
/// </summary>
public sealed class UdpHub : IUdpHub
{
    /// Some other things on the network send to port. port can only be bound by one program.
    /// There doesn't appear to be an error that makes this obvious, but this is what we're guessing/afraid of.
    private int _udpFailures;

    private DateTime _recentUdpFailureUtc;

    private bool _udpPaused;

    private static readonly TimeSpan UdpRetryDelay = TimeSpan.FromSeconds(2);

    private readonly ConcurrentDictionary<ushort, UdpClient> _senderClients;

    private readonly ConcurrentDictionary<ushort, Task> _receiveTasks;

    private readonly ConcurrentDictionary<ushort, List<ISourceMessageHandler>> _portListeners;

    private readonly ITimingProvider _timingProvider;

    private IRalbenorLogger _logger;

    private bool _disposed;

    public UdpHub(ITimingProvider timingProvider, IRalbenorLogger ralbenorLogger)
    {
        Guard.IsNotNull(timingProvider);
        Guard.IsNotNull(ralbenorLogger);

        _timingProvider = timingProvider;
        Logger = ralbenorLogger;

        _senderClients = new ConcurrentDictionary<ushort, UdpClient>();
        _portListeners = new ConcurrentDictionary<ushort, List<ISourceMessageHandler>>();
        _receiveTasks = new ConcurrentDictionary<ushort, Task>();
    }

    private ConcurrentDictionary<ushort, UdpClient> SenderClients => _senderClients;

    private ConcurrentDictionary<ushort, Task> ReceiveTasks => _receiveTasks;

    private ConcurrentDictionary<ushort, List<ISourceMessageHandler>> PortListeners => _portListeners;

    /// <inheritdoc />
    public ITimingProvider TimingProvider => _timingProvider;

    /// <inheritdoc />
    public IRalbenorLogger Logger
    {
        get => _logger;
        set => _logger = value;
    }

    public async Task RemoveListenerAsync(ushort port, ISourceMessageHandler handler, CancellationToken cancellationToken)
    {
        Guard.IsNotNull(handler);

        Task? task;

        // AddListener takes the same lock, so a handler added meanwhile either goes to a list that
        // stays, or finds the port's list, client and task all gone and gets new ones.
        lock (PortListeners)
        {
            if (!PortListeners.TryGetValue(port, out List<ISourceMessageHandler>? value))
            {
                return;
            }

            // List<T> is not thread-safe. Adding and removing handlers hold the lock, but a receive
            // iterating the list at the same time is not guarded here.
            value.Remove(handler);

            if (value.Any())
            {
                return;
            }

            // The client is closed before the receive task is awaited. Awaiting first would block
            // forever on a receive that never completes.
            if (!SenderClients.TryRemove(port, out UdpClient? udpClient))
            {
                return;
            }

            udpClient.Close();
            udpClient.Dispose();

            ReceiveTasks.TryRemove(port, out task);

            PortListeners.TryRemove(port, out _);
        }

        if (task != null)
        {
            await task.ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public void AddListener(ushort port, ISourceMessageHandler handler)
    {
        Guard.IsNotNull(handler);

        // The same lock as RemoveListenerAsync: the endpoint, list and task of a port are added
        // together, never between the removal's steps.
        lock (PortListeners)
        {
            try
            {
                UdpClient _ = GetOrCreateLocalEndpoint(port);
            }
            catch (SocketException e)
            {
                Logger.LogInfo($"Port {port} is probably in use by another program (error {e.SocketErrorCode})");

                return;
            }

            // The endpoint is created before the handler is registered. If binding fails, the
            // handler is never stored and no receive task is started.
            PortListeners.AddOrUpdate(port, _ => [handler], (_, handlers) =>
            {
                handlers.Add(handler);
                return handlers;
            });

            // At most one receive task runs per port. An existing task is kept, so adding a second
            // handler does not start a second loop.
            ReceiveTasks.AddOrUpdate(port, CreateReceiveTask, (_, task) => task);
        }
    }

    private UdpClient GetOrCreateLocalEndpoint(ushort port)
    {
        return SenderClients.AddOrUpdate(port, CreateListenerEndpoint, (_, udpClient) =>
        {
            return udpClient;
        });
    }

    private static UdpClient CreateListenerEndpoint(ushort port)
    {
        var udpClient = new UdpClient(AddressFamily.InterNetwork);

        var socket = udpClient.Client;

        // ReuseAddress lets this socket share the port with other programs bound to the same port.
        // Without it, Bind throws when the port is already taken.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);

        // Binding to IPAddress.Any receives on every IPv4 interface for this port.
        socket.Bind(new IPEndPoint(IPAddress.Any, port));

        udpClient.EnableBroadcast = true;
        udpClient.MulticastLoopback = false;

        return udpClient;
    }

    private static UdpClient CreateSenderClient(IPAddress address)
    {
        // Port 0 picks an ephemeral source port bound to this adapter address. This means the
        // broadcast leaves through that adapter rather than the default route.
        var client = new UdpClient(new IPEndPoint(address, 0));

        var socket = client.Client;

        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

        return client;
    }

    /// <summary>
    ///     Receives on the port's client for as long as that client is registered,
    ///     passing each datagram to the listeners of the port.
    /// </summary>
    /// <param name="port"></param>
    /// <returns></returns>
    private async Task CreateReceiveTask(ushort port)
    {
        // The loop runs only while the client it started on is still the port's registered one.
        // RemoveListenerAsync and Dispose close the client, which ends the pending ReceiveAsync
        // with ObjectDisposedException (on Linux, a SocketException with OperationAborted), so the
        // next check exits the loop, also when a new client is registered for the port meanwhile.
        SenderClients.TryGetValue(port, out var ownClient);
        while (SenderClients.TryGetValue(port, out var receiveClient) && receiveClient == ownClient)
        {
            try
            {
                byte[]? receiveData = null;
                var result = await receiveClient.ReceiveAsync().ConfigureAwait(false);
                receiveData = result.Buffer;

                if (receiveData == null)
                {
                    await TimingProvider.DelayAsync(37).ConfigureAwait(false);

                    continue;
                }

                var endpoint = result.RemoteEndPoint;

                Logger.LogDebug($"Receiving len({receiveData.Length}): {BitConverter.ToString(receiveData)} IP={endpoint}");

                if (PortListeners.TryGetValue(port, out var listeners))
                {
                    try
                    {
                        Logger.LogDebug($"Calling {listeners.Count} listeners on port {port}");

                        var endpointDescription = new UdpEndpointDescription(endpoint);

                        // Handlers run in parallel on the same buffer, so none of them should
                        // modify receiveData. The first handler exception is logged here, and the
                        // loop keeps receiving.
                        Parallel.ForEach(listeners, listener => { listener.Handle(endpointDescription, receiveData); });
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                        Logger.LogInfo(e.Message);
                    }
                }
                else
                    // Don't seem to have any listeners on this port.
                {
                    Logger.LogInfo($"No listeners on port: {port}");
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.OperationAborted)
            {
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                Logger.LogInfo(e.Message);
            }
        }
    }

    /// <inheritdoc />
    public void Send(string ip, ushort port, byte[] data)
    {
        var ipAdressBytes = new IPAddress(DeviceUtils.ConvertIPv4ToBytes(ip));
        
        Send(ipAdressBytes, port, data);

        // Broadcasts also go out on every local interface.
        if (ipAdressBytes.Equals(IPAddress.Broadcast))
        {
            SendLocalBroadcasts(data, port);
        }
    }

    /// <inheritdoc />
    public void Send(IPAddress ipAddress, ushort port, byte[] data)
    {
        // While paused, every send, including each per-interface broadcast, is dropped until
        // UdpRetryDelay has passed since the pause began. The first send after that clears the
        // flag and tries again.
        if (_udpPaused)
        {
            if (DateTime.UtcNow - _recentUdpFailureUtc < UdpRetryDelay)
            {
                return;
            }

            _udpPaused = false;
        }

        try
        {
            var ipEndpoint = new IPEndPoint(ipAddress, port);

            var sender = GetOrCreateLocalEndpoint(port);
            _ = sender.Send(data, data.Length, ipEndpoint);

            // Success
            if (_udpFailures > 0)
            {
                Logger.LogInfo("SHOULD start listening");
                _udpFailures = 0;
            }
        }
        catch (SocketException e)
        {
            // Only the third failure in a row pauses sending. The count resets on the next
            // successful send, and pausing again needs three more failures after the pause has
            // ended.
            if (++_udpFailures >= 3
                && _udpPaused == false)

            {
                _udpPaused = true;
                _recentUdpFailureUtc = DateTime.UtcNow;

                Logger.LogInfo(
                    $"SHOULD NOT be listening. IGNORE error {e.SocketErrorCode}. Volume of Udp send exceptions could overflow if not paused (5 is below num channels). Recommend to pause for {UdpRetryDelay.TotalSeconds} seconds. https://www.blinkenlights.hu/en/blog/artnet-nodes-part-3  Even though I am not listening, since this IP address is not in use by another program, might still work.");
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    ///     Send to all broadcast addresses of all network interfaces
    /// </summary>
    /// <param name="data"></param>
    /// <param name="port"></param>
    private void SendLocalBroadcasts(byte[] data, int port)
    {
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();

        foreach (var @interface in interfaces)
        {
            if (@interface.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            if (!@interface.SupportsMulticast)
            {
                continue;
            }

            try
            {
                var ipProps = @interface.GetIPProperties();
                var ipv4Props = ipProps.GetIPv4Properties();

                if (ipv4Props == null)
                {
                    continue;
                }

                var ipv4InterfaceIndex = ipv4Props.Index;

                // The loopback interface is skipped, so broadcasts reach only real adapters.
                if (NetworkInterface.LoopbackInterfaceIndex == ipv4InterfaceIndex)
                {
                    continue;
                }

                for (var i = 0; i < @interface.GetIPProperties().UnicastAddresses.Count; i++)
                {
                    var adapterAddress = @interface.GetIPProperties().UnicastAddresses[i].Address;

                    if (adapterAddress.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    // A new client is created and disposed for each address on every broadcast.
                    // This bypasses the pause logic and the shared port, so the source port
                    // differs from the listening port.
                    using var client = CreateSenderClient(adapterAddress);

                    var ipEndpoint = new IPEndPoint(IPAddress.Broadcast, port);

                    try
                    {
                        client.Send(data, data.Length, ipEndpoint);
                        Logger.LogDebug($"Broadcast to address: {adapterAddress}");
                    }
                    catch (Exception e)
                    {
                        Logger.LogInfo($"Error with broadcast address: {adapterAddress}");
                        Logger.LogException(e);
                    }
                }
            }
            catch (NetworkInformationException)
            {
                // Hit some network info issues
            }
        }
    }

    private static void DisposeSenderEntry<T>(KeyValuePair<T, UdpClient> entry)
    {
        var (_, udpClient) = entry;
        udpClient.Close();
        udpClient.Dispose();
    }

    /// <param name="disposing">Do the actual cleanup</param>
    private void Dispose(bool disposing)
    {
        // Repeated calls do nothing. Sender clients are unregistered and closed once, which ends
        // their receive loops; the other dictionaries keep their entries.
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            foreach (var entry in SenderClients)
            {
                SenderClients.TryRemove(entry);
                DisposeSenderEntry(entry);
            }
        }

        _disposed = true;
    }

    public void Dispose()
    {
        // Dispose managed resources
        Dispose(true);

        GC.SuppressFinalize(this);
    }
}
