/*
 * Holds a four-byte flash page reply as four single bytes in sequence.
 */
using System.Runtime.InteropServices;

namespace DORMEREL.Devices.Data;

[StructLayout(LayoutKind.Sequential, Size = 4, Pack = 1, CharSet = CharSet.Ansi)]
public struct DmxUsbProgramFlashPageResponse
{
    public byte Char0;
    public byte Char1;
    public byte Char2;
    public byte Char3;
}
