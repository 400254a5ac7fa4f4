using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Output.DeviceRegistry;
using RALBENOR.Output.Network;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;
using DORMEREL.Devices.Serialization;

namespace RALBENOR.Output.OutputDevices.ESP;

/// <summary>
/// Class <c>EspDeviceDetector</c> searches for ESP device and builds appropriate
/// RalbenorOutputConfig from the device type.
/// </summary>
public sealed class EspDeviceDetector : IEspDeviceDetector {
	/// <summary>
	/// The timeout is stored as given; ListenAsync waits for exactly this span after registering
	/// its handlers.
	/// </summary>
	private readonly TimeSpan _innerTimeout;
	private readonly ITimingProvider _innerTimingProvider;
	private readonly IUdpHub _udpHub;
	private readonly IDataSerializer _dataSerializer;
	private readonly IEspFabric _espFabric;
	private readonly IEspReplyCache _espReplyCache;
	
	private volatile IDeviceRegistry? _registry;
	
	public EspDeviceDetector(IUdpHub udpHub, IDataSerializer dataSerializer, IEspFabric espFabric, ITimingProvider timingProvider, TimeSpan timeout) {
		Guard.IsNotNull(udpHub);
		Guard.IsNotNull(dataSerializer);
		Guard.IsNotNull(espFabric);
		Guard.IsNotNull(timingProvider);
		
		_udpHub = udpHub;
		_dataSerializer = dataSerializer;
		_espFabric = espFabric;
		_innerTimingProvider = timingProvider;
		_innerTimeout = timeout;

		// The reply cache comes from the fabric once here, so every config creator call on this
		// detector shares the same cache.
		this._espReplyCache = espFabric.GetEspReplyCache();
	}

	private TimeSpan _timeout { get => _innerTimeout; }
	private ITimingProvider _timingProvider { get => _innerTimingProvider; }
	private IUdpHub _udpHub1 { get => _udpHub; }
	private IDataSerializer _dataSerializer1 { get => _dataSerializer; }
	private IEspFabric _espFabric1 { get => _espFabric; }
	private IEspReplyCache _espCache { get => _espReplyCache; }

	#region Network Sender

	/// <summary>
	/// Function <c>SendEspPoll</c> broadcasts (255.255.255.255) the ESP poll request
	/// with the ESP poll data.
	/// </summary>
	public void SendEspPoll() {
		// For each ESP poll value in the Enum
		for (byte i = 0; i < EspConstants.MaxPollReplyTypes; i = (byte)(i + 1)) {
			EspConstants.EspPollType espPollData = _espFabric1.GetEspPoll(i);
			byte[] data = _dataSerializer1.ToBytes(espPollData);
			_udpHub1.Send(NetworkConstants.BroadcastAddress, NetworkConstants.ESP_POLL_REQUEST_PART1, data);
		}
	}

	/// <summary>
	/// Function <c>BroadcastEspFactoryReset</c> broadcasts (255.255.255.255) the ESP
	/// factory reset request with the ESP factory reset data.
	/// </summary>
	public void BroadcastEspFactoryReset() {
		EspConstants.EsFirmwareForceUpdatePacket factoryReset = _espFabric1.GetEspFactoryReset();
		byte[] data = _dataSerializer1.ToBytes(factoryReset);
		_udpHub1.Send(NetworkConstants.BroadcastAddress, NetworkConstants.ESP_POLL_REQUEST_PART1, data);
	}

	#endregion

	#region Network Listener

	/// <summary>
	/// Function <c>ListenAsync</c> executes the UDP listener to listen for
	/// ESP configuration response messages and sleeps for the timeout.
	/// </summary>
	/// <param name="cancellationToken">A token that can be used to cancel the listening task so it doesn't encounter race conditions with the device detector object.</param>
	public async Task ListenAsync(IDeviceRegistry registry, CancellationToken cancellationToken) {
		// The registry is set only while the listener is open. Replies that arrive after it is
		// cleared are still turned into configs but are not submitted.
		_registry = registry;
		List<ISourceMessageHandler> listeners = new List<ISourceMessageHandler>();
		Exception exception = null!;
		// Create and assign ESP config messages handlers
		for (byte i = 0; i < EspConstants.MaxPollReplyTypes; i = (byte)(i + 1)) {
			// The creator is created inside the loop, so each lambda captures its own instance
			// rather than a shared loop variable.
			IEspConfigCreator configCreator = _espFabric1.GetEspConfigCreator(i);
			ISourceMessageHandler handler = _espFabric1.GetEspPollReplyMessageHandler(i, (source, data) => ProcessEspPollReply(configCreator, source, data));
			listeners.Add(handler);
			_udpHub1.AddListener(NetworkConstants.ESP_POLL_REPLY_PART1, handler);
		}
		// Sleep for the timeout
		try {
			await _timingProvider.DelayAsync(_timeout, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) {
			exception = ex;
		}

		// Removal does not use the delay's token, so every handler is removed even when
		// listening was cancelled.
		foreach (ISourceMessageHandler listener in listeners) {
			await _udpHub1.RemoveListenerAsync(NetworkConstants.ESP_POLL_REPLY_PART1, listener, CancellationToken.None).ConfigureAwait(false);
		}

		// The registry is cleared before rethrowing, so late replies are never submitted to it
		// whether the wait ended normally or failed.
		_registry = null;
		if (exception is not null) {
			// Rethrowing with throw exception resets the stack trace to this line.
			throw exception;
		}
	}

	#endregion

	#region Network Listed Handling

	/// <summary>
	/// Method <c>ProcessEspPollReply</c> converts the inbound ESP configuration
	/// raw UDP datagram to an <c>RalbenorOutputConfig</c> based on the configuration type
	/// that the inbound datagram came from. Ultimately this method adds the new
	/// <c>RalbenorOutputConfig</c> to the <c>RalbenorOutputConfigDescriptions</c> list.
	/// </summary>
	public void ProcessEspPollReply(IEspConfigCreator configCreator, IDeviceEndpointDescription source, byte[] data) {
		OutputConfig config = configCreator.Create(source, data, _espCache);
		// The registry is read once into a local, so clearing the field when listening ends
		// cannot affect the submit call.
		IDeviceRegistry? registry = this._registry;
		if (registry is not null) {
#pragma warning disable IDE0046
			// NET and SACN configs count as network discoveries. Every other device type,
			// including Unknown, is reported as coming from the service.
			DiscoverySource origin = config.Type is DeviceType.NET || config.Type is DeviceType.SACN ? DiscoverySource.Net : DiscoverySource.Service;
#pragma warning restore IDE0046
			DeviceEvidence evidence = EvidenceAdapters.FromOutputConfig(config, origin);
			registry.SubmitEvidence(evidence);
		}
	}

	#endregion
}
