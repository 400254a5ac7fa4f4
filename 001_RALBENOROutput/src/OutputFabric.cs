/*
 * Acts as the single construction point for the output layer. It creates one timing provider, UDP
 * hub, output hub, ESP fabric and data serializer and shares them with the objects it builds. It
 * builds ESP device detectors, default output configs and device interops. It composes RDM and
 * struct payload serializers, wrapping them in Dormerel DMX device frames that carry a label byte.
 * It also chains frame filters with label filters to produce message handlers, and assembles the
 * RDM device from the data and device fabric singletons.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.Network;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.OutputDevices.ESP;
using RALBENOR.Output.OutputDevices.Serializers;
using RALBENOR.Output.OutputDevices.Serializers.Rdm;
using RALBENOR.Output.ProManaged;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;
using DORMEREL.Devices.Serialization;
using static DORMEREL.Devices.DeviceConstants;

namespace RALBENOR.Output;

public sealed class OutputFabric : IOutputFabric
{
    /// <summary>
    /// PublicationOnly lets several threads that read Instance at the same moment each run the
    /// constructor, but only the first finished result is stored and returned to every caller from
    /// then on. The constructor is public, so instances can also exist outside this field.
    /// </summary>
    private static readonly Lazy<OutputFabric> _instance =
        new Lazy<OutputFabric>(() => new OutputFabric(), LazyThreadSafetyMode.PublicationOnly);

    /// <summary>
    /// This and the properties below are set once in the constructor and shared by every detector,
    /// interop and device this instance creates.
    /// </summary>
    public ITimingProvider TimingProvider { get; }
    public IUdpHub UdpHub { get; }
    public IOutputHub OutputHub { get; }
    public IEspFabric EspFabric { get; }
 
    public IDataSerializer DataSerializer { get; }

    public OutputFabric()
    {
        // The timing provider is created first because the UDP hub on the next line takes it as a
        // dependency.
        TimingProvider = new TimingProvider();
        UdpHub = new UdpHub(TimingProvider, SerilogLogger.Instance);
        OutputHub = new OutputHub();
        EspFabric = new EspFabric();
        DataSerializer = DORMEREL.Devices.Serialization.DataSerializer.Instance;
    }

    /// <summary>
    /// Returns the lazily created shared instance, building it on first access.
    /// </summary>
    public static IOutputFabric Instance
    {
        get { return _instance.Value; }
    }

    // ReSharper disable once UseObjectOrCollectionInitializer
    public IEspDeviceDetector GetEspDeviceDetector(IRalbenorLogger ralbenorLogger)
    {
        // Each detector gets a fresh EspFabric rather than the one held in the EspFabric property.
        var espFabric = new EspFabric();
        // This assigns the logger on the shared hub, so every call replaces the logger for all
        // users of UdpHub, not only for the returned detector.
        UdpHub.Logger = ralbenorLogger;
        
        // NetworkTimeout comes from the static import of DeviceConstants.
        return new EspDeviceDetector(UdpHub, DataSerializer, espFabric, TimingProvider, NetworkTimeout);
    }
    
    /// <summary>
    /// Builds the USB default: it starts disabled, the user cannot enable it, and it is marked
    /// configurable.
    /// </summary>
    private static OutputConfig CreateDormerelDmxPro()
    {
        return new OutputConfig
        {
            Type = DeviceType.DormerelDmxPro,
            Method = OutputMethod.Usb,
            CanBeEnabledByUser = false,
            IsEnabled = false,
            IsConfigurable = true
        };
    }
    
    /// <summary>
    /// Only Type and DeviceName are set, so every other setting keeps the OutputConfig defaults.
    /// </summary>
    private static OutputConfig CreateArtNetMk2()
    {
        return new OutputConfig
        {
            Type = DeviceType.Artnet,
            DeviceName = "ArtNet Devices"
        };
    }
    
    // ReSharper disable once UnusedMember.Global
    public OutputConfig GetConfigBase(DeviceType deviceType)
    {
        // Only Artnet and DormerelDmxPro have defaults, and any other type throws
        // NotSupportedException.
        switch (deviceType)
        {
            case DeviceType.Artnet:
                return CreateArtNetMk2();

            case DeviceType.DormerelDmxPro:
                return CreateDormerelDmxPro();
            
            default:
                throw new NotSupportedException($"Device {deviceType} is not supported");
        }
    }
    
    /// <summary>
    /// Each call returns a new interop bound to the shared OutputHub, using the caller's endpoint
    /// and timeout.
    /// </summary>
    public IOutputDeviceInterop CreateDeviceInterop(IDeviceEndpointDescription endpoint, TimeSpan timeout)
    {
        return new OutputDeviceInterop(
            OutputHub,
            endpoint,
            timeout
        );
    }

    public IMessageSerializer CreateStructSerializer<T>(T data) where T : struct
    {
        return new StructSerializer<T>(data);
    }

    /// <summary>
    /// Builds the same firmware page payload as CreateRdmFirmwarePageSerializer but framed for the
    /// Dormerel USB device.
    /// </summary>
    public IMessageSerializer CreateDormerelDmxUsbProRdmFirmwarePageSerializer(
        byte[] destinationUid,
        byte[] sourceUid,
        byte transactionNumber,
        byte portId,
        ushort pageNumber,
        byte[] pageData)
    {
        // The factory itself is handed to the page serializer along with the RDM addressing
        // fields.
        var serializer = new RdmFirmwarePageSerializer(
            this,
            destinationUid,
            sourceUid,
            transactionNumber: transactionNumber,
            portId: portId,
            pageNumber: pageNumber,
            pageData: pageData);

        // The label is fixed at 7 here, as in the two-argument RDM message overload. The longer
        // overloads take the label from the caller.
        return new DormerelDmxDeviceSerializer(7, serializer);
    }
    
    public IMessageSerializer CreateRdmFirmwarePageSerializer(
        byte[] destinationUid,
        byte[] sourceUid,
        byte transactionNumber,
        byte portId,
        ushort pageNumber,
        byte[] pageData)
    {
        return new RdmFirmwarePageSerializer(
            this, 
            destinationUid,
            sourceUid,
            transactionNumber: transactionNumber,
            portId: portId,
            pageNumber: pageNumber,
            pageData: pageData);
    }

    /// <summary>
    /// Guard.IsNotNull throws ArgumentNullException for null data. The addressed overloads below do
    /// not check their arrays here.
    /// </summary>
    public IMessageSerializer CreateRdmSerializer(ushort parameterId, byte[] data)
    {
        Guard.IsNotNull(data);
        return new RdmSerializer(parameterId, data);
    }

    public IMessageSerializer CreateRdmSerializer(
        byte[] destinationUid, 
        byte[] sourceUid, 
        byte transactionNumber, 
        byte portId,
        byte commandClass, 
        ushort parameterId, 
        byte[] parameterData)
    {
        return new RdmSerializer(
            destinationUid, 
            sourceUid, 
            transactionNumber, 
            portId,
            commandClass, 
            parameterId, 
            parameterData);
    }

    /// <summary>
    /// Delegates to the full overload with an empty parameter array, so the message carries no
    /// parameter data.
    /// </summary>
    public IMessageSerializer CreateRdmSerializer(
        byte[] destinationUid, 
        byte[] sourceUid, 
        byte transactionNumber, 
        byte portId,
        byte commandClass, 
        ushort parameterId)
    {
        return CreateRdmSerializer(
            destinationUid,
            sourceUid,
            transactionNumber,
            portId,
            commandClass,
            parameterId,
            Array.Empty<byte>());
    }


    /// <summary>
    /// Checks data the same way as CreateRdmSerializer, then wraps the short RDM form in a device
    /// frame with the fixed label 7.
    /// </summary>
    public IMessageSerializer CreateDormerelDmxUsbProRdmMessageSerializer(ushort parameterId, byte[] data)
    {
        Guard.IsNotNull(data);
        var serializer=new RdmSerializer(parameterId, data);
        return new DormerelDmxDeviceSerializer(7, serializer);
    }
    
    /// <summary>
    /// Delegates to the overload below with an empty parameter array, passing the caller's label
    /// through.
    /// </summary>
    public IMessageSerializer CreateDormerelDmxUsbProRdmMessageSerializer( 
        byte dmxUsbProLabel,
        byte[] destinationUid, 
        byte[] sourceUid, 
        byte transactionNumber, 
        byte portId,
        byte commandClass, 
        ushort parameterId)
    {
        return CreateDormerelDmxUsbProRdmMessageSerializer(
            dmxUsbProLabel,
            destinationUid,
            sourceUid,
            transactionNumber,
            portId,
            commandClass,
            parameterId,
            Array.Empty<byte>());
    }
    
    /// <summary>
    /// Builds the full RDM message first, then frames it with the given label.
    /// </summary>
    public IMessageSerializer CreateDormerelDmxUsbProRdmMessageSerializer(
        byte dmxUsbProLabel,
        byte[] destinationUid, 
        byte[] sourceUid, 
        byte transactionNumber, 
        byte portId,
        byte commandClass, 
        ushort parameterId,
        byte[] parameterData)
    {
        var serializer = new RdmSerializer(
            destinationUid, 
            sourceUid, 
            transactionNumber, 
            portId,
            commandClass, 
            parameterId, 
            parameterData);
        
        return new DormerelDmxDeviceSerializer(dmxUsbProLabel, serializer);
        
    }
    
    public void CreateMessageSniffer(
        out IMessageFilter messageFilter,
        out IMessageDeviceHandler<byte[]> messageHandler)
    {
        // The one filter instance is shared by both outputs, so the logging filter and the handler
        // see the same pass-through filtering.
        var returnAllMessageFilter = new ReturnAllMessageFilter();
        messageFilter = new OutputDevices.MessageFilters.LogMessageFilter(
            returnAllMessageFilter, 
            SerilogLogger.Instance);
        // The converter returns the matched buffer unchanged, so the handler yields raw frames.
        messageHandler =
            new DeviceMessageTypeHandler<byte[]>(returnAllMessageFilter, buffer => buffer);
    }

    public IMessageFilter CreateDormerelUsbDmxRdmMessageFilter()
    {
        // This matches Dormerel device frames whose label is 5, read at offset 1.
        return new LabelMessageFilter(
            new DormerelDmxDeviceMessageFilter(), 
            1, 
            5);
    }

    /// <summary>
    /// Frames a message with only a label and no payload.
    /// </summary>
    public IMessageSerializer CreateDormerelDmxDeviceSerializer(byte label)
    {
        return new DormerelDmxDeviceSerializer(label);
    }

    public IMessageSerializer CreateDormerelDmxDeviceSerializer(byte label, byte[] data)
    {
        return new DormerelDmxDeviceSerializer(label, data);
    }

    /// <summary>
    /// The struct is serialized by StructSerializer and then framed with the label, combining
    /// CreateStructSerializer with device framing.
    /// </summary>
    public IMessageSerializer CreateDormerelDmxDeviceSerializer<T>(byte label, T data) where T : struct
    {
        var structSerializer = new StructSerializer<T>(data);
        return new DormerelDmxDeviceSerializer(label, structSerializer);
    }

    public IMessageSerializer CreateRdmParameterSerializer(IRdmParameter rdmParameter)
    {
        return new RdmParameterSerializer(rdmParameter);
    }

    /// <summary>
    /// Each call builds a new chain: the frame border filter finds frames, the label filter keeps
    /// those whose byte at labelOffset equals label, and the handler turns matches into T.
    /// </summary>
    public IMessageDeviceHandler<T> CreateDormerelDmxDeviceMessageHandler<T>(int labelOffset, byte label) where T : struct
    {
        var messageFilter = new DormerelDmxDeviceMessageFilter();
        var labelMessageFilter = new LabelMessageFilter(
            borderFinder: messageFilter,
            labelOffset: labelOffset,
            label: label);

        var messageHandler = new DmxUsbProDeviceMessageStructHandler<T>(labelMessageFilter);

        return messageHandler;
    }

    public IMessageDeviceHandler<byte[]> CreateDormerelDmxDeviceMessageHandler(int labelOffset, byte label)
    {
        var messageFilter = new DormerelDmxDeviceMessageFilter();
        var labelMessageFilter = new LabelMessageFilter(
            borderFinder: messageFilter,
            labelOffset: labelOffset,
            label: label);

        // Matches are turned into byte arrays by DmxUsbProMk2Device.GetPacketData instead of being
        // mapped to a struct.
        var messageHandler = new DeviceMessageTypeHandler<byte[]>(labelMessageFilter, DmxUsbProMk2Device.GetPacketData);

        return messageHandler;
    }

    public IRdmDevice GetDormerelDmxRdmDevice(IDormerelDmxDeviceInterop deviceInterop, IRalbenorLogger logger, ITimingProvider timingProvider)
    {
        // The data selector and device fabric come from their singletons, while the interop,
        // logger and timing provider come from the caller.
        IDataSelector dataSelector = DataFabric.Instance.GetDataSelector();

        return new DormerelDmxRdmDevice(
            deviceInterop: deviceInterop,
            logger: logger,
            dataSelector: dataSelector,
            deviceFabric: DeviceFabric.Instance,
            outputFabric: this,
            timingProvider: timingProvider);
    }
}
