namespace DORMEREL.Devices.Data;

/// <summary>Byte offsets inside one widget frame (start code, label, length LSB/MSB, payload, end code).</summary>
public static class DmxUsbProPacketOffsets
{
    /// <summary>The first payload byte, after start code, label and the two length bytes.</summary>
    public const int PayloadStart = DmxUsbProConstants.DataOffset;
}
