/*
 * Lays out a four-byte serial number reply, most significant byte first, for direct marshalling.
 */
using System.Runtime.InteropServices;

namespace DORMEREL.Devices.Data;

// see page 10
[StructLayout(LayoutKind.Sequential, Size = 4, Pack = 1, CharSet = CharSet.Ansi)]
public struct DmxSerialNumberResponse
{
    public byte Byte0MSB;
    public byte Byte1;
    public byte Byte2;
    public byte Byte3LSB;
}
