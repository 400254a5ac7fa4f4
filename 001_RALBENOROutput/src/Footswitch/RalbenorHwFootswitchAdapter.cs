/*
 * Connects a hardware footswitch to the output hub's incoming messages. The constructor builds or
 * accepts a message filter and a struct handler, then registers both with the hub for the endpoint
 * described by the config. Each decoded footswitch message is logged and passed to the footswitch,
 * which turns it into port states. Dispose removes the same filter and handler from the hub; calls
 * after the first do nothing.
 */
using CommunityToolkit.Diagnostics;

using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;

using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;

namespace RALBENOR.Output.Footswitch;

public sealed class RalbenorHwFootswitchAdapter : IDisposable
{
	private bool _disposed = false;

	private readonly IMessageFilter _messageFilter;

	private readonly IMessageDeviceHandler<RalbenorHwFootswitchParameters> _messageHandler;

	private readonly IRalbenorHwFootswitch _footswitch;
	private readonly IOutputHub _outputHub;
	private readonly IDeviceEndpointDescription _footswitchDeviceDescription;

	public RalbenorHwFootswitchAdapter(OutputConfig config,
		IRalbenorHwFootswitch footswitch,
		IOutputHub outputHub,
		IMessageFilter? messageFilter = null,
		IMessageDeviceHandler<RalbenorHwFootswitchParameters>? messageHandler = null)
	{
		Guard.IsNotNull(footswitch, nameof(footswitch));
		Guard.IsNotNull(outputHub, nameof(outputHub));

		_footswitch = footswitch;
		_outputHub = outputHub;

		// The default handler is built on whichever filter was chosen, given or default, so hub
		// filtering and decoding share one filter.
		_messageFilter = messageFilter ?? new LabelMessageFilter(new DormerelDmxDeviceMessageFilter(), 1, 0x67);
		_messageHandler = messageHandler ?? new DmxUsbProDeviceMessageStructHandler<RalbenorHwFootswitchParameters>(DmxMessageFilter);
		// The event is subscribed before the hub registration, so messages that arrive right after
		// registering already have a listener.
		DmxMessageHandler.NewMessageArrived += OnNewMessageArrived;

		_footswitchDeviceDescription = OutputHub.CreateDeviceEndpointDescription(config);
		// The same three values are passed again on Dispose to remove this registration.
		OutputHub.AddIncomedMessageHandler(FootswitchDeviceDescription, DmxMessageFilter, DmxMessageHandler);
	}

	private void OnNewMessageArrived(object? sender, IMessageDeviceHandler<RalbenorHwFootswitchParameters>.NewMessageEventArgs e)
	{
		var footswitchData = e.Message;
		SerilogLogger.Instance.LogDeviceInterop($"Получен статус педали #{footswitchData.FootswitchNumber}," +
			$" статус: {footswitchData.FootswitchState}");
		Footswitch.ProcessFootswitchData(footswitchData);
	}

	private IMessageFilter DmxMessageFilter
	{
		get { return _messageFilter; }
	}

	private IMessageDeviceHandler<RalbenorHwFootswitchParameters> DmxMessageHandler
	{
		get { return _messageHandler; }
	}

	private IRalbenorHwFootswitch Footswitch
	{
		get { return _footswitch; }
	}

	private IOutputHub OutputHub
	{
		get { return _outputHub; }
	}

	private IDeviceEndpointDescription FootswitchDeviceDescription
	{
		get { return _footswitchDeviceDescription; }
	}

	/// <summary>
	/// The hub handler is removed only when disposing is true. The flag turns repeated calls into
	/// no-ops.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (!_disposed)
		{
			if (disposing)
				OutputHub.RemoveIncomedMessageHandler(FootswitchDeviceDescription, DmxMessageFilter, DmxMessageHandler);

			_disposed = true;
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
