using System.Runtime.InteropServices;
using DORMEREL.Devices.Data;
using RALBENOR.Data.Enums;

namespace RALBENOR.Output.ProManaged.DinPixie;

/// <summary>
/// The settings common to every DinPixie, in the byte order the unit takes them (message 0x0f)
/// and sends them back inside the parameters reply (message 5).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PixieDriverSetParameters
{
    public BoardPersonality BoardPersonality;

    public byte LedStripPixelGroupSize;

    public PixelOrderingType OutputPixelOrder;

    public byte LedStripType;

    public NoYesType StartStoredShowOnLossOfDmx;

    /// <summary>Offset (0-based) of the first DMX channel of output 1.</summary>
    public ushort Dmx1StartAddress;

    /// <summary>Offset (0-based) of the first DMX channel of output 2.</summary>
    public ushort Dmx2StartAddress;

    public NoYesType BlackoutAllLedStripsOnLossOfDmx;

    public ushort DmxPixelCountForOutput1;

    public ushort DmxPixelCountForOutput2;
}

/// <summary>The parameters reply of a DinPixie V1: firmware, dropped update count, then the settings.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PixieDriverGetParameters
{
    public FirmwareVersionType Firmware;

    public ushort NumberOfLedStripUpdateMessagesThatHaveBeenDropped;

    public PixieDriverSetParameters Parameters;
}

/// <summary>
/// The settings of a DinPixie 2 (hardware version 0x32): the common block and the custom LED
/// protocol timings (nanoseconds), used while <see cref="CustomProtocolEnabled"/> is
/// <see cref="NoYesType.Yes"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DinPixie2SetParameters
{
    public PixieDriverSetParameters CommonParameters;

    public byte CustomProtocolEnabled;

    public ushort CustomBit0HighTime;

    public ushort CustomBit1HighTime;

    public ushort CustomPeriod;

    public uint CustomResetTime;
}

/// <summary>The parameters reply of a DinPixie 2: firmware and beta number, dropped update count, then the settings.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DinPixie2GetParameters
{
    public FirmwareVersionType Firmware;

    public byte FirmwareBetaVersion;

    public ushort NumberOfLedStripUpdateMessagesThatHaveBeenDropped;

    public DinPixie2SetParameters Parameters;
}
