/*
 * Builds a description of one ESP output device and can send that device a factory reset. A
 * description is read from a shared reply cache first, where a type 0 poll reply wins over a type
 * 1 reply when both are held. With neither held, the device is polled live, type 1 first, and the
 * first reply with a non-empty name is used. Both reply layouts map into one EspDeviceDescription.
 * The overridable calls go through Device, which is this object unless another IEspDevice was
 * passed in.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices.Serializers;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.Serialization;

namespace RALBENOR.Output.OutputDevices.ESP;

public sealed class EspDevice : IEspDevice
{
    public EspDevice(IDeviceEndpointDescription endpoint, IOutputFabric outputFabric, IDeviceFabric deviceFabric, IRalbenorLogger logger, IEspDevice espDevice = null)
    {
        Guard.IsNotNull(endpoint);
        Guard.IsNotNull(outputFabric);
        Guard.IsNotNull(deviceFabric);
        Guard.IsNotNull(logger);

        OutputFabric = outputFabric;
        Endpoint = endpoint;
        Logger = logger;
        // GetEspDeviceDescriptionAsync, ConvertToDescription and UpdateCacheReplyAsync are called
        // through Device, so a passed-in IEspDevice receives those calls in place of this object.
        Device = espDevice ?? this;
        Serializer = OutputFabric.DataSerializer;
        EspFabric = OutputFabric.EspFabric;
        // This one interop, made for this endpoint, carries every poll request and the factory
        // reset.
        OutputDeviceInterop = OutputFabric.CreateDeviceInterop(Endpoint, TimeSpan.FromSeconds(14));
        DeviceFabric = deviceFabric;
        EspReplyCache = EspFabric.GetEspReplyCache();
    }

    private IEspReplyCache EspReplyCache { get; }
    private IEspDevice Device { get; }
    private IDeviceFabric DeviceFabric { get; }
    private IOutputDeviceInterop OutputDeviceInterop { get; }
    private IOutputFabric OutputFabric { get; }
    private IDataSerializer Serializer { get; }
    private IEspFabric EspFabric { get; }
    private IDeviceEndpointDescription Endpoint { get; }
    private IRalbenorLogger Logger { get; }

    public async Task<EspDeviceDescription> GetEspDeviceDescriptionAsync(CancellationToken cancellationToken)
    {
        // Stays null unless a cached reply is found, so the ?? on the return can fall back to a
        // live poll.
        EspDeviceDescription deviceDescription = default;

        // Runs i = 1, then i = 0; the type 0 lookup comes last and so replaces a type 1 result
        // when both are cached.
        for (var i = 1; i >= 0; i--)
        {
            if (i == 1)
            {
                if (EspReplyCache.TryGetReply(Endpoint, out EspConstants.EspPollReplyType1 pollReplyType1))
                {
                    deviceDescription = Device.ConvertToDescription(pollReplyType1);
                }
            }
            else if (i == 0)
            {
                if (EspReplyCache.TryGetReply(Endpoint, out EspConstants.EspPollReplyType0 pollReplyType0))
                {
                    deviceDescription = Device.ConvertToDescription(pollReplyType0);
                }
            }
            else
            {
                throw new NotSupportedException($"Cannot build EspDeviceDescription from ESP poll of type {i}");
            }
        }

        // The poll result is never null: with no named reply it is an empty description.
        return deviceDescription ?? await Device.UpdateCacheReplyAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SendFactoryResetRequestAsync(CancellationToken cancellationToken)
    {
        // The MAC and node type come from the cache or a live poll; if no poll answered they are
        // an empty string and an empty array, and are used as they are.
        var espDeviceDescription = await Device.GetEspDeviceDescriptionAsync(cancellationToken).ConfigureAwait(false);
        var packet = EspFabric.GetEspFactoryReset(espDeviceDescription.Mac, espDeviceDescription.NodeType);
        var messageSerializer = OutputFabric.CreateStructSerializer(packet);
        // SendDataAsync is used, so no reply to the reset is awaited.
        await OutputDeviceInterop.SendDataAsync(messageSerializer, cancellationToken).ConfigureAwait(false);
    }

    private async Task<EspDeviceDescription> SendPollRequestAsync(IMessageSerializer requestSerializer, IMessageFilter replyFilter, CancellationToken cancellationToken)
    {
        // Replies passing the filter are read in the type 0 layout; SendPollRequest1Async differs
        // only in using the type 1 layout.
        var handler = DeviceFabric.GetStructMessageHandler<EspConstants.EspPollReplyType0>(replyFilter);
        var reply = await OutputDeviceInterop.SendRequestAsync(requestSerializer, handler, cancellationToken).ConfigureAwait(false);
        return ConvertToDescription(reply);
    }

    public EspDeviceDescription ConvertToDescription(EspConstants.EspPollReplyType0 reply)
    {
        var name = Serializer.ToString(reply.Name);
        // Type 0 holds the firmware version in one field, kept as its ToString text.
        var firmwareVersion = reply.FirmwareVersion.ToString();
        var mac = MacAddress(reply.Mac);
        return new EspDeviceDescription
        {
            Name = name,
            FirmwareVersion = firmwareVersion,
            Mac = mac,
            NodeType = reply.NodeType,
        };
    }

    private async Task<EspDeviceDescription> SendPollRequest1Async(IMessageSerializer requestSerializer, IMessageFilter replyFilter, CancellationToken cancellationToken)
    {
        var handler = DeviceFabric.GetStructMessageHandler<EspConstants.EspPollReplyType1>(replyFilter);
        var reply = await OutputDeviceInterop.SendRequestAsync(requestSerializer, handler, cancellationToken).ConfigureAwait(false);
        return ConvertToDescription(reply);
    }

    public EspDeviceDescription ConvertToDescription(EspConstants.EspPollReplyType1 reply)
    {
        var name = Serializer.ToString(reply.Name);
        // Type 1 splits the version in two parts joined by a dot: High 2 and Low 5 give "2.5".
        var firmwareVersion = $"{reply.FirmwareVersionHigh}.{reply.FirmwareVersionLow}";
        var mac = MacAddress(reply.Mac);
        return new EspDeviceDescription
        {
            Name = name,
            FirmwareVersion = firmwareVersion,
            Mac = mac,
            NodeType = reply.NodeType,
        };
    }

    private static string MacAddress(byte[] value)
    {
        // A null MAC array maps to an empty string, the same as the record's default.
        return value == null ? string.Empty : DeviceUtils.ConvertMacAddressToString(value);
    }

    public async Task<EspDeviceDescription> UpdateCacheReplyAsync(CancellationToken cancellationToken)
    {
        // Returned unchanged, with all fields empty, if neither poll yields a non-empty name.
        EspDeviceDescription value = new EspDeviceDescription();
        // Polls type 1, then type 0; Convert.ToByte turns the loop value into the byte 1 or 0 that
        // picks the poll packet and its reply filter.
        for (var pollType = 1; pollType >= 0; pollType--)
        {
            var pollTypeByte = Convert.ToByte(pollType);
            var espPollType = EspFabric.GetEspPoll(pollTypeByte);
            var espPollMessageSerializer = OutputFabric.CreateStructSerializer(espPollType);
            var replyFilter = EspFabric.GetEspPollReplyMessageFilter(pollTypeByte, Logger);

            if (pollType == 0)
            {
                try
                {
                    var val = await SendPollRequestAsync(espPollMessageSerializer, replyFilter, cancellationToken).ConfigureAwait(false);
                    // An empty name counts as no answer, so the loop goes on, or ends after type
                    // 0.
                    if (!string.IsNullOrEmpty(val.Name))
                    {
                        value = val;
                        break;
                    }
                }
                catch
                {
                    // Any exception from the type 0 request, cancellation included, is dropped and
                    // the empty description is returned.
                    continue;
                }

                continue;
            }

            if (pollType == 1)
            {
                try
                {
                    // Any exception here, cancellation included, is swallowed by the empty catch
                    // below, and type 0 is tried next.
                    var val = await SendPollRequest1Async(espPollMessageSerializer, replyFilter, cancellationToken).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(val.Name))
                    {
                        value = val;
                        break;
                    }
                }
                catch
                {
                }

                continue;
            }

            throw new NotSupportedException($"Cannot send {pollType} poll request");
        }

        return value;
    }
}
