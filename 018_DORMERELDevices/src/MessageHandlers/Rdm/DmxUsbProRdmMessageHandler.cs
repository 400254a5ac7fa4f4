/*
 * Pulls typed results out of RDM replies wrapped in DmxUsbPro packets. The base filter, built by
 * the device fabric around the payload handler's filter, locates the RDM region. A separate
 * handler obtained for DmxUsbProConstants.RdmPacket is tried first. Only when it reports nothing
 * ready is the region handed to the payload handler, whose result is raised as a new message.
 * DmxUsbProRdmTextHandler chains a ParameterDataExtractor for one parameter id into a
 * StringAsciiHandler and takes its filter from the extractor.
 */
using System.Diagnostics.CodeAnalysis;
using RALBENOR.Data.Logger;

namespace DORMEREL.Devices.MessageHandlers.Rdm;

using DORMEREL.Devices.Data;
using DORMEREL.Devices.MessageFilters;

/// <summary>
/// Handles RDM messages in a DmxUsbPro packet.
/// </summary>
/// <typeparam name="T"></typeparam>
public sealed class DmxUsbProRdmMessageHandler<T> : MessageDeviceHandler<T>
{
    private readonly IMessageDeviceHandler<byte[]> rdmFilter;

    private readonly IMessageDeviceHandler<T> rdmHandler;
    
    /// <inheritdoc />
    public DmxUsbProRdmMessageHandler(IMessageDeviceHandler<T> payloadHandler, IDeviceFabric deviceFabric) : base(deviceFabric.CreateDmxUsbProRdmFilter(payloadHandler.Filter))
    {
        this.rdmFilter = deviceFabric.GetDmxUsbProRdmPayloadExtractor(DmxUsbProConstants.RdmPacket);
        this.rdmHandler = payloadHandler;
    }

    /// <inheritdoc />
    public override void HandleMessage(byte[] message)
    {
        var (rdmStartIndex, rdmEndIndex) = this.Filter.FindMessage(message); 
        // Without a located region the message is ignored and no state changes.
        if (rdmStartIndex == DeviceConstants.InvalidIndexes.start || rdmEndIndex == DeviceConstants.InvalidIndexes.end) return;
        // End indices are inclusive, hence the +1; for example, 4 and 20 give a 17-byte slice.
        var rdmSearchMessage = message[rdmStartIndex..(rdmEndIndex + 1)];
        // This search runs over the whole message, not the RDM slice.
        var (startIndex, endIndex) = this.rdmFilter.Filter.FindMessage(message);
        if (startIndex != DeviceConstants.InvalidIndexes.start && endIndex != DeviceConstants.InvalidIndexes.end)
        {
            var rdmMessage = message[startIndex..(endIndex + 1)];
            // Reset clears this handler and both inner handlers before the extraction.
            this.Reset();

            // Get the data portion.
            this.rdmFilter.HandleMessage(rdmMessage);
            this.MessageReady = this.rdmFilter.MessageReady;
        }

        if (!this.MessageReady)
        {
            this.rdmHandler.HandleMessage(rdmSearchMessage);
            if (this.rdmHandler.MessageReady)
            {
                var msg = this.rdmHandler.GetLastMessage();
                // A null result from the payload handler raises nothing.
                if (msg != null)
                {
                    this.OnNewMessageArrived(msg);
                }
            }
        }
    }

    /// <inheritdoc />
    public override void Reset()
    {
        base.Reset();
        this.rdmHandler.Reset();
        this.rdmFilter.Reset();
    }
}

/// <summary>
/// Handles RDM text responses in a DmxUsbPro packet.
/// </summary>
public sealed class DmxUsbProRdmTextHandler : IMessageDeviceHandler<string>
{
    private readonly IMessageDeviceHandler<string> stringHandler;

    private IMessageDeviceHandler<string> paramServiceDataExtractHandler => this.stringHandler;

    /// <inheritdoc />
    public DmxUsbProRdmTextHandler(ushort parameterId)
    {
        var handler = new ParameterDataExtractor(new DmxUsbProDevicePayloadExtractor(), parameterId);
        this.Filter = handler.Filter;
        this.stringHandler = new StringAsciiHandler(handler);
    }

    /// <inheritdoc />
    public bool MessageReady { get; set; }

    /// <inheritdoc />
    public IMessageFilter Filter { get; }

    /// <inheritdoc />
    public event EventHandler<IMessageDeviceHandler<string>.NewMessageEventArgs> NewMessageArrived;

    private string lastMessage;

    /// <inheritdoc />
    public string GetLastMessage()
    {
        // Returns an empty string, not null, before any text has arrived.
        return this.lastMessage ?? string.Empty;
    }

    /// <inheritdoc />
    public void HandleMessage(byte[] message)
    {
        SerilogLogger.Instance.LogDeviceInterop($"DmxUsbProRdmStringHandler.Handle", message);
        this.paramServiceDataExtractHandler.HandleMessage(message);
        var ready = this.paramServiceDataExtractHandler.MessageReady;
        // MessageReady mirrors the chained handler after each message.
        this.MessageReady = ready; ;
        if (ready)
        {
            var label = this.paramServiceDataExtractHandler.GetLastMessage();
            this.lastMessage = label;
            this.NewMessageArrived?.Invoke(this, new IMessageDeviceHandler<string>.NewMessageEventArgs
            {
                Message = label
            });
        }
    }

    /// <inheritdoc />
    public void Reset()
    {
        this.paramServiceDataExtractHandler.Reset();
    }
}
