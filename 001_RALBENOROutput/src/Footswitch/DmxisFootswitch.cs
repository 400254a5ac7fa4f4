/*
 * Turns DMXIS footswitch messages arriving through a device hub into a port-status event.
 * DmxisFootswitchAdapter registers a filter and message handler with IOutputHub for one configured
 * endpoint. It packs each DmxisFootswitchMessage into four bytes and passes them to
 * IDmxisFootswitch.ProcessDmxisFootswitchData. DmxisFootswitch checks the length, logs the bytes,
 * reads a 16-bit value and raises FootswitchStatusChanged with a four-entry bool array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using DORMEREL.Devices;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;

namespace RALBENOR.Output.Footswitch;

public sealed class DmxisFootswitch : IDmxisFootswitch, IFootswitch
{
    /// <summary>
    /// Static, so the log sequence number runs across every instance; it is read for the log line,
    /// then incremented once per processed message.
    /// </summary>
    private static int _receivedMessageCount;

    public event EventHandler<bool[]>? FootswitchStatusChanged;

    public void OnFootswitchStatusChanged(object sender, bool[] ports)
    {
        this.FootswitchStatusChanged?.Invoke(sender, ports);
    }

    public void ProcessDmxisFootswitchData(IEnumerable<byte> data)
    {
        Guard.IsNotNull(data);
        // Only exactly four bytes pass; any other count, including an empty sequence, throws
        // before logging or raising the event.
        if (data.Count() != 2 * 2)
            throw new ArgumentOutOfRangeException(nameof(data));

        // ## Logging ## //
        SerilogLogger.Instance.LogDeviceInterop($"({_receivedMessageCount++}) Received:\n  MessageLabels.DmxIsFootswitch:\n, [{BitConverter.ToString(data.ToArray()).Replace("-", ", ")}]");

        // Convert incoming message to structure
        ushort buttonMsg = BitConverter.ToUInt16(data.ToArray(), 0);
        // Only index 0 or 1 is written: Convert.ToByte turns the bit-3 check into 0 or 1, and that
        // entry gets the bit-5 check. buttonMsg comes from the first two bytes in platform byte
        // order; on little-endian, LSB 0x28 and MSB 0x00 give 0x0028.
        bool[] ports = new bool[2 * 2];
        // LSB order
        ports[Convert.ToByte(Utils.Utils.IsBitSet(buttonMsg, 3))] = Utils.Utils.IsBitSet(buttonMsg, 5);

        // Raised synchronously with this instance as sender, so subscribers run inside the
        // caller's message callback.
        this.OnFootswitchStatusChanged(this, ports);
    }
}

public sealed class DmxisFootswitchAdapter : IDisposable
{
    public DmxisFootswitchAdapter(OutputConfig config, IDmxisFootswitch footswitch, IOutputHub outputHub, IMessageFilter? messageFilter = null, IMessageDeviceHandler<DmxisFootswitchMessage>? messageHandler = null)
    {
        this.footswitch = footswitch ?? throw new ArgumentNullException(nameof(footswitch));
        this.outputHub = outputHub ?? throw new ArgumentNullException(nameof(outputHub));

        // With no filter passed, the default is built here, and the default handler wraps that
        // same filter instance, so the registered filter and the handler's filter are one object.
        this.filter = messageFilter ?? new LabelMessageFilter(new DormerelDmxDeviceMessageFilter(), 1, DmxUsbProConstants.DMXIS_LABEL);
        this.handler = messageHandler ?? new DmxUsbProDeviceMessageStructHandler<DmxisFootswitchMessage>(filter);
        // Subscribing before the hub registration below means the adapter already listens when the
        // first message is routed to the handler.
        this.handler.NewMessageArrived += this.OnDmxisFootswitchMessageArrived;

        this.endpoint = this.outputHub.CreateDeviceEndpointDescription(config);

        // Endpoint, filter and handler stay in fields because Dispose must pass this identical
        // triple to RemoveIncomedMessageHandler.
        this.outputHub.AddIncomedMessageHandler(this.endpoint, this.filter, this.handler);
    }

    private void OnDmxisFootswitchMessageArrived(object? sender, IMessageDeviceHandler<DmxisFootswitchMessage>.NewMessageEventArgs e)
    {
        DmxisFootswitchMessage msg = e.Message;
        // The two zero bytes pad the message to the four bytes ProcessDmxisFootswitchData
        // requires.
        byte[] data = [msg.LSB, msg.MSB, 0, 0];

        this.footswitch.ProcessDmxisFootswitchData(data);
    }

    private readonly IMessageFilter filter;
    private IMessageFilter Filter => this.filter;
    private readonly IMessageDeviceHandler<DmxisFootswitchMessage> handler;
    private IMessageDeviceHandler<DmxisFootswitchMessage> Handler => this.handler;
    private readonly IDmxisFootswitch footswitch;
    private IDmxisFootswitch Footswitch => this.footswitch;

    private readonly IOutputHub outputHub;
    private IOutputHub OutputHub => this.outputHub;
    private readonly IDeviceEndpointDescription endpoint;
    private IDeviceEndpointDescription Endpoint => this.endpoint;

    // Tracking
    private bool _disposed;

    // Implementation of Dispose pattern.
    private void Dispose(bool disposing)
    {
        // A repeated Dispose returns here, so the hub registration is removed at most once.
        if (this._disposed)
        {
            return;
        }

        if (disposing)
        {
            this.OutputHub.RemoveIncomedMessageHandler(this.Endpoint, this.Filter, this.Handler);
        }

        this._disposed = true;
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
