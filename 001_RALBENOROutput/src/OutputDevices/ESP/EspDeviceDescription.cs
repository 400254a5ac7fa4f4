/*
 * Holds an ESP device's name, firmware version, MAC text and node type, each defaulting to empty.
 */
using System;

namespace RALBENOR.Output.OutputDevices.ESP;

public sealed record EspDeviceDescription
{
    public string Name { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
    public string Mac { get; init; } = string.Empty;
    public byte[] NodeType { get; init; } = Array.Empty<byte>();
}
