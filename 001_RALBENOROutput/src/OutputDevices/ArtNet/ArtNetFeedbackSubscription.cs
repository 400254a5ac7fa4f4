/*
 * Subscribes to inbound ArtNet poll and DMX packets for one device and accepts senders only from
 * the broadcast address or the device's subnet. StartAsync registers the filter and handler with
 * the receiver, and Dispose releases that subscription so a later StartAsync can subscribe again.
 * A poll gets a unicast poll reply built from the device's names, port and address. A DMX frame is
 * deserialized into a universe taken from the current listener's cache, stamped with sender and
 * receive time, and handed back to it. DMX frames are dropped while no listener is set.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using global::ArtNet.Packets;
using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.Network;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Output.ArtNetSend;
using RALBENOR.Output.Network;

namespace RALBENOR.Output.OutputDevices.ArtNet;

/// <summary>
/// Manages inbound ArtNet subscription for a specific device.
/// Handles ArtPoll and ArtDMX frames arriving from visualizers.
/// This class handles concrete inbound communications for a specific ArtNet device.
/// </summary>
public sealed class ArtNetFeedbackSubscription(
	ArtNetDeviceDescription artNetDevice,
	IUniverseDeserializer deserializer,
	ITimingProvider timingProvider,
	INetworkAddressClassificator networkAddressClassificator,
	RALBENOR.Output.ArtNetReceive.IArtNetReceiver receiver,
	IArtNetSender sender) : IUniverseReceiver, IDisposable {
	private readonly ArtNetDeviceDescription _artNetDevice = artNetDevice ?? throw new ArgumentNullException(nameof(artNetDevice));
	private readonly IUniverseDeserializer _deserializer = deserializer ?? throw new ArgumentNullException(nameof(deserializer));
	private readonly ITimingProvider _timingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
	private readonly INetworkAddressClassificator _networkAddressClassificator = networkAddressClassificator ?? throw new ArgumentNullException(nameof(networkAddressClassificator));
	private readonly RALBENOR.Output.ArtNetReceive.IArtNetReceiver _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
	private readonly IArtNetSender _sender = sender ?? throw new ArgumentNullException(nameof(sender));
	/// <summary>
	/// Parsed once at construction so every poll reply reuses it; IPAddress.Parse throws if
	/// NetworkAddress is not a valid address.
	/// </summary>
	private readonly IPAddress _address = IPAddress.Parse(artNetDevice.NetworkAddress);
	private IDisposable? _subscription;
	private IUniverseListener? _listener;

	public IUniverseListener? UniverseListener { get => _listener; set => _listener = value; }

	public Task StartAsync(CancellationToken cancellationToken) {
		// Repeated calls subscribe only once, until Dispose clears the field.
		if (_subscription is null) {
			_subscription = _receiver.Subscribe(ArtNetOpCodeFlags.Poll | ArtNetOpCodeFlags.Dmx, SetIPSourceFilter, SetArtNetPacketHandler);
		}
		return Task.CompletedTask;
	}

	private bool SetIPSourceFilter(IPAddress address) {
		// Broadcast sources pass without any subnet check.
		if (address.Equals(IPAddress.Broadcast)) {
			return true;
		}
		string networkAddress = _artNetDevice.NetworkAddress;
		string networkMask = _artNetDevice.NetworkMask;
		string sourceAddress = address.ToString();
		// The device's mask is used for both sides, so the sender is judged against the device's
		// own subnet.
		string sourceMask = _artNetDevice.NetworkMask;
		return _networkAddressClassificator.IsFromTheSameSubnet(in networkAddress, in networkMask, in sourceAddress, in sourceMask);
	}
	private void SetArtNetPacketHandler(in ArtNetPacketRef packetRef) {
		if (packetRef.OpCode == ArtNetOpCodeFlags.Poll) {
			ArtPollReplyPacket packet = new() {
				LongName = _artNetDevice.Name,
				ShortName = _artNetDevice.ShortName,
				Port = (short)_artNetDevice.Port,
				IpAddress = _address.GetAddressBytes()
			};
			// The reply goes only to the poll's sender, not to broadcast.
			_sender.SendUnicast(packet.ToArray(), packetRef.Source.Address);
		}
		else if (packetRef.OpCode == ArtNetOpCodeFlags.Dmx) {
			// Read once into a local so a concurrent reset of the property cannot null it between
			// the check and its use.
			IUniverseListener? listener = UniverseListener;
			if (listener is null) {
				return;
			}
			byte[] dmxData = packetRef.DmxData.ToArray();
			DateTimeOffset now = _timingProvider.GetNowUtc();
			// Take a universe from the listener's cache, fill it and hand it back.
			IUniverse universe = listener.GetUniverseFromCache();
			_deserializer.DeserializeDataToUniverse(packetRef.Universe, dmxData, universe);
			universe.Source = CreateEndpointUrl(packetRef.Source);
			universe.ReceivedAtUtc = now;
			listener.AddUniverse(universe);
		}
	}

	private static string CreateEndpointUrl(IPEndPoint endpoint) => $"{endpoint}";

	public void Dispose() {
		_subscription?.Dispose();
		// Cleared so a later StartAsync subscribes afresh.
		_subscription = null;
		GC.SuppressFinalize(this);
	}
}
