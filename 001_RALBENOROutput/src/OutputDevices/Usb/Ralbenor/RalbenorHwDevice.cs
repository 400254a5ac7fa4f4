/*
 * Wraps the USB interface as a managed output device. While scanning, it takes two kinds of
 * incoming messages from the output hub: label 12 replies become Art-Net node descriptions, and
 * label 56 replies become the Dormerel node list. Each arrival replaces the stored value and
 * raises the matching changed event with that same object. StartScanningDevices registers both
 * handlers for this endpoint, and StopScanningDevices and Dispose remove them.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.ProManaged;
using DORMEREL.Devices;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.Ralbenor;
using DORMEREL.Devices.MessageHandlers;
using DORMEREL.Devices.Serialization;
using System.Collections.Immutable;
using System.Net;

namespace RALBENOR.Output.OutputDevices.Usb.Ralbenor;

public sealed partial class RalbenorHwDevice : ProManagedDevice, IRalbenorHwDevice
{
	private readonly IRalbenorLogger Logger = SerilogLogger.Instance;
	private readonly IGenericDataSerializer<ushort> _uint16Serializer;
	private readonly IGenericDataSerializer<IPAddress> _ipAddressSerializer;
	private readonly IMessageDeviceHandler<byte[]> _artNetDevicesMessageHandler;
	private readonly IMessageDeviceHandler<byte[]> _dormerelDevicesMessageHandler;
	/// <summary>
	/// Starts empty, so node lookups find nothing before the first list arrives.
	/// </summary>
	private IEnumerable<IRalbenorDormerelDeviceDescription> _dormerelDevices = [];
	public event EventHandler<IEnumerable<IRalbenorDormerelDeviceDescription>>? DormerelDevicesChanged;
	private RalbenorArtNetDeviceDescriptions _RalbenorArtNetDeviceDescriptions;
	public event EventHandler<RalbenorArtNetDeviceDescriptions>? RalbenorArtNetDeviceDescriptionsChanged;
	private readonly IRalbenorDormerelDeviceDescriptionFabric _deviceDescriptionFabric;
	private bool _disposed;

	/// <summary>
	/// Label offset 1 is passed to the base class; replies with labels 12 and 56 carry Art-Net and
	/// Dormerel node lists.
	/// </summary>
	public RalbenorHwDevice(
		IOutputDeviceClassificator outputDeviceClassificator,
		OutputConfig config,
		IOutputHub outputHub,
		IOutputFabric outputFabric,
		IDeviceFabric deviceFabric)
			: base(
				  outputDeviceClassificator,
				  config,
				  outputHub,
				  labelOffset: 1,
				  outputFabric: outputFabric)
	{
		// Throws before the factory is used to get serializers and the description factory.
		Guard.IsNotNull(deviceFabric);

		_deviceDescriptionFabric = deviceFabric.GetDormerelDeviceDescriptionFabric();
		_ipAddressSerializer = deviceFabric.GetIpAddressSerializer();

		_uint16Serializer = deviceFabric.GetUInt16Serializer();

		// Each extractor keeps only messages carrying its label, 12 here and 56 below.
		_artNetDevicesMessageHandler = new DmxUsbProDevicePayloadByLabelExtractor(deviceFabric, 12);
		_artNetDevicesMessageHandler.NewMessageArrived += ArtNetDevicesMessageHandler;

		_dormerelDevicesMessageHandler = new DmxUsbProDevicePayloadByLabelExtractor(deviceFabric, 56);
		_dormerelDevicesMessageHandler.NewMessageArrived += DormerelDevicesMessageHandler;

		Logger.LogDebug($"Создаю RALBENOR HW-устройство на основе {config}");
	}

	public void StartScanningDevices()
	{
		// Unregisters first, so a repeated start replaces the registration instead of adding a
		// second one.
		StopScanningDevices();
		OutputHub.AddIncomedMessageHandler(this.EndpointDescription, _artNetDevicesMessageHandler.Filter, _artNetDevicesMessageHandler);
		OutputHub.AddIncomedMessageHandler(this.EndpointDescription, _dormerelDevicesMessageHandler.Filter, _dormerelDevicesMessageHandler);
	}

	public void StopScanningDevices()
	{
		OutputHub.RemoveIncomedMessageHandler(this.EndpointDescription, _artNetDevicesMessageHandler.Filter, _artNetDevicesMessageHandler);
		OutputHub.RemoveIncomedMessageHandler(this.EndpointDescription, _dormerelDevicesMessageHandler.Filter, _dormerelDevicesMessageHandler);
	}

	#region Modify Device

	public void ArtNetDevicesMessageHandler(object? sender, IMessageDeviceHandler<byte[]>.NewMessageEventArgs e)
		=> ArtNetDevicesMessageHandler(e.Message ?? []);

	public void ArtNetDevicesMessageHandler(byte[] message)
	{
		// The parsed result is stored before the event fires, so handlers reading the property see
		// the new value.
		var result = new RalbenorArtNetDeviceDescriptions(message);
		RalbenorArtNetDeviceDescriptions = result;
		RalbenorArtNetDeviceDescriptionsChanged?.Invoke(this, result);
	}

	public void DormerelDevicesMessageHandler(object? sender, IMessageDeviceHandler<byte[]>.NewMessageEventArgs e)
		=> DormerelDevicesMessageHandler(e.Message ?? []);

	public void DormerelDevicesMessageHandler(byte[] message)
	{
		// Materialized once into an immutable array, so the stored list and the event argument are
		// the same fixed snapshot and are not built again on each enumeration.
		var result = _deviceDescriptionFabric.Create(message).ToImmutableArray();
		DormerelDevices = result;
		DormerelDevicesChanged?.Invoke(this, result);
	}

	/// <summary>
	/// Empty until the first list of nodes has arrived (its readers enumerate it at once).
	/// </summary>
	public IEnumerable<IRalbenorDormerelDeviceDescription> DormerelDevices
	{ get => _dormerelDevices; private set => _dormerelDevices = value; }

	public RalbenorArtNetDeviceDescriptions RalbenorArtNetDeviceDescriptions
	{ get => _RalbenorArtNetDeviceDescriptions; private set => _RalbenorArtNetDeviceDescriptions = value; }


	#endregion

	private void Dispose(bool disposing)
	{
		// Unregisters only once; the finalizer path also unregisters, since the disposing flag is
		// not checked.
		if (!_disposed)
		{
			StopScanningDevices();
			_disposed = true;
		}
	}

	~RalbenorHwDevice()
		=> Dispose(false);

	public void Dispose()
	{
		Dispose(true);
		// Cleanup has already run, so the finalizer is not needed.
		GC.SuppressFinalize(this);
	}
}
