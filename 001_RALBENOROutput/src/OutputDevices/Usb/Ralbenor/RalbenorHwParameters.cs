using System.Runtime.InteropServices;
using DORMEREL.Devices.Data;

namespace RALBENOR.Output.OutputDevices.Usb.Ralbenor;

/// <summary>
/// The writable settings of a RalbenorHw unit, in the byte order it sends and takes them (label 15).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RalbenorHwSetParameters
{
    public byte DmxRepeatRate;

    /// <summary>One of <see cref="TrsModes"/>: what the TRS jack is used for.</summary>
    public byte TrsMode;

    public byte CustomStatusLedColourEnable;

    /// <summary>A <see cref="RalbenorHwLedColor"/> value.</summary>
    public byte CustomStatusLedColour;
}

/// <summary>
/// The reply to a parameters request (label 3): firmware version and beta number, then the settings.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RalbenorHwGetParameters
{
    public FirmwareVersionType Firmware;

    public byte BetaVersion;

    public RalbenorHwSetParameters Parameters;
}

/// <summary>
/// A footswitch report: which of the unit's footswitches changed and its new state (1 = pressed).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RalbenorHwFootswitchParameters
{
    public byte FootswitchNumber;

    public byte FootswitchState;
}

/// <summary>The TRS modes as the unit's <see cref="RalbenorHwSetParameters.TrsMode"/> byte holds them.</summary>
public static class TrsModes
{
    public const byte Midiswitch = (byte)RalbenorHwTrsMode.FootSwitch;

    public const byte DinMidi = (byte)RalbenorHwTrsMode.Midi;
}
