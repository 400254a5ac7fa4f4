/*
 * Runs Art-Net device discovery and owns the UDP sockets used for sending and receiving, shared
 * through a single instance. StartScanAsync first collects ESP devices, then opens a broadcast
 * socket and sends ArtPoll to each interface's broadcast address. It gathers ArtPollReply answers
 * into a map keyed by device address, merging repeats, and stops once 500 ms pass with no new
 * entry. FillDevices then closes the scan sockets and publishes the results to the observable
 * Devices list. Receivers share one receiving socket per endpoint, which closes when its last
 * receiver is removed. Send keeps one cached socket per destination endpoint.
 */
using ArtNet.Enums;
using ArtNet.Packets;
using ArtNet.Sockets;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Output.OutputDevices.ArtNet;
using RALBENOR.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output
{
    public class ArtNetMonitor : IArtNetMonitor
    {
        private static readonly Lazy<ArtNetMonitor> _instance = new Lazy<ArtNetMonitor>(new ArtNetMonitor());

        private ArtNetMonitor()
        {
            // The merger and timing provider come from the output fabric singleton, so that
            // singleton is resolved when this one is built.
            OutputFabric = RALBENOR.Output.OutputFabric.Instance;
            this.ConfigMerger = OutputFabric.GetOutputConfigMerger();
            this.TimingProvider = OutputFabric.TimingProvider;
            _sockets = new List<ArtNetSocket>();
            Devices = new ObservableCollection<OutputConfig>();
        }

        public ObservableCollection<OutputConfig> Devices { get; private set; }

        private IOutputFabric OutputFabric { get; }

        /// <summary>
        /// Holds one socket per destination endpoint, created on first Send and reused afterwards.
        /// </summary>
        private readonly IDictionary<IPEndPoint, ArtNetSocket> _sendingSockets = new Dictionary<IPEndPoint, ArtNetSocket>();
        private readonly ConcurrentDictionary<IPEndPoint, ArtNetSocket> _receivingSockets = new ConcurrentDictionary<IPEndPoint, ArtNetSocket>();
        /// <summary>
        /// Scan results keyed by address string; they collect here and move to Devices only in
        /// FillDevices.
        /// </summary>
        private readonly ConcurrentDictionary<string, OutputConfig> _devices = new ConcurrentDictionary<string, OutputConfig>();
        /// <summary>
        /// Receivers registered per listening endpoint; SocketOnNewPacket forwards Poll packets to
        /// them and RemoveReceiver checks it for emptiness.
        /// </summary>
        private readonly Dictionary<IPEndPoint, List<IArtNetReceiver>> _universeReceivers = new Dictionary<IPEndPoint, List<IArtNetReceiver>>();
        /// <summary>
        /// Holds only the sockets opened for scanning, which FillDevices closes after each scan.
        /// </summary>
        private readonly List<ArtNetSocket> _sockets;
        private IOutputConfigMerger ConfigMerger { get; }
        public IRalbenorLogger? RalbenorLogger { get; set; }
        public ITimingProvider TimingProvider { get; set; }

        /// <summary>
        /// Time of the last AddToDevices call; the scan wait loop ends once this is 500 ms old.
        /// </summary>
        private DateTimeOffset _deviceLastAddedAt;

        /// <summary>
        /// Sockets are unsubscribed and closed before results are copied, so replies no longer
        /// reach this handler through them. _devices is cleared afterwards so the next scan starts
        /// empty.
        /// </summary>
        private void FillDevices()
        {
            _sockets.ForEach(s =>
            {
                s.Close();
                s.NewPacket -= SocketOnNewPacket;
            });
            _sockets.Clear();
            foreach (var device in _devices.Values)
            {
                Devices.Add(device);
            }
            _devices.Clear();
        }

        public static ArtNetMonitor Instance => _instance.Value;

        /// <summary>
        /// Indicates whether the ArtNet scanning process is running (true) or not (false)
        /// </summary>
        public bool IsScanning { get; private set; }

        /// <summary>
        /// Gets a <see cref="IEnumerable{ArtNetDeviceDescription}"/> with available ArtNet network interfaces.
        /// </summary>
        /// <returns>A <see cref="IEnumerable{ArtNetDeviceDescription}"/> with the available ArtNet network interfaces.</returns>
        public static IEnumerable<ArtNetDeviceDescription> GetArtNetInputDevices()
        {
            // 6454 is the standard Art-Net UDP port, the same value as 0x1936 used elsewhere here.
            foreach (NetworkInterfaceMeta networkInterface in NetworkUtils.GetNetworkInterfaces())
                yield return new ArtNetDeviceDescription(networkInterface.Name, networkInterface.Name, networkInterface.IpAddress, networkInterface.NetworkMask) { Port = 6454 };
        }

        private void AddToDevices(OutputConfig outputConfig)
        {
            // Stamping the time on every addition extends the scan wait while replies keep
            // arriving.
            _deviceLastAddedAt = TimingProvider.GetNowUtc();
            // The first config for an address is stored as is; later ones are merged into it. A
            // failed Mergeable check is only logged, and Merge still runs.
            _devices.AddOrUpdate(outputConfig.Address, outputConfig, (key, existingValue) =>
            {
                if (!ConfigMerger.Mergeable(existingValue, outputConfig))
                {
                    RalbenorLogger?.LogInfo($"Not mergeable: {existingValue} and {outputConfig}");
                }
                return ConfigMerger.Merge(existingValue, outputConfig);
            });
        }


        /// <summary>
        /// Starts the ArtNet scanning by resetting and then waiting for incoming ArtPollReply packets.
        /// </summary>
        public async Task StartScanAsync()
        {
            // A second call during a scan returns at once without waiting for the running scan to
            // finish.
            if (IsScanning)
            {
                return;
            }

            IsScanning = true;

            try
            {
                RalbenorLogger?.LogInfo("Starting ArtNet scan");

                // ESP discovery runs before Art-Net polling. Whatever fails is logged, and the
                // finally block still closes scan sockets and publishes what was found.
                Devices.Clear();
                await AddEspDevices().ConfigureAwait(false);
                await AddArtNetDevicesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RalbenorLogger?.LogException(ex);
            }
            finally
            {
                FillDevices();
                RalbenorLogger?.LogInfo("Finish ArtNet scan");
                IsScanning = false;
            }
        }

        private async Task AddArtNetDevicesAsync()
        {
            // Binds to any local address on port 0x1936 (6454); broadcast must be enabled to send
            // ArtPoll to broadcast addresses.
            var socket = new ArtNetSocket
            {
                EnableBroadcast = true
            };
            socket.NewPacket += SocketOnNewPacket;
            socket.Open(IPAddress.Any, IPAddress.Any, 0x1936);
            _sockets.Add(socket);
            foreach (NetworkInterfaceMeta networkInterface in NetworkUtils.GetNetworkInterfaces())
            {
                // Each interface also gets a broadcast target entry, with UniverseCount set to
                // short.MaxValue, 32767.
                var fake = new OutputConfig
                {
                    Name = "Broadcast",
                    Address = networkInterface.Broadcast,
                    NetworkMask = networkInterface.NetworkMask,
                    MacAddress = networkInterface.MacAddress,
                    Type = DeviceType.ArtNet,
                    Method = OutputMethod.Broadcast,
                    DeviceName = "Art-Net",
                    UniverseCount = Convert.ToUInt16(short.MaxValue),
                    IsConnected = true
                };
                AddToDevices(fake);

                RalbenorLogger?.LogDebug($"Sending ArtPollPacket to {networkInterface.Broadcast}");
                // A send failure on one interface is logged, and polling continues with the
                // remaining interfaces.
                try
                {
                    socket.SendTo(new ArtPollPacket(), IPAddress.Parse(networkInterface.Broadcast));
                }
                catch (Exception ex)
                {
                    RalbenorLogger?.LogInfo($"Failed to send ArtPollPacket to {networkInterface.Broadcast} ex: {ex}");
                }

            }
            // Resetting the stamp here makes the wait start after all polls are sent. Example: if
            // a reply lands 300 ms later, the check at 500 ms sees 200 ms, so it waits again; at
            // 1000 ms it sees 700 ms and stops.
            _deviceLastAddedAt = TimingProvider.GetNowUtc();
            var noNetworkPacketsDelay = TimeSpan.FromMilliseconds(500);
            do
            {
                await TimingProvider.DelayAsync(noNetworkPacketsDelay, CancellationToken.None).ConfigureAwait(false);
            }
            while (TimingProvider.GetNowUtc() - _deviceLastAddedAt < noNetworkPacketsDelay);
        }

        private async Task AddEspDevices()
        {
            try
            {
                // When no logger is set, the detector gets the Serilog instance. A detector
                // failure is logged and the Art-Net scan still runs.
                var devices = await OutputFabric.GetEspDeviceDetector(RalbenorLogger ?? SerilogLogger.Instance).GetDevicesAsync(CancellationToken.None).ConfigureAwait(false);
                foreach (var device in devices)
                {
                    AddToDevices(device);
                }
            }
            catch (Exception ex)
            {
                RalbenorLogger?.LogException(ex);
            }
        }

        private void SocketOnNewPacket(object? sender, NewPacketEventArgs<ArtNetPacket> e)
        {
            try
            {
                // Poll packets on a registered receiving socket are skipped here because that
                // socket already delivers them straight to its subscribed receivers.
                if (e.Packet.OpCode == ArtNetOpCodes.Poll && !(sender is ArtNetSocket receivingSocket && _receivingSockets.Values.Contains(receivingSocket)))
                {
                    var endpoint = new IPEndPoint(e.Source.Address, e.Source.Port);

                    // Poll packets from an endpoint that has registered receivers, arriving on a
                    // scan socket rather than a receiving socket, are forwarded to
                    // them. ToArray snapshots the matches first so a receiver that changes
                    // registrations does not break the enumeration.
                    foreach (var items in _universeReceivers.Where(o => o.Key.Equals(endpoint)).Select(o => o.Value).ToArray())
                    {
                        foreach (var receiver in items)
                            receiver.ReceivePacket(sender, e);
                    }
                }

                // Only ArtPollReply packets create devices; every other opcode stops here.
                if (e.Packet.OpCode != ArtNetOpCodes.PollReply) return;
                if (e.Packet is not ArtPollReplyPacket advertisePacket) return;
                //strip invalid characters from name
                var name = Regex.Replace(advertisePacket.ShortName, "[^a-zA-Z0-9_ ]+", string.Empty, RegexOptions.Compiled);

                var numberOfPorts = advertisePacket.PortCount;

                var device = new OutputConfig
                {
                    Name = name,
                    Address = string.Join('.', advertisePacket.IpAddress),
                    MacAddress = string.Join(':', advertisePacket.MacAddress), 
                    Type = DeviceType.ArtNet,
                    Method = OutputMethod.Unicast,
                    DeviceName = "Art-Net " + name,
                    IsConfigurable = true,
                    UniverseCount = Convert.ToUInt16(numberOfPorts)
                };

                for (var i = 0; i < numberOfPorts; i++)
                {
                    // One output universe number is recorded per advertised port, in port order.
                    var universeNumber = Convert.ToUInt16(advertisePacket.UniverseAddress(true, i));
                    device.OutputUniverseNumbers.Add(universeNumber);
                }

                var universeNumbers = string.Join(", ", device.OutputUniverseNumbers);
                RalbenorLogger?.LogDebug($"Art-Net device detected: " +
                    $"Name={advertisePacket.ShortName}, " +
                    $"MacAddress={device.MacAddress}, " +
                    $"IpAddress={device.Address}, PortCount={numberOfPorts}, OutputUniverses={universeNumbers}");

                AddToDevices(device);

            }
            catch (Exception ex)
            {
                // Exceptions are logged here and do not propagate into the socket's event raising;
                // a malformed reply just adds no device.
                RalbenorLogger?.LogException(ex);
            }
        }

        #region AddReceiver & RemoveReceiver
        public void AddReceiver(string address, string mask, ushort port, IArtNetReceiver receiver)
        {
            Guard.IsNotNull(address, nameof(address));
            Guard.IsNotNull(mask, nameof(mask));
            Guard.IsNotNull(receiver, nameof(receiver));

            var ipAddress = IPAddress.Parse(address);
            var endpoint = new IPEndPoint(ipAddress, port);

            ArtNetSocket artNetSocket;

            // One socket is opened per address and port pair, and later receivers on the same
            // endpoint reuse it.
            if (!_receivingSockets.ContainsKey(endpoint))
            {
                artNetSocket = new ArtNetSocket { EnableBroadcast = true };
                var ipMask = IPAddress.Parse(mask);
                artNetSocket.Open(ipAddress, ipMask, port);
                // If the endpoint already has an entry, the update delegate keeps that stored
                // socket.
                _receivingSockets.AddOrUpdate(endpoint, artNetSocket, (e, s) =>
                {
                    return s;
                });
            }
            else
            {
                artNetSocket = _receivingSockets[endpoint];
            }
            // Both handlers are subscribed on every call, so two receivers on one endpoint
            // subscribe SocketOnNewPacket twice. RemoveReceiver unsubscribes one copy of each,
            // keeping the counts paired.
            artNetSocket.NewPacket += receiver.ReceivePacket;
            artNetSocket.NewPacket += SocketOnNewPacket;

            var universeReceivers = GetUniverseReceivers(endpoint);
            universeReceivers.Add(receiver);

        }

        /// <summary>
        /// Creates and stores an empty list when the endpoint has none or maps to null, so callers
        /// always get a list they can change.
        /// </summary>
        private IList<IArtNetReceiver> GetUniverseReceivers(IPEndPoint endpoint)
        {
            List<IArtNetReceiver> universeReceivers;
            if (!_universeReceivers.ContainsKey(endpoint) || (_universeReceivers[endpoint] == null))
            {
                universeReceivers = new List<IArtNetReceiver>();
                _universeReceivers.Add(endpoint, universeReceivers);
            }
            else
            {
                universeReceivers = _universeReceivers[endpoint];
            }

            return universeReceivers;
        }

        /// <summary>
        /// Detaches one receiver. The shared socket is removed, closed and disposed only after the
        /// endpoint's receiver list becomes empty; the empty list itself stays in
        /// _universeReceivers.
        /// </summary>
        public void RemoveReceiver(string address, string mask, ushort port, IArtNetReceiver receiver)
        {
            Guard.IsNotNull(address, nameof(address));
            Guard.IsNotNull(mask, nameof(mask));
            Guard.IsNotNull(receiver, nameof(receiver));

            var endpoint = new IPEndPoint(IPAddress.Parse(address), port);

            var universeReceivers = GetUniverseReceivers(endpoint);
            universeReceivers.Remove(receiver);

            if (_receivingSockets.ContainsKey(endpoint))
            {
                var artNetSocket = _receivingSockets[endpoint];

                artNetSocket.NewPacket -= SocketOnNewPacket;
                artNetSocket.NewPacket -= receiver.ReceivePacket;

                // Remove if there are no receivers
                if (!universeReceivers.Any())
                {
                    _receivingSockets.TryRemove(endpoint, out _);
                    artNetSocket.Close();
                    artNetSocket.Dispose();
                }
            }

        }
        #endregion

        #region Send
        /// <summary>
        /// Convenience method which sends an <see cref="ArtNetDmxPacket"/> to the specified device.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <param name="enableBroadcast">Determines broadcast/unicast packets</param>
        /// <param name="destinationAddress">The destination address.</param>
        /// <param name="destinationPort">The destination port.</param>
        public void Send(ArtNetDmxPacket packet, bool enableBroadcast, IPAddress destinationAddress, ushort destinationPort = 0x1936)
        {
            // Serialises the packet and sends it through the byte overload.
            Send(packet.ToArray(), enableBroadcast, destinationAddress, destinationPort);
        }

        public void Send(byte[] data, bool enableBroadcast, IPAddress destinationAddress, ushort destinationPort = 0x1936)
        {
            // Looks up a cached endpoint by address and port. Endpoints are added only when no
            // match exists, so at most one can match.
            var endpoint = _sendingSockets.Keys.SingleOrDefault(o =>
                o.Address.Equals(destinationAddress) && o.Port.Equals(destinationPort));
            ArtNetSocket socket;
            if (endpoint != null)
            {
                socket = _sendingSockets[endpoint];
            }
            else
            {
                endpoint = new IPEndPoint(destinationAddress, destinationPort);
                socket = new ArtNetSocket();
                _sendingSockets.Add(endpoint, socket);
            }
            // The flag is set on every send because a cached socket may be used by calls with
            // different broadcast settings.
            socket.EnableBroadcast = enableBroadcast;
            socket.SendTo(data, endpoint);
        }
        #endregion
    }
}
