using DORMEREL.Devices.Data;
using DORMEREL.Devices.Exceptions;
using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

/// <summary>
/// This is the message handler base class implementation.
/// The message handler is a class object that performs the detection of the device message and fires the appropriate
/// notification to the caller to indicate the message has been received.
/// </summary>
/// <remarks>
/// This version is for callback notification (async/await does not need this class)
/// The user MUST call to HandleMessage() to check for a new message arrival (this method will internally check for a NewMessageArrived handler to fire off),
/// you can call to that method several times until the user is NOT interested on any new message to be arriving. Is up to the caller to keep
/// this on background separate thread to not disturb the UI thread.
/// </remarks>
public class DmxUsbProDevicePayloadExtractor : MessageDeviceHandler<byte[]>
{
    #region Constructor
    public DmxUsbProDevicePayloadExtractor() : base(new DormerelDmxDeviceMessageFilter())
    {
    }

    public DmxUsbProDevicePayloadExtractor(IMessageFilter filter) : base(filter)
    {
    }
    #endregion Constructor

    #region Methods
    public override void HandleMessage(byte[] message)
    {
        int startIndexOfMessage = Filter.FindMessage(message).start;
        // A missing reply is an error here rather than a silent no-op, unlike MessageNotificator
        // and StructMessageHandler.
        if (startIndexOfMessage == -1) throw new InvalidDeviceAnswerException(message);
        try
        {
            // The slice starts at the reply so the packet offsets below are relative to its first
            // byte.
            var response = message[startIndexOfMessage..];
            // get the end of message index and extract the payload itself
            int endOfMessageOffset = DmxUsbProUtils.GetExpectedEndOfPacketOffset(response);
            // A reply whose end cannot be determined, for example a truncated one, is rejected as
            // a whole.
            if (endOfMessageOffset == -1)
            {
                throw new InvalidDeviceAnswerException(message);
            }

            // The payload runs from the fixed payload offset up to, but not including, the end
            // offset. A start greater than the end, or an end beyond the slice, throws and is
            // rewrapped below.
            byte[] payload = response[DmxUsbProPacketOffsets.PayloadStart..endOfMessageOffset];
            // report back the message
            OnNewMessageArrived(payload);
        }
        catch (Exception exception) when (exception is not InvalidDeviceAnswerException)
        {
            // Range and index errors are converted so callers only ever handle
            // InvalidDeviceAnswerException.
            throw new InvalidDeviceAnswerException(message);
        }
    }
    #endregion Methods
}
