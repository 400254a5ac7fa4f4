/*
 * Connects an output hub's incoming device messages to a MIDI device: the constructor registers a
 * handler for messages carrying MidiLabel, and each payload that handler extracts is passed to
 * IRalbenorHwDeviceMidi.Process. Dispose removes the handler from the hub, at most once.
 */
using System;

using RALBENOR.Data;
using RALBENOR.Data.Models.Network;

using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;

namespace RALBENOR.Output.Midi;

public sealed class RalbenorHwDeviceMidiAdapter : IDisposable
{
    /// <summary>
    /// The default filter and the default payload extractor both receive this label, so they select
    /// the same messages.
    /// </summary>
    private const byte MidiLabel = 16;

    private readonly IMessageFilter _messageFilter;
    private readonly IMessageDeviceHandler<byte[]> _messageHandler;
    private readonly IRalbenorHwDeviceMidi _midiDevice;
    private readonly IOutputHub _outputHub;
    private readonly IDeviceEndpointDescription _deviceEndpointDescription;
    private bool _disposed;

    public RalbenorHwDeviceMidiAdapter(OutputConfig config, IRalbenorHwDeviceMidi midiDevice,
                                  IOutputHub outputHub, IDeviceFabric deviceFabric,
                                  IMessageFilter? messageFilter = null, IMessageDeviceHandler<byte[]>? messageHandler = null)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(midiDevice);
        CommunityToolkit.Diagnostics.Guard.IsNotNull(outputHub);

        this._midiDevice = midiDevice;
        this._outputHub = outputHub;
        // The defaults are built only when the caller passes null for the filter or the handler.
        this._messageFilter = messageFilter ?? new LabelMessageFilter(new DormerelDmxDeviceMessageFilter(), 1, MidiLabel);
        this._messageHandler = messageHandler ?? new DmxUsbProDevicePayloadByLabelExtractor(deviceFabric, MidiLabel);
        // The event is subscribed before the handler is registered with the hub, so the first
        // message delivered is already routed to OnNewDataMidi.
        _messageHandler.NewMessageArrived += OnNewDataMidi;
        _deviceEndpointDescription = this._outputHub.CreateDeviceEndpointDescription(config);
        
        _outputHub.AddIncomedMessageHandler(_deviceEndpointDescription, _messageHandler.Filter, _messageHandler);
    }

    private void OnNewDataMidi(object sender, IMessageDeviceHandler<byte[]>.NewMessageEventArgs e)
    {
        // A null message becomes an empty array, which Process logs and then ignores.
        var data = e.Message ?? [];
        _midiDevice.Process(data);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // The _disposed flag turns a second Dispose call into a no-op, so the hub sees only one
        // removal.
        if (!_disposed)
        {
            if (disposing)
            {
                _outputHub.RemoveIncomedMessageHandler(_deviceEndpointDescription, _messageFilter, _messageHandler);
            }
            _disposed = true;
        }
    }
}
