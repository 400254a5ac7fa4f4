/*
 * Central factory that builds the message filters, message handlers and serializers of the device
 * layer, so callers can put pipelines together without naming concrete classes. Filters locate a
 * message inside a received buffer. Handlers wrap a filter or another handler and turn the bytes
 * into values. RDM handlers are layered: a payload handler is wrapped in
 * DmxUsbProRdmMessageHandler, and several builders pass this fabric or Instance into the objects
 * they create. A lazy singleton is available through Instance, but the public constructor also
 * allows separate instances, and every instance shares the DataSerializer singleton.
 */
using System.Net;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Devices;
using RALBENOR.Data.Services;

namespace DORMEREL.Devices;

using MessageFilters;
using MessageFilters.Rdm;
using Serialization;
using MessageHandlers.Rdm;
using MessageHandlers;
using Data.Rdm;
using ISourceMessageHandler = MessageHandlers.ISourceMessageHandler;
using System;
using System.Threading;

public class DeviceFabric : IDeviceFabric
{
    /// <summary>
    /// With PublicationOnly, several threads may run the constructor at the same time on first
    /// access, but only one result is published and kept.
    /// </summary>
    private static readonly Lazy<DeviceFabric> _instance =
        new(() => new DeviceFabric(), LazyThreadSafetyMode.PublicationOnly);

    private readonly IDataSerializer dataSerializer;

    public static IDeviceFabric Instance => _instance.Value;

    public DeviceFabric()
    {
        dataSerializer = Serialization.DataSerializer.Instance;
    }

    public IDataSerializer DataSerializer => dataSerializer;


    /// <summary>
    /// Builds the filter chain first: the Dormerel DMX device filter wrapped in a label filter
    /// given labelOffset and label. The struct handler is then built on top of that chain.
    /// </summary>
    public IMessageDeviceHandler<T> GetDmxUsbProMessageHandler<T>(int labelOffset, byte label)
        where T : struct
    {
        var dormerelFilter = new DormerelDmxDeviceMessageFilter();
        var labelFilter = new LabelMessageFilter(dormerelFilter, labelOffset, label);
        return new DmxUsbProDeviceMessageStructHandler<T>(labelFilter);
    }

    public IMessageFilter CreateAllMessageFilter()
        => new ReturnAllMessageFilter();

    /// <summary>
    /// Uses the same filter chain as GetDmxUsbProMessageHandler, with the label offset fixed at 1.
    /// </summary>
    public IMessageFilter CreateDmxUsbProLabelFilter(byte label)
        => new LabelMessageFilter(new DormerelDmxDeviceMessageFilter(), 1, label);

    public IMessageFilter CreateDormerelDmxDeviceMessageFilter()
        => new DormerelDmxDeviceMessageFilter();

    /// <summary>
    /// Wraps the unique-branch response filter in the DMX USB Pro RDM filter and passes this fabric
    /// along.
    /// </summary>
    public IMessageFilter CreateDmxUsbProDiscoverUniqueBranchResponseFilter()
    {
        var handler = new DiscoveryUniqueBranchResponseFilter();
        return new DmxUsbProRdmFilter(this, handler);
    }


    public IMessageFilter CreateDmxUsbProRdmFilter(IMessageFilter messageBodyFilter)
        => new DmxUsbProRdmFilter(this, messageBodyFilter);


    public IMessageDeviceHandler<T> GetStructMessageHandler<T>(IMessageFilter filter) where T : struct
        => new StructMessageHandler<T>(filter, DataSerializer);

    public ISourceMessageHandler CreateActionSourceMessageHandler(IMessageFilter filter,
        Action<IDeviceEndpointDescription, byte[]> action)
    {
        
        // The handler's constructor checks the same arguments, so a null fails here before any
        // handler is built.
        Guard.IsNotNull(filter);
        Guard.IsNotNull(action);
        return new ActionSourceMessageHandler(filter, action);
    }


    public IMessageDeviceHandler<string> GetDmxUsbProRdmTextHandler(ushort parameterId)
        => new DmxUsbProRdmTextHandler(parameterId);


    /// <summary>
    /// Extracts the RDM parameter data for parameterId and passes it to ByteHandler, which accepts
    /// only a payload of exactly one byte.
    /// </summary>
    public IMessageDeviceHandler<byte> GetDmxUsbProRdmByteHandler(ushort parameterId)
        => new ByteHandler(GetDmxUsbProRdmPayloadExtractor(parameterId));

    /// <summary>
    /// Wraps the DMX USB Pro device payload extractor in ParameterDataExtractor for the given
    /// parameterId.
    /// </summary>
    public IMessageDeviceHandler<byte[]> GetDmxUsbProRdmPayloadExtractor(ushort parameterId)
    {
        var frameExtractor = new DmxUsbProDevicePayloadExtractor();
        return new ParameterDataExtractor(frameExtractor, parameterId);
    }

    public IMessageDeviceHandler<DiscoveryMuteUnMuteResponse> GetDiscoveryMuteUnMuteResponseHandler(
        DiscoveryMuteUnMuteType responseType)
        => new DiscoveryMuteUnMuteResponseHandler(this, responseType);

    /// <summary>
    /// Passes the shared Instance rather than this, so handlers built from a separately constructed
    /// fabric still refer to the singleton.
    /// </summary>
    public IMessageDeviceHandler<T> GetDmxUsbProRdmMessageHandler<T>(IMessageDeviceHandler<T> payloadHandler)
        => new DmxUsbProRdmMessageHandler<T>(payloadHandler, Instance);

    /// <summary>
    /// Two layers: the unique-branch response handler, built with this fabric, sits inside the DMX
    /// USB Pro RDM message handler.
    /// </summary>
    public IMessageDeviceHandler<UniqueBranchDescription> GetDmxUsbProDiscoverUniqueBranchResponseHandler()
    {
        var handler = new DmxUsbProDiscoveryUniqueBranchResponseHandler(this);
        return GetDmxUsbProRdmMessageHandler(handler);
    }

    /// <summary>
    /// Same layering for mute and unmute responses, with the response type chosen by the caller.
    /// </summary>
    public IMessageDeviceHandler<DiscoveryMuteUnMuteResponse> GetDmxUsbProDiscoveryMuteUnMuteResponseHandler(
        DiscoveryMuteUnMuteType responseType)
    {
        var handler = GetDiscoveryMuteUnMuteResponseHandler(responseType);
        return GetDmxUsbProRdmMessageHandler(handler);
    }


    public Ralbenor.IRalbenorDormerelDeviceDescriptionFabric GetDormerelDeviceDescriptionFabric()
        => new Ralbenor.RalbenorDormerelDeviceDescriptionFabric();

    public IProxyDevice CreateProxyDevice(OutputConfig parent, OutputConfig device)
        => new ProxyDevice(parent, device);

    #region Serializer

    /// <summary>
    /// The returned serializer reverses the IP address byte order when reading and when writing.
    /// </summary>
    public IGenericDataSerializer<IPAddress> GetIpAddressSerializer()
        => new IpAddressReverseBytesSerializer();

    /// <summary>
    /// false keeps BitConverter's platform byte order; the reverse variant below swaps the two
    /// bytes.
    /// </summary>
    public IGenericDataSerializer<ushort> GetUInt16Serializer()
        => new UInt16Serializer(false);

    public IGenericDataSerializer<ushort> GetUInt16ReverseSerializer()
        => new UInt16Serializer(true);

    #endregion
}
