/*
 * Decodes RDM discovery mute and unmute responses. The constructor maps the response type to its
 * parameter id and gets a byte-array handler for it from the device fabric, whose filter this
 * handler reuses as its own. HandleMessage runs that handler on the raw message, builds the
 * response from the bytes it yields and raises NewMessageArrived.
 */
using RALBENOR.Data.Logger;

namespace DORMEREL.Devices.MessageHandlers.Rdm;

using DORMEREL.Devices.Data.Rdm;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.MessageFilters;

/// <summary>
/// Handles the DiscoveryMute / UnMute responses
/// </summary>
public class DiscoveryMuteUnMuteResponseHandler : IMessageDeviceHandler<DiscoveryMuteUnMuteResponse>
{
    private readonly IMessageDeviceHandler<byte[]> payloadHandler;

    /// <inheritdoc />	
    public DiscoveryMuteUnMuteResponseHandler(IDeviceFabric deviceFabric, DiscoveryMuteUnMuteType responseType)
    {
        var paramId = GetParameterId(responseType);
        this.payloadHandler = deviceFabric.GetDmxUsbProRdmPayloadExtractor(paramId);
    }

    /// <summary>
    /// Converts the <see cref="DiscoveryMuteUnMuteType"/> to the correct parameter id.
    /// </summary>
    /// <param name="requestType">The type of message.</param>
    /// <returns>A parameter id.</returns>
    public static ushort GetParameterId(DiscoveryMuteUnMuteType requestType)
    {
        ushort parameter;
        switch (requestType)
        {
            case DiscoveryMuteUnMuteType.Mute:
                parameter = (ushort)RdmParameterId.DiscMute;
                break;
            case DiscoveryMuteUnMuteType.UnMute:
                parameter = (ushort)RdmParameterId.DiscUnMute;
                break;
            default:
                // Any other type fails at construction with NotSupportedException.
                throw new NotSupportedException(requestType.ToString());
        }

        return parameter;
    }

    /// <inheritdoc />
    public bool MessageReady { get; set; }

    /// <inheritdoc />
    public IMessageFilter Filter => this.payloadHandler.Filter;

    /// <summary>
    /// event handler
    /// </summary>
    public event EventHandler<IMessageDeviceHandler<DiscoveryMuteUnMuteResponse>.NewMessageEventArgs> NewMessageArrived;

    private DiscoveryMuteUnMuteResponse lastReceivedMessage = null;

    /// <summary>
    /// Returns the last message received
    /// </summary>
    /// <returns><see cref="DiscoveryMuteUnMuteResponse"/></returns>
    public DiscoveryMuteUnMuteResponse GetLastMessage()
    {
        return this.lastReceivedMessage;
    }

    /// <inheritdoc />
    public void HandleMessage(byte[] message)
    {
        // Clearing first means a message with no usable payload leaves GetLastMessage null and
        // MessageReady false.
        Reset();
        this.payloadHandler.HandleMessage(message);

        var payload = this.payloadHandler.GetLastMessage();
        // The inner handler is reset after its result is read, so its state does not carry into
        // the next message.
        this.payloadHandler.Reset();

        // Payloads under two bytes raise no event.
        if (payload != null && payload.Length >= 2)
        {
            // PDL 0-1
            var pdl0 = payload[0];
            var pdl1 = payload[1];
            // The first two bytes form a big-endian value; for example, 0x01 and 0x02 give 0x0102.
            ushort pdl = (ushort)((pdl0 << 8) | pdl1);

            int uplLength = 8;
            UniqueBranchDescription ubd = null;
            // Bytes 2 to 7 form the six-byte unique branch description; a payload of 2 to 7 bytes
            // yields a response without one.
            if (payload.Length >= uplLength)
            {
                ubd = new UniqueBranchDescription(payload[2..uplLength]);
            }

            this.lastReceivedMessage = new DiscoveryMuteUnMuteResponse(pdl, ubd);

            MessageReady = true;
            this.NewMessageArrived?.Invoke(this, new IMessageDeviceHandler<DiscoveryMuteUnMuteResponse>.NewMessageEventArgs { Message = this.lastReceivedMessage });
        }
    }

    /// <inheritdoc />
    public void Reset()
    {
        this.lastReceivedMessage = null;
        MessageReady = false;
    }
}
