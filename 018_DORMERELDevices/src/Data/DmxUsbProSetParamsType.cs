/*
 * Mirrors a five-byte parameter block in field order: user size low then high byte, break, MaB,
 * refresh rate.
 */
using System.Runtime.InteropServices;

namespace DORMEREL.Devices.Data;

[StructLayout(LayoutKind.Sequential, Size = 5, Pack = 1, CharSet = CharSet.Ansi)]
public struct DmxUsbProSetParamsType
{
    public byte UserSizeLSB;
    public byte UserSizeMSB;
    public byte BreakTime;
    public byte MaBTime;

    /// <summary>
    ///     Max 40 Hz
    /// </summary>
    public byte RefreshRate;
}
