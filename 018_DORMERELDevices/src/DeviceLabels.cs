using DORMEREL.Devices.Data;

namespace DORMEREL.Devices;

/// <summary>The widget labels that select a message kind, by what the message carries.</summary>
public enum DeviceLabels : byte
{
    Rdm = DmxUsbProConstants.SEND_RDM_PACKET_REQUEST_LABEL,
}
