/*
 * Declares one factory for message filters, message handlers, serializers, device description
 * parsers and proxy devices. Filters and handlers compose: CreateDmxUsbProRdmFilter wraps a body
 * filter, and GetDmxUsbProRdmMessageHandler wraps a payload handler such as the text, byte or
 * payload extractors, each keyed by an RDM parameter ID. Handlers come either from a label and its
 * offset or from an explicit filter.
 */
using System;
using DORMEREL.Devices.Ralbenor;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;
using DORMEREL.Devices.MessageHandlers.Rdm;
using DORMEREL.Devices.Serialization;
using RALBENOR.Data;
using RALBENOR.Data.Devices;
#region
using DiscoveryMuteUnMuteResponse = DORMEREL.Devices.Data.Rdm.DiscoveryMuteUnMuteResponse;
#endregion

namespace DORMEREL.Devices;

public interface IDeviceFabric
{
    // Message Handlers
    IMessageDeviceHandler<T> GetDmxUsbProMessageHandler<T>(int labelOffset, byte label)
        where T : struct;

    // Message Filters
    IMessageFilter CreateAllMessageFilter();

    IMessageFilter CreateDormerelDmxDeviceMessageFilter();

    IMessageFilter CreateDmxUsbProLabelFilter(byte label);

    IMessageFilter CreateDmxUsbProDiscoverUniqueBranchResponseFilter();

    IMessageFilter CreateDmxUsbProRdmFilter(IMessageFilter messageBodyFilter);

    /// <summary>
    /// Pairs a filter with an action that takes an endpoint description and raw bytes.
    /// </summary>
    ISourceMessageHandler CreateActionSourceMessageHandler(IMessageFilter filter, Action<IDeviceEndpointDescription, byte[]> action);

    /// <summary>
    /// Takes a ready filter, unlike GetDmxUsbProMessageHandler, which builds its handler from a
    /// label offset and label.
    /// </summary>
    IMessageDeviceHandler<T> GetStructMessageHandler<T>(IMessageFilter filter)
        where T : struct;

    IMessageDeviceHandler<string> GetDmxUsbProRdmTextHandler(ushort parameterId);

    IMessageDeviceHandler<byte> GetDmxUsbProRdmByteHandler(ushort parameterId);

    IMessageDeviceHandler<byte[]> GetDmxUsbProRdmPayloadExtractor(ushort parameterId);

    IMessageDeviceHandler<DiscoveryMuteUnMuteResponse> GetDiscoveryMuteUnMuteResponseHandler(DiscoveryMuteUnMuteType responseType);

    IMessageDeviceHandler<T> GetDmxUsbProRdmMessageHandler<T>(IMessageDeviceHandler<T> payloadHandler);

    IMessageDeviceHandler<Data.Rdm.UniqueBranchDescription> GetDmxUsbProDiscoverUniqueBranchResponseHandler();

    /// <summary>
    /// A DmxUsbPro counterpart of GetDiscoveryMuteUnMuteResponseHandler, taking the same mute or
    /// un-mute selector.
    /// </summary>
    IMessageDeviceHandler<DiscoveryMuteUnMuteResponse> GetDmxUsbProDiscoveryMuteUnMuteResponseHandler(
        DiscoveryMuteUnMuteType responseType
    );

    IRalbenorDormerelDeviceDescriptionFabric GetDormerelDeviceDescriptionFabric();

    IProxyDevice CreateProxyDevice(OutputConfig parent, OutputConfig device);

    IGenericDataSerializer<System.Net.IPAddress> GetIpAddressSerializer();

    IGenericDataSerializer<ushort> GetUInt16Serializer();

    IGenericDataSerializer<ushort> GetUInt16ReverseSerializer();
}
