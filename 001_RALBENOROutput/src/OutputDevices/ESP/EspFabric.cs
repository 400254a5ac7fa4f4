using System;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;
using DORMEREL.Devices.Serialization;

namespace RALBENOR.Output.OutputDevices.ESP;

public sealed class EspFabric : IEspFabric {
	/// <summary>
	/// Method <c>GetEspPoll</c> builds and returns the ESP poll request
	/// </summary>
	/// <param name="pollType">The ESP poll packet's poll type</param>
	/// <returns>new EspPoll struct</returns>
	public EspConstants.EspPollType GetEspPoll(byte pollType) {
		// Every ESP packet built here starts with the same ASCII identifier. EspMessageFilter
		// relies on that prefix to recognise replies.
		EspConstants.EspPollType espPoll = new() {
			Identifier = EspConstants.PollIdentifier.ToCharArray(),
			Type = pollType
		};
		return espPoll;
	}

	/// <summary>
	/// Method <c>GetEspFactoryReset</c> builds and returns an ESP Factory Reset
	/// packet using the only nodes MAC address. If there is more than one
	/// node identified on the network this method should be used to select
	/// only one node to factory reset.
	/// </summary>
	/// <param name="macAddress">The MAC address of the node to reset to factory defaults</param>
	/// <param name="nodeType">The node type</param>
	/// <returns>new EsFirmwareForceUpdatePacket struct</returns>
	public EspConstants.EsFirmwareForceUpdatePacket GetEspFactoryReset(string macAddress, byte[] nodeType) {
		// The MAC string is converted by DeviceUtils. What it accepts or rejects is decided there.
		byte[] mac = DeviceUtils.ConvertMacAddressToBytes(macAddress);
		EspConstants.EsFirmwareForceUpdatePacket espPacket = new() {
			Identifier = EspConstants.ResetIdentifier.ToCharArray(),
			Mac = mac,
			Type = nodeType
		};
		return espPacket;
	}

	/// <summary>
	/// Method <c>GetEspFactoryReset</c> builds and returns an ESP Factory Reset
	/// packet using only the primary node's MAC address. This method should
	/// only be used if you are resetting all nodes found on the network.
	/// </summary>
	/// <returns>new EsFirmwareForceUpdatePacket struct</returns>
	public EspConstants.EsFirmwareForceUpdatePacket GetEspFactoryReset() {
		// This parameterless overload builds the packet from new zero-filled arrays instead of a
		// given node's MAC and type.
		byte[] macAddress = new byte[33];
		byte[] outputThing = new byte[4];
		EspConstants.EsFirmwareForceUpdatePacket espPacket = new() {
			Identifier = EspConstants.ResetIdentifier.ToCharArray(),
			Mac = macAddress,
			Type = outputThing
		};
		return espPacket;
	}

	/// <summary>
	/// Method <c>GetEspPollReplyType0</c> builds and returns a default
	/// EspPollReplyType0 struct.
	/// </summary>
	/// <returns>new EspPollReplyType0 struct</returns>
	public EspConstants.EspPollReplyType0 GetEspPollReplyType0() {
		EspConstants.EspPollReplyType0 type0 = new() {
			Identifier = EspConstants.ReplyIdentifier.ToCharArray()
		};
		return type0;
	}

	/// <summary>
	/// Method <c>GetEspPollReplyType1</c> builds and returns a default
	/// EspPollReplyType1 struct.
	/// </summary>
	/// <returns>new EspPollReplyType1 struct</returns>
	public EspConstants.EspPollReplyType1 GetEspPollReplyType1() {
		EspConstants.EspPollReplyType1 type1 = new() {
			Identifier = EspConstants.ReplyIdentifier.ToCharArray()
		};
		return type1;
	}

	/// <summary>
	/// Builds a default reply of the given type only to measure its serialized length. Only types 0
	/// and 1 are supported, and any other value throws.
	/// </summary>
	private byte[] GetEspReplyTestBytes(byte replyType) {
		byte[] bytes;
		IDataSerializer serializer = DataSerializer.Instance;
		if (replyType == 0) {
			EspConstants.EspPollReplyType0 type = GetEspPollReplyType0();
			bytes = serializer.ToBytes(type);
		}
		else if (replyType == 1) {
			EspConstants.EspPollReplyType1 type = GetEspPollReplyType1();
			bytes = serializer.ToBytes(type);
		}
		else {
			throw new NotSupportedException($"ESP poll reply type not supported: {replyType}");
		}
		return bytes;
	}

	/// <summary>
	/// <c>IMessageFilter</c> implementation for ESP poll replies. Because fixed-width
	/// ASCII identifiers, legacy structs, and IPv4 addresses make this message a
	/// good candidate for length-based and ASCII prefix determinations.
	/// </summary>
	public IMessageFilter GetEspPollReplyMessageFilter(byte replyType) {
		// The filter's required length is the serialized size of the default struct. A reply of
		// any other length is ignored by this handler.
		byte[] testBytes = GetEspReplyTestBytes(replyType);
		return new EspMessageFilter(EspConstants.ReplyIdentifier, testBytes.Length);
	}

	/// <summary>
	/// <c>GetEspPollReplyMessageFilter</c> Overload for testing and diagnostics.
	/// </summary>
	public IMessageFilter GetEspPollReplyMessageFilter(byte replyType, IRalbenorLogger logger)
		=> GetEspPollReplyMessageFilter(replyType);

	/// <summary>
	/// Function <c>GetEspPollReplyMessageHandler</c> builds and returns a
	/// source message handle for ESP poll Replys
	/// </summary>
	/// <param name="replyType">The reply type</param>
	/// <param name="handler">A closure action for the source message handle</param>
	public ISourceMessageHandler GetEspPollReplyMessageHandler(byte replyType, Action<IDeviceEndpointDescription, byte[]> handler) {
		return new ActionSourceMessageHandler(GetEspPollReplyMessageFilter(replyType), handler);
	}

	/// <summary>
	/// Only reply types 0 and 1 have creators. This must stay in step with the types the poll loops
	/// iterate over, or ListenAsync throws.
	/// </summary>
	public IEspConfigCreator GetEspConfigCreator(byte replyType) {
		if (replyType == 0) {
			return new EspConfigCreatorForPollReplyType0(DataSerializer.Instance, OutputFabric.Instance);
		}

		if (replyType == 1) {
			return new EspConfigCreatorForPollReplyType1(DataSerializer.Instance, OutputFabric.Instance);
		}

		throw new NotSupportedException($"Configuration creator not supported for ESP poll reply type: {replyType}");
	}

	/// <summary>
	/// This base config starts as Unknown, disabled and not user-enableable with zero universes.
	/// Callers must set these before use.
	/// </summary>
	public OutputConfig GetOutputConfigBase() {
		OutputConfig outputConfig = new() {
			Type = DeviceType.Unknown,
			Method = OutputMethod.Unknown,
			CanBeEnabledByUser = false,
			IsEnabled = false,
			UniverseCount = 0
		};
		return outputConfig;
	}

	public IEspReplyCache GetEspReplyCache() => EspReplyCache.Instance;
}
