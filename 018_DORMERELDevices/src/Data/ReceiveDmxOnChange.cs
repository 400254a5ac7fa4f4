/*
 * Wraps a one-byte option whose values 0 and 1 follow the declaration order of
 * ReceiveDmxOnChangeOptions, so a byte cast of the enum fills it.
 */
using System.Runtime.InteropServices;

namespace DORMEREL.Devices.Data;

public enum ReceiveDmxOnChangeOptions
{
    SendAlways,
    SendOnChangeOnly,
}

[StructLayout(LayoutKind.Sequential, Size = 1, Pack = 1, CharSet = CharSet.Ansi)]
public struct ReceiveDmxOnChange
{
    public byte ReceiveDmxOnChangeOption;

    // 0 = ReceiveDmxOnChangeOptions.SendAlways
    // 1 = ReceiveDmxOnChangeOptions.SendOnChangeOnly

    //Length = 1
}
