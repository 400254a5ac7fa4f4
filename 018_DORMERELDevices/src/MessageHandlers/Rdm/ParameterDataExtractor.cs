/*
 * Checks that a buffer holds an RDM response for one parameter id and raises its parameter data.
 * The payload comes from the optional inner extractor, or is the raw message when none is set.
 * Header bytes, command class and parameter id are then checked in turn, and any failed check
 * raises nothing. Results go out through OnNewMessageArrived.
 */
using System.Diagnostics.CodeAnalysis;
using RALBENOR.Data.Logger;
using static System.Array;

namespace DORMEREL.Devices.MessageHandlers.Rdm;

using DORMEREL.Devices.Data;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageFilters.Rdm;

/// <summary>
/// Extracts the parameter data of an RDM response.
/// </summary>
public sealed partial class ParameterDataExtractor : MessageDeviceHandler<byte[]>
{
    private ushort parameterId => this.ParameterId;

    private ushort ParameterId { get; }

    private IMessageDeviceHandler<byte[]> PayloadExtractor { get; }

    private IMessageDeviceHandler<byte[]> payloadExtractor => this.PayloadExtractor;

    /// <inheritdoc />
    public override void HandleMessage(byte[] message)
    {
        var log = SerilogLogger.Instance;
        log.LogDeviceInterop("ParameterDataExtractor.Handle", message);
        byte[] payload = null;
        if (this.payloadExtractor != null)
        {
            this.payloadExtractor.HandleMessage(message);
            // If the inner extractor is not ready, payload stays null and only the log line runs.
            if (this.payloadExtractor.MessageReady)
            {
                payload = this.payloadExtractor.GetLastMessage();
            }
        }
        else
        {
            payload = message;
        }

        // An empty payload raises the original message rather than the empty array.
        if (payload != null && payload.Length == 0)
        {
            this.OnNewMessageArrived(message);
        }
        else if (payload != null)
        {
            // The first RDM start code byte marks the response start; bytes before it are dropped.
            var rdmResponsePlaceholder = Array.FindIndex(payload, a => a == RdmConstants.SC_RDM_1);
            if (rdmResponsePlaceholder != -1)
            {
                payload = payload[rdmResponsePlaceholder..];

                // start code, sub start code, sub device and message count
                bool check = payload.Length >= RdmConstants.PARAMETER_DATA_SLOT
                    && payload[RdmConstants.START_CODE_SLOT] == RdmConstants.SC_RDM_1
                    && payload[RdmConstants.START_CODE_SLOT + 1] == 0x01
                    && payload[RdmConstants.SUB_DEVICE_MSB_SLOT] == 0
                    && payload[RdmConstants.SUB_DEVICE_MSB_SLOT + 1] == 0
                    && payload[RdmConstants.MESSAGE_COUNT_SLOT] == 0;

                // command class
                if (check)
                {
                    var commandClass = payload[RdmConstants.COMMAND_CLASS_SLOT];
                    // Only command classes 0x10, 0x11, 0x20, 0x21, 0x30 and 0x31 pass.
                    check = commandClass is (>= 0x10 and <= 0x11) or (>= 0x20 and <= 0x21) or (>= 0x30 and <= 0x31);
                }

                // parameter id
                if (check)
                {
                    var responseParameterData = payload[RdmConstants.PARAMETER_ID_MSB_SLOT..(RdmConstants.PARAMETER_ID_MSB_SLOT + 2)];
                    // The parameter id is big-endian; for example, 0x12 and 0x34 give 0x1234.
                    var responseParameterId = (ushort)((responseParameterData[0] << 8) | responseParameterData[1]);
                    check = responseParameterId == this.parameterId;
                }

                if (check)
                {
                    var pdl = payload[RdmConstants.PARAMETER_DATA_LENGTH_SLOT];
                    var pdlStart = RdmConstants.PARAMETER_DATA_SLOT;
                    var pdlEnd = pdlStart + pdl;
                    // A length byte pointing past the buffer raises nothing; for example, length 4
                    // needs four bytes from the parameter data slot onward.
                    if (pdlEnd <= payload.Length)
                    {
                        var responseData = payload[pdlStart..pdlEnd];
                        OnNewMessageArrived(responseData);
                    }
                }
            }
        }

        log.LogInfo($"Message Ready: {MessageReady}");
    }
}
